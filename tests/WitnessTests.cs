using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AuthServices;
using Authenticators;
using ClusterManagement;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The witness quorum (004 FileWitness, WitnessSet) on temporary folders as shares.
	/// </summary>
	public sealed class WitnessTests : IDisposable
	{
		private readonly string root = Path.Combine(Path.GetTempPath(), "witness-" + Guid.NewGuid().ToString("N"));
		private readonly List<Witness> witnesses = new List<Witness>();

		public WitnessTests()
		{
			Directory.CreateDirectory(root);
		}

		public void Dispose()
		{
			foreach (Witness witness in witnesses)
				witness.Dispose();
			Directory.Delete(root, true);
		}

		private string Folder(string name, bool create = true)
		{
			string folder = Path.Combine(root, name);
			if (create)
				Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// One instance of the cluster's witness on a folder: every node of one cluster holds the
		/// same file, named by the cluster's id. Its lock is an flock on its own open of the file,
		/// so two in one process contend as two processes would.
		/// </summary>
		private FileWitness Start(string folder, Guid cluster)
		{
			FileWitness witness = new FileWitness(new SharePath(folder, null));
			witnesses.Add(witness);
			witness.SetId(cluster);
			witness.SetTimeout(1);
			witness.Start();
			return witness;
		}

		private WitnessSet Set(Guid cluster)
		{
			WitnessSet set = new WitnessSet();
			witnesses.Add(set);
			set.SetId(cluster);
			set.SetTimeout(1);
			return set;
		}

		/// <summary>
		/// A set built from the configuration's witnesses holds quorum with two of three folders;
		/// another node of the cluster is then Denied; with one of three there is no quorum.
		/// </summary>
		[Fact]
		public void ThreeFoldersNeedTwoReachable()
		{
			Guid cluster = Guid.NewGuid();
			string a = Folder("a"), b = Folder("b"), gone = Folder("gone", false);
			ClusterManager model = ClusterManager.FromXmlString(string.Format(
				"<rss><witnesses><witness path='{0}'/><witness path='{1}'/><witness path='{2}'/></witnesses></rss>", a, b, gone));
			WitnessSet set = Set(cluster);
			set.SetWitnesses(model.Entries.Select(w => new SharePath(w.Path, w.Credentials)).ToList());
			set.WaitForState(5000);
			Assert.Equal(ConnectionPhase.Degraded, set.GetState());
			Assert.StartsWith("2/3 witnesses are active", set.GetStatus().Message);

			WitnessSet other = Set(cluster);
			other.SetWitnesses(new SharePath(a, null), new SharePath(b, null), new SharePath(gone, null));
			other.WaitForState(5000);
			Assert.Equal(ConnectionPhase.Denied, other.GetState());

			Assert.Contains("conflicts", Assert.Throws<Exception>(() => set.SetWitnesses(new SharePath(a + "/", null))).Message);
			set.SetWitnesses(new SharePath(a, null), new SharePath(gone, null), new SharePath(Folder("lost", false), null));
			Assert.Equal(ConnectionPhase.Failed, set.GetState());
			Assert.StartsWith("1/3 witnesses are active", set.GetStatus().Message);
		}

		/// <summary>
		/// test-witness (WitnessSet.B = EnsureWitness) passes on a free folder and fails on one
		/// that another instance of the cluster holds.
		/// </summary>
		[Fact]
		public void TestWitnessChecksOneShare()
		{
			Guid cluster = Guid.NewGuid();
			string held = Folder("held");
			Start(held, cluster).WaitForState(5000);
			WitnessSet set = Set(cluster);
			set.B(new SharePath(Folder("free"), null));
			Assert.Contains("was denied access", Assert.Throws<Exception>(() => set.B(new SharePath(held, null))).Message);
		}
	}
}
