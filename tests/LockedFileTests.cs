using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The locked configuration file (E.LockedFile, as 006's cluster monitor opens it: App.Tunnels.p
	/// with App.Clustering.i's backups) and the stored-secret codec.
	/// </summary>
	public sealed class LockedFileTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "locked-" + Guid.NewGuid().ToString("N"));

		private readonly string path;

		public LockedFileTests()
		{
			Directory.CreateDirectory(folder);
			path = Path.Combine(folder, "DxCluster.xml");
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public async Task SecondWriterWaitsForTheLockAndTimesOut()
		{
			using (new App.Tunnels.p(path, true, 1000))
			{
				Stopwatch watch = Stopwatch.StartNew();
				Assert.Throws<FileLoadException>(() => new App.Tunnels.p(path, true, 300));
				Assert.InRange(watch.ElapsedMilliseconds, 300, 5000);
			}
			App.Tunnels.p holder = new App.Tunnels.p(path, true, 1000);
			Task<App.Tunnels.p> second = Task.Run(() => new App.Tunnels.p(path, true, 10000));
			Thread.Sleep(300);
			Assert.False(second.IsCompleted);
			holder.Dispose();
			(await second.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
		}

		[Fact]
		public void SaveIsWholeOrNotAtAllAndRotatesBackups()
		{
			for (int version = 1; version <= 4; version++)
			{
				using (App.Tunnels.p file = new App.Tunnels.p(path, true, 1000))
				{
					App.Clustering.i.A(path, file, 2);
					file.Write(Document(version, 10));
				}
			}
			Assert.Equal(new[] { path + ".1", path + ".2" }, App.Clustering.i.p(path).ToArray());
			Assert.Equal("3", Version(path + ".1"));
			Assert.Equal("2", Version(path + ".2"));

			// A document that fails half way (an invalid character after enough elements to fill
			// the writer's buffer) leaves the file as it was.
			using (App.Tunnels.p file = new App.Tunnels.p(path, true, 1000))
			{
				XmlDocument bad = Document(5, 20000);
				bad.DocumentElement.AppendChild(bad.CreateTextNode("\u0001"));
				Assert.ThrowsAny<ArgumentException>(() => file.Write(bad));
			}
			Assert.Equal("4", Version(path));
			Assert.False(File.Exists(path + ".tmp"));
		}

		[Fact]
		public void SecretDecodesBackAndBadOneIsRefused()
		{
			string encoded = Policy.ArgumentParser.b("pa ss:wörd");
			Assert.NotEqual("pa ss:wörd", encoded);
			Assert.Equal("pa ss:wörd", Policy.ArgumentParser.C(encoded));
			Assert.Equal("pa ss:wörd", Platform.Services.HostUtilities.Decrypt(encoded));
			Assert.Throws<FormatException>(() => Policy.ArgumentParser.C("password"));
			Assert.Throws<FormatException>(() => Policy.ArgumentParser.C("abcdefgh"));
			string other = Policy.ArgumentParser.b("other");
			Assert.Throws<FormatException>(() => Policy.ArgumentParser.C((other[0] == 'A' ? "B" : "A") + other.Substring(1)));
		}

		private static XmlDocument Document(int version, int children)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<cluster version=\"" + version + "\"/>");
			for (int n = 0; n < children; n++)
				document.DocumentElement.AppendChild(document.CreateElement("node"));
			return document;
		}

		private static string Version(string file)
		{
			XmlDocument document = new XmlDocument();
			using (App.Tunnels.p locked = App.Tunnels.p.a(file, 1000))
				locked.A(document);
			return document.DocumentElement.GetAttribute("version");
		}
	}
}
