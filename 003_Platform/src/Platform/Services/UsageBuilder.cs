namespace Platform.Services
{
	using System.Collections.Generic;
	using System.Text;

	/// <summary>
	/// Collects the commands a program accepts, by section, and renders the usage text.
	/// </summary>
	internal class UsageBuilder
	{
		private readonly List<KeyValuePair<string, List<string[]>>> sections = new List<KeyValuePair<string, List<string[]>>>();

		public void AddCommand(string section, string name, string text)
		{
			List<string[]> commands = null;
			foreach (KeyValuePair<string, List<string[]>> entry in sections)
				if (entry.Key == section)
					commands = entry.Value;
			if (commands == null)
			{
				commands = new List<string[]>();
				sections.Add(new KeyValuePair<string, List<string[]>>(section, commands));
			}
			commands.Add(new string[] { name, text });
		}

		/// <summary>
		/// Lists the sections named in include (all of them when it is null), after the header.
		/// </summary>
		public string Build(ISet<string> include, string header)
		{
			StringBuilder text = new StringBuilder();
			text.AppendLine(header ?? "Usage:");
			foreach (KeyValuePair<string, List<string[]>> section in sections)
			{
				if (include != null && !include.Contains(section.Key))
					continue;
				text.AppendLine();
				text.AppendLine(section.Key);
				foreach (string[] command in section.Value)
				{
					string[] lines = command[1].Split('\n');
					text.AppendFormat("  {0,-20} {1}", command[0], lines[0]).AppendLine();
					for (int i = 1; i < lines.Length; i++)
						text.AppendFormat("  {0,-20} {1}", "", lines[i]).AppendLine();
				}
			}
			return text.ToString();
		}
	}
}
