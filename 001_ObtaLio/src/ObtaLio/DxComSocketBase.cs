/*
 * Contract for wrapping a Socket with an event handler and separate inbound and outbound
 * processing.
 */
using System;
using System.Net.Sockets;

namespace ObtaLio
{
	public interface DxComSocketBase
	{
		bool IsActive { get; }

		Socket Sock { get; }

		DxComEventHandler EventHandler { get; set; }

		void ProcessInbound();

		bool ProcessOutbound();

		void Stop();
	}
}
