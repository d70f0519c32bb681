using System;
using AuthServices;
using Policy;

namespace Authenticators
{
    /// <summary>
    /// A stand-in for unrecognized witnesses.
    /// </summary>
    class UnrecognizedWitness : Witness
    {
        public UnrecognizedWitness(SharePath config)
            : base(config)
        {
        }

        public override void Start()
        {
            // Reports HardFailed at once on Start; there is no worker, so the state never changes
            // afterwards.
            this.SetState(ConnectionPhase.HardFailed, "Unrecognized witness type: {0}", Config.path);
        }

        protected override void Release(Boolean disposing)
        {
        }

        public override String ToString()
        {
            return string.Format("Unrecognized witness: {0}", Config.path);
        }
    }
}
