namespace Policy
{
    /// <summary>
    /// None (0) is the default, distinct from Disabled.
    /// </summary>
    public enum ListenMode
    {
        None = 0,
        Enabled = 1,
        Disabled = 2,
    }

    /// <summary>
    /// Lower numbers are more severe; Trace (7) is the most verbose.
    /// </summary>
    public enum LogLevel
    {
        Critical = 1,
        Error = 2,
        Warning = 3,
        Information = 4,
        Verbose = 5,
        Debug = 6,
        Trace = 7,
    }

    /// <summary>
    /// Not marked [Flags], yet values are bit powers meant to be combined.
    /// </summary>
    public enum AccessFlags
    {
        None = 0,
        Read = 1,
        Write = 2,
        Execute = 4,
        Admin = 8,
        /// <summary>
        /// All and Full are both 15 (Read|Write|Execute|Admin); AllButRead is 14, which drops Read
        /// (1).
        /// </summary>
        All = 15,
        AllButRead = 14,
        Full = 15,
    }

    public enum Verdict
    {
        Accept = 0,
        Deny = 1,
    }

    /// <summary>
    /// Uses the same numbers as LogLevel for shared names but stops at Verbose.
    /// </summary>
    public enum Severity
    {
        Critical = 1,
        Error = 2,
        Warning = 3,
        Information = 4,
        Verbose = 5,
    }
}
