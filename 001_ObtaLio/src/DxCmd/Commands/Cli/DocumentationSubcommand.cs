/*
 * Generates CLI documentation from the command tree rooted at Builder.RootCmd. create-markdown
 * walks the tree recursively and writes one folder and index.md per command. Each page has a table
 * of the command's visible subcommands, a syntax, arguments and options section for each DxCommand
 * leaf, and example blocks taken from an optional JSON template. create-json builds a
 * CommandExample tree that mirrors the commands with placeholder examples, optionally copies
 * examples from an older template by matching CommandContext, and prints it as JSON.
 * FindCommandExample serves both the merge and the Markdown example lookup, while a
 * DocWriterConfig passed by reference carries the line-break strings and the template through the
 * recursion.
 */
using DxCmd.Commands.Policy;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;

namespace DxCmd.Commands.Cli
{
	internal class DocumentationSubcommand : Subcommand
	{
		internal DocumentationSubcommand() : base("documentation", "Create documentation for the CLI.")
		{
			AddRange(new Func<Subcommand>[]
			{
				CreateMarkdown,
				CreateJson
			});
		}

		#region create markdown

		[Products(Product.All)]
		static DxCommand CreateMarkdown()
		{
			string commandName = "create-markdown";

			DxCommand command = new DxCommand(commandName, $"Output all the CLI commands available for {Context.Keyword.Product} in Docusaurus-formatted Markdown. NOTE: Use a release build for release documentation.");

			DxOption<DirectoryInfo> folder = Shared.NewFolderOutputOption("DxCmdMarkdown");

			DxOption<string> json = new DxOption<string>(ParameterType.Template, "The location of a template file to use for adding command examples to the Markdown.");

			command.Add(json);
			command.Add(folder);

			command.SetHandler((folder, json) =>
			{
				CommandExample? commandExamples = null;

				// The template is optional; without it, or if it deserializes to null, no example
				// sections are written.
				if (!string.IsNullOrEmpty(json))
				{
					commandExamples = JsonConvert.DeserializeObject<CommandExample>(File.ReadAllText(json));
				}

				// The root command adds its own lowercased name as a subfolder under this path.
				WriteDocumentation(folder.FullName, commandExamples);

				return;
			}, folder, json);

			return command;
		}
		#endregion

		#region create json

		[Products(Product.All)]
		static DxCommand CreateJson()
		{
			DxCommand command = new DxCommand("create-json", "Output a JSON file that can be used to supply command examples.");
			DxOption<string> merge = new DxOption<string>(ParameterType.Merge, "Merge the contents of an older JSON template into the newer version.");

			command.Add(merge);

			command.SetHandler(merge =>
			{
				// Built from the live command tree, so every visible command appears with
				// placeholder examples before any merge.
				CommandExample jsonOut = new CommandExample(Builder.RootCmd);

				if (!string.IsNullOrEmpty(merge))
				{
					CommandExample? mergeFile = JsonConvert.DeserializeObject<CommandExample>(File.ReadAllText(merge));
					// A template that deserializes to null ends the handler with no output at all.
					if (mergeFile == null)
					{
						return;
					}

					MergeTrees(mergeFile, jsonOut);

					
					Console.WriteLine(JsonConvert.SerializeObject(jsonOut, Formatting.Indented));
				}
				else
				{
					Console.WriteLine(JsonConvert.SerializeObject(jsonOut, Formatting.Indented));
				}
			}, merge);

			return command;
		}

		/// <summary>
		/// Walks the new tree and, for each node, searches the whole old tree from its root, since
		/// oldExamples is passed down unchanged. When an old node has the same CommandContext, its
		/// Examples list replaces the placeholder, even when that list is null. Commands missing
		/// from the old template, such as a renamed one, keep their generated placeholders.
		/// </summary>
		static void MergeTrees(CommandExample oldExamples, CommandExample newExamples)
		{
			CommandExample? commandExample = FindCommandExample(newExamples.CommandContext, oldExamples);
			if (commandExample != null)
			{
				newExamples.Examples = commandExample.Examples;
			}

			if (newExamples.Subcommands == null)
			{
				return;
			}

			foreach (CommandExample subCommand in newExamples.Subcommands)
			{
				MergeTrees(oldExamples, subCommand);
			}
		}

