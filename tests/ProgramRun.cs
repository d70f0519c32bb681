using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Tests
{
	/// <summary>
	/// The built program in a folder of its own, with its own settings file, started as a user
	/// would start it.
	/// </summary>
	public sealed class ProgramRun : IDisposable
	{
		public readonly string Folder;

		private readonly StringBuilder output = new StringBuilder();

		public Process Process;

		public string BusAddress;

		public readonly System.Collections.Generic.Dictionary<string, string> Environment = new System.Collections.Generic.Dictionary<string, string>();

		/// <summary>
		/// A command the program is started through, such as "ip netns exec NS".
		/// </summary>
		public string[] Prefix = new string[0];

		public ProgramRun(params string[] settings)
		{
			Folder = Path.Combine(Path.GetTempPath(), "clusterd-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			string built = Path.GetDirectoryName(typeof(Handlers.q).Assembly.Location);
			foreach (string file in Directory.GetFiles(built))
				File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
			// Libraries with a Linux build of their own (LDAP, SQL client) load it from runtimes/.
			foreach (string file in new[] { "linux", "unix" }.Select(os => Path.Combine(built, "runtimes", os)).Where(Directory.Exists).SelectMany(os => Directory.GetFiles(os, "*", SearchOption.AllDirectories)))
			{
				string target = Path.Combine(Folder, Path.GetRelativePath(built, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			// The cluster monitor's ports: free ones unless the test names them.
			if (Array.IndexOf(settings, "tcpPort") < 0)
				settings = settings.Concat(new[] { "tcpPort", ClusterMonitorTests.FreePort().ToString(), "udpPort", "0" }).ToArray();
			// The monitor's start and stop entries go to this machine (their default is the broadcast address).
			if (Array.IndexOf(settings, "logAddress") < 0)
				settings = settings.Concat(new[] { "logAddress", "127.0.0.1:9" }).ToArray();
			StringBuilder config = new StringBuilder("<?xml version=\"1.0\"?>\n<configuration>\n  <appSettings>\n");
			for (int i = 0; i + 1 < settings.Length; i += 2)
				config.AppendFormat("    <add key=\"{0}\" value=\"{1}\" />\n", settings[i], settings[i + 1]);
			config.Append("  </appSettings>\n</configuration>\n");
			File.WriteAllText(Path.Combine(Folder, "clusterd.dll.config"), config.ToString());
		}

		public string Output
		{
			get { lock (output) return output.ToString(); }
		}

		/// <summary>
		/// Starts the program with the arguments; stdin gets the input, if any, and is closed.
		/// </summary>
		public ProgramRun Start(string input, params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo(Prefix.Length > 0 ? Prefix[0] : "dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
			for (int i = 1; i <= Prefix.Length; i++)
				start.ArgumentList.Add(i < Prefix.Length ? Prefix[i] : "dotnet");
			start.ArgumentList.Add(Path.Combine(Folder, "clusterd.dll"));
			if (BusAddress != null)
				start.Environment["DBUS_SYSTEM_BUS_ADDRESS"] = BusAddress;
			foreach (var variable in Environment)
				start.Environment[variable.Key] = variable.Value;
			foreach (string arg in args)
				start.ArgumentList.Add(arg);
			Process = Process.Start(start);
			Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
			Process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
			Process.BeginOutputReadLine();
			Process.BeginErrorReadLine();
			if (input != null)
				Process.StandardInput.Write(input);
			Process.StandardInput.Close();
			return this;
		}

		/// <summary>
		/// Runs the program to its end and returns its exit code.
		/// </summary>
		public int Run(string input, params string[] args)
		{
			Start(input, args);
			if (!Process.WaitForExit(60000))
				throw new TimeoutException(Output);
			Process.WaitForExit();
			return Process.ExitCode;
		}

		/// <summary>
		/// Waits for the end of the program and of its output.
		/// </summary>
		public bool WaitForExit(int timeoutMs)
		{
			if (!Process.WaitForExit(timeoutMs))
				return false;
			Process.WaitForExit();
			return true;
		}

		public bool WaitForOutput(string text, int timeoutMs = 30000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!Output.Contains(text))
			{
				if (Process.HasExited)
					Process.WaitForExit();
				if (watch.ElapsedMilliseconds > timeoutMs || Process.HasExited)
					return Output.Contains(text);
				Thread.Sleep(50);
			}
			return true;
		}

		public void Dispose()
		{
			if (Process != null && !Process.HasExited)
				Process.Kill(true);
			try { Directory.Delete(Folder, true); } catch (IOException) { }
		}
	}
}
