/*
 * Four enums in which later members reuse earlier numbers under other names. The global aliases
 * let other files call these types FilterAction, CredentialType, MessageType and L, and call the
 * logging severity type Severity.
 */
global using FilterAction = Policy.Verdict;
global using CredentialType = Policy.ListenMode;
global using MessageType = Policy.LogLevel;
global using L = Policy.AccessFlags;
global using Severity = ObtaLio.DxComLogSeverity;

namespace Policy
{
    public enum ListenMode
    {
        None = 0,
        Enabled = 1,
        Disabled = 2,
        /// <summary>
        /// These names repeat 0 to 2, so parsing "Password" gives the same value as Enabled.
        /// </summary>
        Unrecognized = 0,
        Password = 1, UsernamePassword = 1,
        KerberosTgt = 2,
    }

    /// <summary>
    /// The message type of a CommandMessage (001 DxComMessageType, 002 MessageType).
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
        /// <summary>
        /// The alias block runs 1 to 7 again, so Command equals Critical and Outgoing equals Trace;
        /// parsing "Normal" gives the same value as "Critical".
        /// </summary>
        Command = 1, A = 1, Normal = 1,
        Response = 2, a = 2,
        Status = 3, B = 3, Data = 3,
        EncryptedWrapper = 4, b = 4,
        Pipe = 5, C = 5, Incoming = 5,
        TlsWrapper = 6, c = 6,
        SpokeAddressPipe = 7, D = 7, Outgoing = 7,
    }

    /// <summary>
    /// This enum is not marked [Flags], though its base values are the bits 1, 2, 4 and 8. All (15)
    /// is their sum and AllButRead (14) drops Read, and ToString on a combination such as 3 prints
    /// a number.
    /// </summary>
    public enum AccessFlags
    {
        None = 0,
        Read = 1,
        Write = 2,
        Execute = 4,
        Admin = 8,
        All = 15,
        AllButRead = 14,
        Full = 15,
        A = 0,
        a = 1, View = 1, ClusterRead = 1, Query = 1,
        B = 2, ReadSensitive = 2, Export = 2,
        /// <summary>
        /// Seven names stand for Execute (4), so a test for Manage or Start is the same test as for
        /// Execute.
        /// </summary>
        b = 4, Control = 4, Use = 4, Operate = 4, Operator = 4, Start = 4, Manage = 4,
        C = 8, Edit = 8, Modify = 8, Configure = 8, Administer = 8, E = 8,
        c = 15,
        D = 14,
        d = 15,
    }

    public enum Verdict
    {
        /// <summary>
        /// Accept is 0, so a default Verdict is Accept.
        /// </summary>
        Accept = 0,
        Deny = 1,
    }
}