		/// <summary>
		/// Depth-first, pre-order search that returns the first node whose CommandContext equals
		/// the trimmed context. Only the searched-for context is trimmed, not the stored ones, so "
		/// a b " finds a node stored as "a b" but not the reverse.
		/// </summary>
		static CommandExample? FindCommandExample(string context, CommandExample examples)
		{
			context = context.Trim();

			if (examples.CommandContext == context)
			{
				return examples;
			}
			else if (examples.Subcommands == null)
			{
				return null;
			}

			foreach (var subcommand in examples.Subcommands)
			{
				CommandExample? foundExample = FindCommandExample(context, subcommand);
				if (foundExample != null)
				{

					return foundExample;
				}
			}

			return null;
		}

		#endregion

		/// <summary>
		/// nl ends a line such as a table row, br ends a block with a following blank line, and
		/// fileContents is the example template or null.
		/// </summary>
		struct DocWriterConfig
		{
			public string nl;
			public string br;
			public CommandExample? fileContents;
		}

		private static void WriteDocumentation(string rootDirectory, CommandExample? fileContents)
		{
			DocWriterConfig config = new DocWriterConfig
			{
				fileContents = fileContents,
				nl = "\n",
				br = "\n\n" // newline + blank line for correct Markdown by default
			};

			WriteDocumentation(Builder.RootCmd, rootDirectory, ref config);
		}


		/// <summary>
		/// An option passes only if none of the checks below excludes it; one implementing
		/// IParameter can opt out through HideDefaultInMarkdown before its value is inspected.
		/// </summary>
		private static bool CanWriteDefault(Option opt)
		{

			if (opt is IParameter parameter && parameter.HideDefaultInMarkdown)
			{ return false; }

			// value doesn't have anything set as the default - most likely some nullable type
			if (!((IValueDescriptor)opt).HasDefaultValue)
			{ return false; }

			// path we might not want to output a specific filepath as a default value for security reasons
			if (opt.ValueType.IsSubclassOf(typeof(FileSystemInfo))) // FileSystemInfo covers FileInfo and DirectoryInfo
			{ return false; }

			if (opt.ValueType == typeof(DateTime))
			{ return false; }

			return true;
		}

		/// <summary>
		/// Appends the default after the description, escaped the same way. For list defaults only
		/// the first item is shown: ["a", "b"] gives " [default: a]", and an empty list writes
		/// nothing.
		/// </summary>
		private static void WriteDefaultValue(StreamWriter sw, object o)
		{
			const string defaultLabel = " [default: ";

			IList? defaultList = o as IList;

			if (defaultList != null)
			{ // List<T> inherits IList - so we covered List<T>, T[], and any other child of IList"
				if (defaultList.Count > 0)
				{ sw.Write(FormatDescription($"{defaultLabel}{defaultList[0]}]")); }
			}
			else
			{
				sw.Write(FormatDescription($"{defaultLabel}{o}]"));
			}
		}

		/// <summary>
		/// Backslash-escapes each listed Markdown character wherever it occurs, so "&lt;name&gt;
		/// *req*" becomes "\&lt;name\&gt; \*req\*"; null comes back as null.
		/// </summary>
		private static string? FormatDescription(string? desc)
		{

			string[] specialChars = { "*", "`", "_", "#", "{", "}", "<", ">" };

			if (desc == null)
			{ return desc; }

			foreach (var c in specialChars)
			{
				if (desc.Contains(c))
				{
					desc = desc.Replace(c, "\\" + c);
				}
			}

			return desc;

		}

