using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;
using System.Threading.Tasks;

namespace DxCmd
{
	/// <summary>
	/// A command that runs; its handler's result is the process exit code.
	/// </summary>
	internal class DxCommand : Subcommand
	{
		internal DxCommand(string name, string description) : base(name, description)
		{
		}

		public void SetHandler<T>(Func<T, Task<int>> handle, IValueDescriptor<T> symbol)
		{
			Func<InvocationContext, Task> run = async context => context.ExitCode = await handle(Value(context, symbol));
			this.SetHandler(run);
		}

		public void SetHandler<T1, T2>(Func<T1, T2, Task<int>> handle, IValueDescriptor<T1> symbol1, IValueDescriptor<T2> symbol2)
		{
			Func<InvocationContext, Task> run = async context => context.ExitCode = await handle(Value(context, symbol1), Value(context, symbol2));
			this.SetHandler(run);
		}

		private static T Value<T>(InvocationContext context, IValueDescriptor<T> symbol)
		{
			return symbol is Option<T> option ? context.ParseResult.GetValueForOption(option) : context.ParseResult.GetValueForArgument((Argument<T>)symbol);
		}
	}
}
