/*
 * Contract for a disposable store of XML that can be written whole, appended to, written as raw
 * bytes or loaded back, and that raises LockChanged. IConfigLockHandle is a global alias for this
 * same interface.
 */
global using IConfigLockHandle = Cluster.IXmlSink;
using System;
using System.Xml;

namespace Cluster
{
    internal interface IXmlSink : IDisposable
    {
        event global::E.LockedFile.LockChangedHandler LockChanged;

        bool IsOpen { get; }

        void Write(XmlDocument document);

        void Append(XmlDocument document);

        void Write(byte[] data);

        /// <summary>
        /// Returns an XmlWriter as an alternative to passing a whole XmlDocument to Write.
        /// </summary>
        XmlWriter CreateWriter();

        /// <summary>
        /// Loads the stored document into the given one.
        /// </summary>
        void Load(XmlDocument document);

        void A(XmlDocument document) => Load(document);
    }
}
