global using ILogger = Cluster.ILogger;
using System;

namespace Cluster
{
    /// <summary>
    /// A component's log (002 App.Networking.ILogger). Each implementer writes one set of names;
    /// the other set forwards to it.
    /// </summary>
    internal interface ILogger
    {
        void Log(string format, params object[] args) => A(format, args);

        void Log(int code, string format, params object[] args) => A(code, format, args);

        void Warning(int code, string format, params object[] args) => a(code, format, args);

        void Error(int code, string format, params object[] args) => B(code, format, args);

        void Error(Exception exc) => A(exc);

        void Log(int code, Tier source, string format, params object[] args) => A(code, source, format, args);

        void A(int code, Tier tier, string format, params object[] args) => Log(code, tier, format, args);

        void A(string format, params object[] args) => Log(format, args);

        void A(int code, string format, params object[] args) => Log(code, format, args);

        void a(int code, string format, params object[] args) => Warning(code, format, args);

        void B(int code, string format, params object[] args) => Error(code, format, args);

        void A(Exception exc) => Error(exc);
    }
}
