using System;
using AuthServices;

namespace Authenticators
{
    /// <summary>
    /// Stand-in for a witness named by a URL (SharePath.Protocol() Remote). The remote witness
    /// service it would hold is not part of this program and none can be had here, so it reports
    /// HardFailed on Start, as UnrecognizedWitness does, and never becomes Active.
    /// </summary>
    public class RemoteWitness : Witness
    {
        public RemoteWitness(SharePath config, StateChangedHandler onStateChanged = null, LogHandler onLog = null)
            : base(config, onStateChanged, onLog)
        {
        }

        public override void Start()
        {
            this.SetState(ConnectionPhase.HardFailed, "No remote witness service for {0}", Config.path);
        }

        protected override void Release(Boolean disposing)
        {
        }

        public override String ToString()
        {
            return Config.path;
        }
    }
}
