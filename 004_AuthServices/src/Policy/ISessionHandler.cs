/*
 * Contract for one socket session. It exposes its socket, a connection flag and a settable state
 * typed through the SessionState alias, plus Start, Process and Close calls.
 */
using System.Net.Sockets;
using SessionState = ObtaLio.DxComEventHandler;

namespace Policy
{
    public interface ISessionHandler
    {
        bool IsConnected { get; }

        Socket Socket { get; }

        SessionState State { get; set; }

        void Start();

        bool Process();

        void Close();
    }
}
