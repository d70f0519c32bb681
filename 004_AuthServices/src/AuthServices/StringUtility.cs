namespace AuthServices
{
    /// <summary>
    /// A value for a connection string, quoted (002's NameNormalizer.Escape, as 002's copy of
    /// PostgresConnection calls it).
    /// </summary>
    internal static class StringUtility
    {
        public static string Escape(string value) => App.Networking.NameNormalizer.Escape(value);
    }
}
