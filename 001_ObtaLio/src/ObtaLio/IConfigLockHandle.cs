/*
 * Disposable handle that loads XML configuration and saves it as a document or raw bytes.
 */
using System;
using System.Xml;

namespace ObtaLio
{
	internal interface IConfigLockHandle : IDisposable
	{
		event XmlConfigWriterHandle.XmlSavedDelegate XmlSaved;

		bool IsEmpty { get; }

		void Load(XmlDocument doc);

		void Save(XmlDocument doc);

		void Save(byte[] data);

		XmlWriter StartWriting();
	}
}
