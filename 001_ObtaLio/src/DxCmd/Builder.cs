using DxCmd.Commands.Cli;
using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DxCmd
{
	/// <summary>
	/// The CLI's command tree and the parser that runs it, with the directives the documentation
	/// names: [debug], [dxcli], [parse] and [non-interactive].
	/// </summary>
	internal static class Builder
	{
		public static readonly RootCommand RootCmd = new RootCommand($"Command line interface for {Context.Keyword.Product}.")
		{
			new ConfigSubcommand(),
			new DocumentationSubcommand()
		};

		/// <summary>
		/// Runs the command line and returns its exit code. beta4's own [debug] directive, which
		/// waits for a debugger, is left out for ours.
		/// </summary>
		public static int Invoke(string[] args)
		{
			CommandLineBuilder builder = new CommandLineBuilder(RootCmd)
				.UseHelp()
				.UseEnvironmentVariableDirective()
				.UseParseDirective()
				.UseTypoCorrections()
				.UseParseErrorReporting()
				.UseExceptionHandler()
				.CancelOnProcessTermination()
				.AddMiddleware(Directives, MiddlewareOrder.Configuration);
			if (Context.Config.EnableCompletions)
			{
				builder.UseSuggestDirective();
			}
			return builder.Build().Invoke(args);
		}

		private static async Task Directives(InvocationContext context, Func<InvocationContext, Task> next)
		{
			ParseResult parse = context.ParseResult;
			if (parse.Directives.Contains("non-interactive") && parse.Errors.Count > 0)
			{
				// The errors only, without the help text that follows them otherwise.
				foreach (ParseError error in parse.Errors)
				{
					Utils.WriteError(error.Message);
				}
				context.ExitCode = 1;
				return;
			}
			if (parse.Directives.Contains("dxcli"))
			{
				Command command = parse.CommandResult.Command;
				Console.WriteLine($"'{(command is Subcommand subcommand ? subcommand.CommandContext : command.Name)}' uses no DxCLI command.");
				return;
			}
			if (!parse.Directives.Contains("debug"))
			{
				await next(context);
				return;
			}
			Stopwatch watch = Stopwatch.StartNew();
			Console.Error.WriteLine(parse.Diagram());
			await next(context);
			Console.Error.WriteLine($"Exit code {context.ExitCode} after {watch.ElapsedMilliseconds} ms");
		}
	}
}
