using System;
using System.CommandLine;

namespace DxCmd
{
	/// <summary>
	/// What an option or argument stands for; its help string names it on the command line.
	/// </summary>
	internal enum ParameterType
	{
		Active,
		Key,
		Value,
		Node,
		Target,
		Template,
		Merge,
		Folder
	}

	internal static class ParameterTypeExtensions
	{
		public static string ToHelpString(this ParameterType type)
		{
			return type.ToString().ToLower();
		}
	}

	internal interface IParameter
	{
		bool HideDefaultInMarkdown { get; }
	}

	internal class DxOption<T> : Option<T>, IParameter
	{
		public bool HideDefaultInMarkdown { get; }

		/// <summary>
		/// Without aliases the option is named --&lt;type&gt;.
		/// </summary>
		public DxOption(ParameterType type, string description = null, Func<T> getDefaultValue = null, bool hideDefaultInMarkdown = false, params string[] aliases)
			: base(aliases.Length > 0 ? aliases : new[] { "--" + type.ToHelpString() }, description)
		{
			if (getDefaultValue != null)
			{
				SetDefaultValueFactory(() => getDefaultValue());
			}
			HideDefaultInMarkdown = hideDefaultInMarkdown;
		}

		/// <summary>
		/// With validators enabled in the CLI configuration, a blank value is refused unless the
		/// option names an output.
		/// </summary>
		public void AddGenericValidator(bool output)
		{
			if (!Context.Config.EnableValidators || output)
			{
				return;
			}
			AddValidator(result =>
			{
				foreach (var token in result.Tokens)
				{
					if (string.IsNullOrWhiteSpace(token.Value))
					{
						result.ErrorMessage = $"A value for '{Name}' is required.";
					}
				}
			});
		}
	}

	internal class DxArgument<T> : Argument<T>, IParameter
	{
		public bool HideDefaultInMarkdown => false;

		public DxArgument(ParameterType type, string description) : base(type.ToHelpString(), description)
		{
		}
	}
}
