using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The command-line tool's config and documentation commands, run through the program's start
	/// with the tool's config folder in the run's own folder.
	/// </summary>
	public class CliTests
	{
		private static ProgramRun NewProgram()
		{
			return new ProgramRun("cliConfigFolder", "cli");
		}

		/// <summary>
		/// Runs the program and returns what this run printed.
		/// </summary>
		private static string Run(ProgramRun program, int expectedExitCode, params string[] args)
		{
			int start = program.Output.Length;
			int exitCode = program.Run(null, args);
			string output = program.Output.Substring(start);
			Assert.True(expectedExitCode == exitCode, output);
			return output;
		}

		private static void WriteConfigFile(ProgramRun program, string json)
		{
			Directory.CreateDirectory(Path.Combine(program.Folder, "cli"));
			File.WriteAllText(Path.Combine(program.Folder, "cli", "config.json"), json);
		}

		private const string TwoSaved = "{ \"EnableCompletions\": true, \"EnableValidators\": true, \"Active\": { \"Target\": \"node1\", \"DxlPort\": 7980, \"ProductName\": \"All\" }, \"Saved\": [ { \"Target\": \"node1\", \"DxlPort\": 7980, \"ProductName\": \"All\" }, { \"Target\": \"node2\", \"DxlPort\": 7990, \"ProductName\": \"Clusterd\" }, { \"Target\": \"localhost\", \"DxlPort\": 7980, \"ProductName\": \"All\" } ] }";

		[Fact]
		public void SetValuePersistsEachKeyAndShowsInExport()
		{
			using (ProgramRun program = NewProgram())
			{
				Assert.Contains("Successfully set key 'Active.Target' to 'node7'", Run(program, 0, "config", "set-value", "--key", "Active.Target", "--value", "node7"));
				Run(program, 0, "config", "set-value", "--key", "active.dxlport", "--value", "8123");
				Run(program, 0, "config", "set-value", "--key", "Active.Product", "--value", "clusterd");
				Run(program, 0, "config", "set-value", "--key", "EnableCompletions", "--value", "false");
				Run(program, 0, "config", "set-value", "--key", "EnableValidators", "--value", "False");
				JObject config = JObject.Parse(Run(program, 0, "config", "export"));
				Assert.Equal("node7", (string)config["Active"]["Target"]);
				Assert.Equal(8123, (int)config["Active"]["DxlPort"]);
				Assert.Equal("Clusterd", (string)config["Active"]["ProductName"]);
				Assert.False((bool)config["EnableCompletions"]);
				Assert.False((bool)config["EnableValidators"]);
				Assert.True(File.Exists(Path.Combine(program.Folder, "cli", "config.json")));
			}
		}

		[Fact]
		public void SetValueRefusesPortOutOfRangeUnknownKeyAndProduct()
		{
			using (ProgramRun program = NewProgram())
			{
				Assert.Contains("Port must be an integer between 1-65535", Run(program, 1, "config", "set-value", "--key", "Active.DxlPort", "--value", "65536"));
				Assert.Contains("Port must be an integer between 1-65535", Run(program, 1, "config", "set-value", "--key", "Active.DxlPort", "--value", "0"));
				Assert.Contains("Could not parse", Run(program, 1, "config", "set-value", "--key", "Active.DxlPort", "--value", "x"));
				string unknown = Run(program, 1, "config", "set-value", "--key", "Active.Nothing", "--value", "true");
				Assert.Contains("Unknown configuration option 'Active.Nothing'", unknown);
				Assert.Contains("'Active.DxlPort'", unknown);
				Assert.Contains("Unknown product 'nothing'", Run(program, 1, "config", "set-value", "--key", "Active.Product", "--value", "nothing"));
				Assert.False(File.Exists(Path.Combine(program.Folder, "cli", "config.json")));
				Run(program, 0, "config", "set-value", "--key", "Active.DxlPort", "--value", "65535");
				Assert.Equal(65535, (int)JObject.Parse(Run(program, 0, "config", "export"))["Active"]["DxlPort"]);
			}
		}

		[Fact]
		public void ExportPrintsAllOrOnlyTheActiveConnection()
		{
			using (ProgramRun program = NewProgram())
			{
				WriteConfigFile(program, TwoSaved);
				string all = Run(program, 0, "config", "export");
				Assert.Contains("\n  \"Saved\": [", all.Replace("\r", ""));
				Assert.Contains("\"ProductName\": \"Clusterd\"", all);
				Assert.Equal(3, ((JArray)JObject.Parse(all)["Saved"]).Count);
				JObject active = JObject.Parse(Run(program, 0, "config", "export", "--active-only"));
				Assert.Equal(JTokenType.Null, active["Saved"].Type);
				Assert.Equal("node1", (string)active["Active"]["Target"]);
				Assert.Equal("All", (string)active["Active"]["ProductName"]);
			}
		}

		[Fact]
		public void DeleteRemovesSavedOrResetsActive()
		{
			using (ProgramRun program = NewProgram())
			{
				WriteConfigFile(program, TwoSaved);
				Run(program, 0, "config", "delete", "NODE2");
				JObject config = JObject.Parse(Run(program, 0, "config", "export"));
				Assert.Equal(2, ((JArray)config["Saved"]).Count);
				Assert.DoesNotContain("node2", config.ToString());

				// The active one is reset to the local connection, and a saved copy of that goes.
				Run(program, 0, "config", "delete", "node1");
				config = JObject.Parse(Run(program, 0, "config", "export"));
				Assert.Equal("localhost", (string)config["Active"]["Target"]);
				Assert.Equal("node1", (string)config["Saved"].Single()["Target"]);

				Assert.Contains("Unable to find the specified configuration.", Run(program, 1, "config", "delete", "node9"));
			}
		}

		[Fact]
		public void CreateMarkdownWritesAPagePerCommandGroupWithTemplateExamples()
		{
			using (ProgramRun program = NewProgram())
			{
				string template = Path.Combine(program.Folder, "examples.json");
				File.WriteAllText(template, "{ \"CommandContext\": \"clusterd\", \"Subcommands\": [ { \"CommandContext\": \"clusterd config export\", \"Examples\": [ { \"Title\": \"Active only\", \"Value\": \"clusterd config export --active-only\" } ] } ] }");
				Run(program, 0, "documentation", "create-markdown", "--template", template, "--folder", "docs");
				string root = File.ReadAllText(Path.Combine(program.Folder, "docs", "clusterd", "index.md"));
				Assert.Contains("|[clusterd config](config/)|None|Modify the CLI configuration.|", root);
				Assert.Contains("|\\[parse\\]|Displays how the CLI will tokenize (parse) any given command-line input, including parsing errors.|\n|\\[non-interactive\\]|", root);
				string config = File.ReadAllText(Path.Combine(program.Folder, "docs", "clusterd", "config", "index.md"));
				Assert.Contains("### clusterd config export", config);
				Assert.Contains("|--active-only|Export only the active configuration.|Bool|False|", config);
				Assert.Contains("|--key||String|True|", config);
				Assert.Contains("`clusterd config delete <target>`", config);
				Assert.Contains("```text title=\"Active only\"\nclusterd config export --active-only\n```", config);
				Assert.Contains("### clusterd documentation create-json", File.ReadAllText(Path.Combine(program.Folder, "docs", "clusterd", "documentation", "index.md")));
			}
		}

		[Fact]
		public void CreateJsonPrintsTheExampleTreeKeepingMergedExamples()
		{
			using (ProgramRun program = NewProgram())
			{
				string old = Path.Combine(program.Folder, "old.json");
				File.WriteAllText(old, "{ \"CommandContext\": \"clusterd\", \"Subcommands\": [ { \"CommandContext\": \"clusterd config delete\", \"Examples\": [ { \"Value\": \"clusterd config delete node2\" } ] }, { \"CommandContext\": \"clusterd gone\", \"Examples\": [ { \"Value\": \"clusterd gone\" } ] } ] }");
				JObject tree = JObject.Parse(Run(program, 0, "documentation", "create-json", "--merge", old));
				JToken config = tree["Subcommands"][0];
				Assert.Equal("clusterd config", (string)config["CommandContext"]);
				Assert.Equal("clusterd config delete node2", (string)config["Subcommands"][2]["Examples"][0]["Value"]);
				Assert.Equal("clusterd config export <arguments and/or options>", (string)config["Subcommands"][1]["Examples"][0]["Value"]);
				Assert.DoesNotContain("clusterd gone", tree.ToString());
				Assert.Equal("clusterd documentation create-json", (string)tree["Subcommands"][1]["Subcommands"][1]["CommandContext"]);
			}
		}
	}
}
