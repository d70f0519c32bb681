/*
 * Contract for the host-side services a module needs: node and cluster identity, process facts,
 * logging, condition checks, configuration XML reading and writing, command execution and
 * forwarding, and reader lookup. Below the named members, default interface methods give each one
 * a one-letter second name that simply forwards to it. An implementer therefore writes only the
 * long-named members, and both spellings always behave the same.
 */
using System.Collections.Generic;
using System.Xml;
using Cluster;
using ClusterManagement;
using Policy;

namespace AuthServices
{
    internal interface IConfigWriter
    {
        string NodeName { get; }

        string ClusterName { get; }

        string InstallPath { get; }

        bool IsRunning { get; }

        bool IsShuttingDown { get; }

        int ProcessId { get; }

        int Port { get; }

        /// <summary>
        /// args is a plain array rather than params, so callers must build the array themselves.
        /// </summary>
        void Log(int eventId, Severity severity, string source, bool notify, string format, object[] args);

        bool CheckConditions(IEnumerable<Condition> conditions);

        void SetConditions(IEnumerable<Condition> conditions);

        void Reload();

        IXmlSink CreateXmlSink();

        void WriteDocument(IXmlSink sink, XmlDocument document, string name, bool replace, object state);

        ClusterManager GetClusterManager();

        XmlDocument GetConfiguration();

        /// <summary>
        /// callback defaults to null so that two-argument calls resolve here. The one-letter alias
        /// with the same three parameters has no default and always needs the callback.
        /// </summary>
        void Execute(ClusterCommand command, CommandContext context, ClusterCommand.MonitorCallback callback = null);

        IConfigReader GetReader(string name);

        XmlDocument GetConfiguration(bool includeLocal, bool includeRemote);

        bool HasReader(string name);

        string ResolvePath(string name);

        void Execute(ClusterCommand command, string target, CommandContext context);

        void Execute(ClusterCommand command);

        void Forward(string target, CommandMessage message, ClusterCommand command, CommandContext context, bool wait);

        void Remove(string name);

        void Send(CommandMessage message, MessageOptions options = null);

        void Notify(string message);

        /// <summary>
        /// The node's rank (its memory in MB) and order (its processors).
        /// </summary>
        int H();

        int g();

        // The names CommandModule calls the members by.
        string c() => NodeName;
        string D() => ClusterName;
        /// <summary>
        /// A and a are each overloaded many times, and only the argument types pick the target.
        /// A(IEnumerable&lt;Condition&gt;) checks conditions while a(IEnumerable&lt;Condition&gt;)
        /// sets them, so the case of one letter changes the effect.
        /// </summary>
        bool A(IEnumerable<Condition> conditions) => CheckConditions(conditions);
        void a(IEnumerable<Condition> conditions) => SetConditions(conditions);
        void h() => Reload();
        IXmlSink e() => CreateXmlSink();
        ClusterManager F() => GetClusterManager();
        XmlDocument f() => GetConfiguration();
        void A(ClusterCommand command, CommandContext context, ClusterCommand.MonitorCallback callback) => Execute(command, context, callback);
        void A(ClusterCommand command, string target, CommandContext context) => Execute(command, target, context);
        void A(ClusterCommand command) => Execute(command);
        bool a(string name) => HasReader(name);
        string B(string name) => ResolvePath(name);
        void A(string target, CommandMessage message, ClusterCommand command, CommandContext context, bool wait) => Forward(target, message, command, context, wait);
        void A(IXmlSink sink, XmlDocument document, string name, bool replace, object state) => WriteDocument(sink, document, name, replace, state);
        /// <summary>
        /// Unlike Send, this alias gives options no default, so callers must always pass it.
        /// </summary>
        void A(CommandMessage message, MessageOptions options) => Send(message, options);
        void b(string message) => Notify(message);
        void C(string name) => Remove(name);
        void A(int eventId, Severity severity, string source, bool notify, string format, object[] args) => Log(eventId, severity, source, notify, format, args);
        // The names ConfigCommandHandler calls them by (as ClusterXml).
        string d() => NodeName;
        /// <summary>
        /// details goes to includeLocal and settings to includeRemote purely by position.
        /// </summary>
        XmlDocument A(bool details, bool settings) => GetConfiguration(details, settings);
        /// <summary>
        /// A(string) returns a reader, B(string) resolves a path, C(string) removes and a(string)
        /// tests for a reader. These string overloads differ only in letter and case.
        /// </summary>
        IConfigReader A(string name) => GetReader(name);
    }
}
