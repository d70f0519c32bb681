using Newtonsoft.Json.Converters;
using System;
using System.CommandLine;
using System.IO;

namespace DxCmd
{
	internal static class Utils
	{
		public static void WriteError(string message)
		{
			Console.Error.WriteLine(message);
		}

		public static void WriteError(Exception exc)
		{
			WriteError(exc.Message);
		}

		public static string Indent(int count)
		{
			return new string(' ', count);
		}
	}

	/// <summary>
	/// Writes and reads enums by name.
	/// </summary>
	internal class EnumToStringConverter : StringEnumConverter
	{
	}

	internal static class Shared
	{
		public static DxOption<DirectoryInfo> NewFolderOutputOption(string defaultName)
		{
			return new DxOption<DirectoryInfo>(ParameterType.Folder, "The folder to write the output to.", () => new DirectoryInfo(defaultName));
		}
	}
}
