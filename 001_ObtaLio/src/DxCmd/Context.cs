namespace DxCmd
{
	/// <summary>
	/// What every command sees: the CLI configuration read at start and the names used in texts.
	/// </summary>
	internal static class Context
	{
		public static DxCmdConfigFile Config = DxCmdConfigFile.ReadConfig();

		public static class Keyword
		{
			public const string Product = "clusterd";
		}
	}
}
