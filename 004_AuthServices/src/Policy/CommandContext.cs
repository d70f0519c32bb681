namespace Policy
{
    /// <summary>
    /// Who a command runs for: a user and the groups it is in, as the access lists check them
    /// (002 Monitoring.Principal). An empty user stands for no one.
    /// </summary>
    public class CommandContext : Monitoring.Principal
    {
        public CommandContext(string user, string[] groups) : base(user ?? "", groups) { }

        /// <summary>
        /// Splits "user", "g:name" or "group:name".
        /// </summary>
        public static bool A(string principal, out string name, out bool isGroup) => TryParseGroup(principal, out name, out isGroup);
    }
}
