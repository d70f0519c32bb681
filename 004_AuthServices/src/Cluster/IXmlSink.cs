using System;
using System.Xml;

namespace Cluster
{
    /// <summary>
    /// Disposable; the writer and writes depend on the sink staying open (IsOpen).
    /// </summary>
    internal interface IXmlSink : IDisposable
    {
        event global::E.LockedFile.LockChangedHandler LockChanged;

        bool IsOpen { get; }

        void Write(XmlDocument document);

        void Append(XmlDocument document);

        /// <summary>
        /// Raw bytes overload for content already encoded.
        /// </summary>
        void Write(byte[] data);

        XmlWriter CreateWriter();
    }
}
