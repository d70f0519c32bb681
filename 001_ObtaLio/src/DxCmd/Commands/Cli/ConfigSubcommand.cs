/*
 * Builds the "config" command group with set-value, export and delete subcommands, each created by
 * a static factory that declares its options and binds a handler. All three handlers work on the
 * shared in-memory Context.Config. Set-value and delete change it, then persist it through
 * DxCmdConfigFile.WriteConfig and return that call's status. Export only serializes it to standard
 * output. Failures are reported through Utils.WriteError and return 1 as the exit code.
 */
using Newtonsoft.Json;
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Threading.Tasks;

namespace DxCmd.Commands.Cli
{
	internal class ConfigSubcommand : Subcommand
	{
		internal ConfigSubcommand() : base("config", "Modify the CLI configuration.")
		{
			AddRange(new Func<Subcommand>[]
			{
				SetValue,
				Export,
				Delete
			});
		}

		#region config export
		[Products(Product.All)]
		static DxCommand Export()
		{
			DxCommand command = new DxCommand("export", "Export all or part of the CLI configuration.");

			DxOption<bool> active = new DxOption<bool>(ParameterType.Active, "Export only the active configuration.", null, false, "--active-only");
			command.Add(active);

			// The lambda's bool parameter receives the parsed --active-only value because active
			// is passed as the trailing SetHandler argument.
			command.SetHandler((active) =>
			{
				DxCmdConfigFile outputData;
				// With --active-only, a new DxCmdConfigFile holds just the two global flags and
				// the Active connection, so saved connections are left out of the output;
				// otherwise the whole shared config object is serialized.
				if (active)
				{
					outputData = new DxCmdConfigFile(enableCompletions: Context.Config.EnableCompletions, enableValidators: Context.Config.EnableValidators)
					{
						Active = Context.Config.Active
					};
				}
				else
				{
					outputData = Context.Config;
				}

				// A serialization exception is reported and turned into exit code 1 instead of
				// escaping the handler.
				try
				{
					Console.WriteLine(JsonConvert.SerializeObject(outputData, Formatting.Indented, new EnumToStringConverter()));
					return Task.FromResult(0);
				}
				catch (Exception exc)
				{
					Utils.WriteError(exc);
					return Task.FromResult(1);
				}
			}, active);

			return command;
		}
		#endregion

		#region config set-value
		[Products(Product.All)]
		static DxCommand SetValue()
		{
			// This list feeds both the key completions and the list printed for an unknown key, so
			// it must stay in step with the switch cases below.
			string[] keys = new string[]
			{
				"EnableCompletions",
				"EnableValidators",
				"Active.Target",
				"Active.DxlPort",
				"Active.Product"
			};

			DxCommand command = new DxCommand("set-value", "Set global CLI configuration options and modify the current connection configuration.");

			DxOption<string> key = new DxOption<string>(ParameterType.Key);
			key.AddCompletions(keys);
			key.AddGenericValidator(output: false);
			key.IsRequired = true;

			DxOption<string> value = new DxOption<string>(ParameterType.Value, "The value for the configuration option.");
			value.IsRequired = true;

			command.Add(key);
			command.Add(value);

			command.SetHandler(async (key, value) =>
			{
				// Matching is case-insensitive because the key is lowercased first; for example
				// "Active.DxlPort" and "ACTIVE.DXLPORT" both reach the port case.
				string lower = key.ToLower();
				switch (lower)
				{
					case "active.target":
						Context.Config.Active.Target = value;
						goto complete;
					case "active.dxlport":
						// Three outcomes: "8080" is stored; "0" or "70000" parse but fail the
						// 1-65535 range check; "abc" fails to parse and gets the generic type
						// message, which names System.Int32.
						bool tryPort = int.TryParse(value, out int port);
						if (tryPort && (port > 0 && port <= 65535))
						{
							Context.Config.Active.DxlPort = port;
							goto complete;
						}
						else if (tryPort && (port <= 0 || port > 65535))
						{
							Utils.WriteError("Port must be an integer between 1-65535");
							return 1;
						}
						Utils.WriteError($"Could not parse '{key}' as expected type '{port.GetType().FullName}'.");
						return 1;
					case "active.product":
						try
						{
							// A parse failure is reported and returns 1 before the goto, so
							// nothing is written to disk.
							Product product = DxCmdConfig.ParseProduct(value);
							Context.Config.Active.ProductName = product;
						}
						catch (Exception exc)
						{
							Utils.WriteError(exc);
							return 1;
						}
						goto complete;
					default:
						// Both boolean keys are handled here, so the value must parse as a bool
						// before the key is even checked: key "foo" with "true" prints the
						// known-key list, but "foo" with "1" gets the parse message at the end.
						bool tryCompletions = bool.TryParse(value, out bool boolean);
						if (tryCompletions)
						{
							switch (key.ToLower())
							{
								case "enablecompletions":
									Context.Config.EnableCompletions = boolean;
									goto complete;
								case "enablevalidators":
									Context.Config.EnableValidators = boolean;
									goto complete;
								default:
									Utils.WriteError($"Unknown configuration option '{key}'. Must be one of:");
									foreach (string keyName in keys)
									{
										Utils.WriteError($"{Utils.Indent(8)}'{keyName}'");
									}
									return 1;
							}
						}
						Utils.WriteError($"Could not parse '{key}' as type '{boolean.GetType().FullName}'. Check the key name and value and try again.");
						return 1;
				}

			// Every successful branch jumps here. The whole in-memory config is written, the
			// confirmation is printed only when WriteConfig returns 0, and its status becomes the
			// exit code.
			complete:

				int status = await DxCmdConfigFile.WriteConfig();
				if (status == 0)
				{
					Console.WriteLine($"Successfully set key '{key}' to '{value}'");
				}
				return status;
			}, key, value);

			return command;
		}
		#endregion

		#region config delete
		[Products(Product.All)]
		static DxCommand Delete()
		{
			DxCommand command = new DxCommand("delete", $"Delete a {ParameterType.Node.ToHelpString()} connection configuration from the CLI.");

			DxArgument<string> target = new DxArgument<string>(ParameterType.Target, "The connection string used by the configuration.");
			target.Description += " NOTE: If the configuration you're deleting is the active config, the command will replace it with the default connection configuration.";

			command.Add(target);

			// Targets are compared ignoring case. Deleting the active target resets Active to a
			// freshly built default connection and drops any saved entry equal to it; otherwise
			// the first saved entry with that target is removed.
			command.SetHandler((target) =>
			{
				StringComparison comparison = StringComparison.OrdinalIgnoreCase;
				DxCmdConfig defaultConnection = new DxCmdConfig(false);
				if (Context.Config.Active.Target.Equals(target, comparison))
				{
					Context.Config.Active = defaultConnection;
					Context.Config.Saved?.Remove(defaultConnection);

					return DxCmdConfigFile.WriteConfig();
				}
				else if (Context.Config.Saved == null)
				{
					Utils.WriteError("No saved configurations exist.");
					return Task.FromResult(1);
				}
				else
				{
					foreach (DxCmdConfig config in Context.Config.Saved)
					{
						if (config.Target.Equals(target, comparison))
						{
							// Returning straight after Remove means the loop never resumes over
							// the modified collection.
							Context.Config.Saved.Remove(config);
							return DxCmdConfigFile.WriteConfig();
						}
					}
				}

				// Reached only when saved configurations exist but none matches the target.
				Utils.WriteError("Unable to find the specified configuration.");
				return Task.FromResult(1);
			}, target);

			return command;
		}
		#endregion
	}
}
