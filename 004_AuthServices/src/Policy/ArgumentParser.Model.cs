namespace Policy
{
    /// <summary>
    /// The argument and attribute parsing the configuration model calls.
    /// </summary>
    public static partial class ArgumentParser
    {
        /// <summary>Splits "vhost\instance"; both parts must be non-empty.</summary>
        public static bool A(string text, out string vhost, out string instance)
        {
            int i = text == null ? -1 : text.IndexOf('\\');
            vhost = i > 0 ? text.Substring(0, i) : null;
            instance = i > 0 ? text.Substring(i + 1) : null;
            return i > 0 && instance.Length > 0;
        }

        public static bool TrySplitIdentifier(string text, out string vhost, out string application) => A(text, out vhost, out application);

        /// <summary>A port from 1 to 65535.</summary>
        public static bool A(string text, out int port) => int.TryParse(text, out port) && IsValidPort(port);

        /// <summary>A port, or 0 for none.</summary>
        public static bool a(string text, out int port) => int.TryParse(text, out port) && (port == 0 || IsValidPort(port));

        public static bool IsValidPort(int port) => port > 0 && port <= 65535;

        public static bool TryParseInt(string text, out int value) => int.TryParse(text.Trim(), out value);

        public static bool c(string text) => ParseBool(text);

        public static bool ParseBool(string text)
        {
            switch (text == null ? "" : text.Trim().ToLower())
            {
                case "true": case "yes": case "on": case "1": case "y":
                    return true;
            }
            return false;
        }
    }
}