		/// <summary>
		/// Reduces a .NET type to one of three labels. bool gives "Bool"; all integer and
		/// floating-point types, including double, give "Int"; everything else gives "String". A
		/// nullable such as int? has TypeCode Object and so is labelled "String".
		/// </summary>
		private static string ParseValueType(Type valueType)
		{

			if (valueType.IsEnum)
			{ // enum needs to be processed before the TypeCode, otherwise it'll parse as an Int
				return "String"; // enum
			}


			var typeCode = Type.GetTypeCode(valueType);

			switch (typeCode)
			{
				case TypeCode.Boolean:
					return ("Bool");
				case TypeCode.Int16:
				case TypeCode.Int32:
				case TypeCode.Int64:
				case TypeCode.UInt16:
				case TypeCode.UInt32:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					return ("Int");
				default:
					return ("String");
			}
		}

		/// <summary>
		/// Each call appends the lowercased command name to the parent directory and overwrites
		/// that folder's index.md; for example, a subcommand "Node" under out/root produces
		/// out/root/node/index.md. Child pages are written recursively while this file is still
		/// open, so one writer stays open per tree level.
		/// </summary>
		private static void WriteDocumentation(Command command, string directory, ref DocWriterConfig docWriterData)
		{
			directory = Path.Combine(directory, command.Name.ToLower());
			string filePath = Path.Combine(directory, "index.md");

			Directory.CreateDirectory(directory);

			using StreamWriter writer = new StreamWriter(filePath);

			string commandContext;

			// Commands that are not Subcommands, such as the root, fall back to their plain name.
			if (command is Subcommand subcommand)
			{
				commandContext = subcommand.CommandContext;
			}
			else
			{
				commandContext = command.Name;
			}

			// The root page gets a fixed title and intro; every other page is titled by its
			// lowercased name and headed by its context.
			if (command is RootCommand)
			{
				writer.Write($"---{docWriterData.nl}title: DxCMD CLI Guide{docWriterData.nl}---{docWriterData.br}");
				writer.Write("# DxCMD CLI Guide" + docWriterData.br);
				writer.Write($"DxCMD is a modern cross-platform command line interface for {Context.Keyword.Product}." + docWriterData.br);

			}
			else
			{
				writer.Write($"---{docWriterData.nl}title: {command.Name.ToLower()}{docWriterData.nl}---{docWriterData.br}");
				writer.Write("# " + commandContext + docWriterData.br);

				writer.Write(FormatDescription(command.Description) + docWriterData.br);
			}

			writer.Write("## Commands" + docWriterData.br);
			writer.Write("|Name|Aliases|Description|" + docWriterData.nl);
			writer.Write("|---|---|---|" + docWriterData.nl);

			// Cast<Subcommand> requires every visible child to derive from Subcommand; any other
			// visible child throws InvalidCastException.
			foreach (var subcommands in command.Subcommands.Where(s => s.IsHidden == false).Cast<Subcommand>())
			{

				// Commands without a handler link to their child folder ("name/"); those with a
				// handler link to the anchor of their section on this page, made from the context
				// with spaces turned into hyphens, so "a b c" becomes "#a-b-c". The Aliases column
				// lists aliases other than the name, or "None".
				writer.Write($"|[{subcommands.CommandContext}]" +
								 $"({(subcommands.Handler == null ? subcommands.Name.ToLower() + "/" : "#"
								 + subcommands.CommandContext.Replace(" ", "-"))})|"
								 + $"{(subcommands.Aliases.Any(p => p != subcommands.Name) ? String.Join(", ", subcommands.Aliases.Where(t => t != subcommands.Name)) : "None")}|"
								 + $"{FormatDescription(subcommands.Description)}|" + docWriterData.nl);

				// The exact-type test sends every visible child other than a plain DxCommand,
				// including classes derived from DxCommand, to its own page.
				if (subcommands.GetType() != typeof(DxCommand))
				{
					WriteDocumentation(subcommands, directory, ref docWriterData);
				}
			}

			writer.Write(docWriterData.nl);

			// Only children whose exact type is DxCommand get a detailed section here, written
			// after the table and its closing blank line.
			foreach (var leaf in command.Subcommands.Where(s => s.GetType() == typeof(DxCommand) && s.IsHidden == false).Cast<Subcommand>())
			{
				WriteCommandInfo(leaf, writer, ref docWriterData);
			}


			if (command is RootCommand)
			{

				writer.Write("## Directives" + docWriterData.br);

				writer.Write("In addition to the commands in the CLI guide, DxCMD also supports directives. Directives unlock additional CLI functionality." + docWriterData.br);

				writer.Write("|Directive|Description|" + docWriterData.nl);
				writer.Write("|---|---|" + docWriterData.nl);
				writer.Write("|\\[debug\\]|Runs commands with additional debug information for the CLI, such as operation duration, exit codes, and command parameters." + docWriterData.nl);
				writer.Write("|\\[dxcli\\]|Returns the underlying DxCLI command(s) used by - or associated with - a DxCMD command.|" + docWriterData.nl);
				writer.Write("|\\[parse\\]|Displays how the CLI will tokenize (parse) any given command-line input, including parsing errors.|" + docWriterData.nl);
				writer.Write("|\\[non-interactive\\]|Suppress most help output from DxCMD.|" + docWriterData.br);

				writer.Write("**Examples**" + docWriterData.br);
				writer.Write($"```text title=\"Debug Directive\"{docWriterData.nl}dxcmd [debug] node get -f xml{docWriterData.nl}```{docWriterData.br}");
				writer.Write($"```text title=\"DxCLI Directive\"{docWriterData.nl}dxcmd [dxcli] disk add{docWriterData.nl}```{docWriterData.br}");
				writer.Write($"```text title=\"Parse Directive\"{docWriterData.nl}dxcmd [parse] vhost add -n vhost1 -m member1,member2 -a 192.168.0.100 --autofailback{docWriterData.nl} --some-invalid-option{docWriterData.nl}```{docWriterData.br}");
			}

			writer.Close();
			writer.Dispose();
		}

		/// <summary>
		/// Writes one command's section; its ### heading text is what the anchors in the parent
		/// table point to. The syntax line shows visible arguments as &lt;name&gt;, with "..." when
		/// more than one value is allowed, and " [options]" when the command has any option. The
		/// no-arguments text appears only when there are no arguments and no options at all, hidden
		/// ones included.
		/// </summary>
		private static void WriteCommandInfo(Subcommand command, StreamWriter sw, ref DocWriterConfig docWriterData)
		{

			sw.Write("### " + command.CommandContext + docWriterData.br);
			sw.Write(FormatDescription(command.Description) + docWriterData.br);
			sw.Write("**Syntax**" + docWriterData.br);

			if (command.Options.Count == 0 && command.Arguments.Count == 0)
			{
				sw.Write("This command takes no arguments or options." + docWriterData.br);
			}
			else
			{
				sw.Write("`" + command.CommandContext);

				foreach (Argument arg in command.Arguments.Where(t => t.IsHidden == false))
				{
					sw.Write(" <" + arg.Name + ">" + (arg.Arity.MaximumNumberOfValues > 1 ? "..." : ""));
				}

				if (command.Options.Count > 0)
				{
					sw.Write(" [options]");
				}

				sw.Write("`" + docWriterData.br);

				if (command.Arguments.Any(x => x.IsHidden == false))
				{
					sw.Write($"**Arguments**{docWriterData.br}|Name|Description|Type|{docWriterData.nl}|---|---|---|{docWriterData.nl}");

					foreach (Argument arg in command.Arguments.Where(y => y.IsHidden == false))
					{
						sw.Write("|" + arg.Name.Replace("|", "\\|") + "|" + FormatDescription(arg.Description));

						// Argument defaults use the same file-system and DateTime exclusions as
						// CanWriteDefault but do not consult HideDefaultInMarkdown.
						if (arg.HasDefaultValue && !arg.ValueType.IsSubclassOf(typeof(FileSystemInfo)) && arg.ValueType != typeof(DateTime))
						{
							WriteDefaultValue(sw, arg.GetDefaultValue()!);
						}
						sw.Write("|" + ParseValueType(arg.ValueType) + "|" + docWriterData.nl);
					}
				}
				if (command.Options.Any(o => o.IsHidden == false))
				{
					sw.Write($"**Options**{docWriterData.br}|Name|Description|Type|Required|{docWriterData.nl}|---|---|---|---|{docWriterData.nl}");

					foreach (Option option in command.Options.Where(o => o.IsHidden == false))
					{
						// Aliases are joined with ", " and the trailing separator is trimmed, so
						// aliases "-f" and "--format" give "-f, --format".
						string names = "";
						foreach (string s in option.Aliases)
						{
							names += s + ", ";
						}
						sw.Write("|" + names.Trim(new char[] { ',', ' ' }) + "|" + FormatDescription(option.Description));

						if (CanWriteDefault(option))
						{
							WriteDefaultValue(sw, ((IValueDescriptor)option).GetDefaultValue()!);
						}

						// IsRequired prints as True or False.
						sw.Write($"|{ParseValueType(option.ValueType)}|{option.IsRequired}|{docWriterData.nl}");
					}
				}
			}

			sw.Write(docWriterData.nl);

			// Examples come from the template node with this command's context. A count below 2,
			// including 0, gives the singular heading, and a title attribute is added only when
			// the example has a title.
			if (docWriterData.fileContents != null)
			{
				CommandExample? targetCommand = FindCommandExample(command.CommandContext, docWriterData.fileContents);

				if (targetCommand != null && targetCommand.Examples != null)
				{
					sw.Write("**Example" + (targetCommand.Examples.Count < 2 ? "" : "s") + "**" + docWriterData.br);
					foreach (var example in targetCommand.Examples)
					{
						sw.Write($"```text {(string.IsNullOrEmpty(example.Title) ? "" : "title=\"" + example.Title + "\"")}{docWriterData.nl}{example.Value}{docWriterData.nl}```{docWriterData.br}");
					}
				}
			}

		}

	}

	/// <summary>
	/// A node of the JSON example template mirrors one command, nesting its visible subcommands and
	/// holding an optional example list. The empty constructor is the one JSON deserialization can
	/// use.
	/// </summary>
	public class CommandExample
	{
		public string? CommandName { get; set; }

		public string? CommandContext { get; set; }

		public List<Example>? Examples { get; set; }

		public List<CommandExample>? Subcommands { get; set; }

		public CommandExample()
		{

		}

		/// <summary>
		/// Builds the node and its visible descendants recursively, and throws for any command that
		/// is neither a RootCommand nor a Subcommand. Subcommands is created whenever children
		/// exist, even if all are hidden, so it can be an empty list. DxCommand nodes that are not
		/// PolicySubcommand get one placeholder example, with " &lt;arguments and/or options&gt;"
		/// appended when they take any input.
		/// </summary>
		public CommandExample(Command command)
		{
			CommandName = command.Name;

			if (command is RootCommand root)
			{
				CommandContext = root.Name;
			}
			else if (command is Subcommand subcommand)
			{
				CommandContext = subcommand.CommandContext;
			}
			else
			{
				throw new Exception("Command '" + command.Name + "' is not a subcommand");
			}

			if (command.Subcommands.Any())
			{
				Subcommands = new List<CommandExample>();
				foreach (Command child in command.Subcommands.Where(c => c.IsHidden == false))
				{
					Subcommands.Add(new CommandExample(child));
				}
			}

			if (command is DxCommand && command is not PolicySubcommand)
			{
				if (command.Options.Any() || command.Arguments.Any())
				{
					Examples = new List<Example>() { new Example(value: CommandContext + " <arguments and/or options>") };
				}
				else
				{
					Examples = new List<Example>() { new Example(value: CommandContext) };
				}
			}
		}
	}

	/// <summary>
	/// One example: an optional code-block title and the command text.
	/// </summary>
	public class Example
	{
		public string? Title { get; set; }

		public string? Value { get; set; }

		public Example(string? title = null, string? value = null)
		{
			Title = title;
			Value = value;
		}
	}
}
