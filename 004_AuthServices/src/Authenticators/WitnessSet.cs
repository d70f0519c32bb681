using AuthServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Authenticators
{
    /// <summary>
    /// Composite witness: its own state is derived from the children by Evaluate, and settings are
    /// pushed down to every child.
    /// </summary>
    public class WitnessSet : Witness
    {
        private List<Witness> witnesses;

        public override void Start()
        {
        }

        public override void Confirm()
        {
            Witness[] clone;
            lock (SyncRoot)
            {
                // Children are confirmed from a copy, outside SyncRoot, because each child takes
                // its own locks and notifies this set.
                clone = witnesses.ToArray();
            }
            foreach (Witness witness in clone)
                witness.Confirm();
        }

        public override Guid GetId()
        {
            return WitnessId;
        }

        public override void SetId(System.Guid id)
        {
            lock (SyncRoot)
            {
                WitnessId = id;
                // Pushed to the current children here; children created later get the same value
                // in CreateWitness.
                foreach (Witness witness in witnesses)
                {
                    witness.SetId(id);
                }
            }
        }

        public override Int32 GetTimeout()
        {
            return Timeout;
        }

        public override void SetTimeout(Int32 timeout)
        {
            lock (SyncRoot)
            {
                Timeout = timeout;
                foreach (Witness witness in witnesses)
                {
                    witness.SetTimeout(timeout);
                }
            }
        }

        public override Boolean IsSuspended()
        {
            return Suspended;
        }

        public override void SetSuspended(Boolean suspended)
        {
            lock (SyncRoot)
            {
                Suspended = suspended;
                foreach (Witness witness in witnesses)
                {
                    witness.SetSuspended(suspended);
                }
            }
        }

        public WitnessSet(StateChangedHandler onStateChanged = null, LogHandler onLog = null)
            : base(null, onStateChanged, onLog)
        {
            witnesses = new List<Witness>();
            // An empty set is Active, the same result Evaluate gives for zero witnesses.
            State = ConnectionPhase.Active;
        }

        private String Describe(Witness witness)
        {
            String message = "Unknown state";
            StatusReport state = witness.GetStatus();

            switch (state.State)
            {
                case ConnectionPhase.Acquiring:
                    message = "Attempting to acquire quorum";
                    break;
                case ConnectionPhase.Active:
                    message = string.Format("Witness {0} is active",
                        witness.ToString());
                    break;
                case ConnectionPhase.Degraded:
                    message = string.Format(
                        "Witness {0} is active but incomplete",
                        witness.ToString());
                    break;
                case ConnectionPhase.Denied:
                    message = string.Format(
                        "Witness {0} was denied access by another cluster",
                        witness.ToString());
                    break;
                case ConnectionPhase.Failed:
                case ConnectionPhase.HardFailed:
                    message = string.Format(
                        "Witness {0} encountered errors",
                        witness.ToString());
                    break;
                default:
                    break;
            }

            if (state.Message != null)
                message = message + ": " + state.Message;
            return message;
        }

        /// <summary>
        /// An existing matching witness is waited on. Otherwise a temporary witness is created,
        /// checked and disposed, and a null config with no match returns without checking. Both
        /// paths throw the description unless the state is Active.
        /// </summary>
        public void EnsureWitness(SharePath config)
        {
            Witness witness = null;
            lock (SyncRoot)
            {
                foreach (Witness wit in witnesses)
                {
                    if (wit.Matches(config))
                    {
                        witness = wit;
                        break;
                    }
                }
            }

            if (witness != null)
            {
                try
                {
                    // A timeout is ignored; the state read afterwards decides the result.
                    witness.WaitForState(this.GetTimeout() * 1000, false);
                }
                catch (TimeoutException)
                {
                }
                if (witness.GetState() != ConnectionPhase.Active)
                    throw new Exception(this.Describe(witness));
            }
            else
            {
                if (config == null)
                    return;

                // Not subscribed, so the temporary witness never feeds Evaluate or the set's logs.
                using (Witness drone = this.CreateWitness(config, false))
                {
                    try
                    {
                        drone.WaitForState(this.GetTimeout() * 1000, false);
                    }
                    catch (Exception)
                    {
                    }

                    if (drone.GetState() != ConnectionPhase.Active)
                        throw new Exception(this.Describe(drone));
                }
            }
        }

        /// <summary>
        /// EnsureWitness under the name ConfigCommandHandler's test-witness calls.
        /// </summary>
        public void B(SharePath config) => EnsureWitness(config);

        /// <summary>
        /// Witnesses matching a new config are kept; all that remain in the old list are disposed
        /// after the lock is released. Null configs are skipped.
        /// </summary>
        public void SetWitnesses(List<SharePath> configs)
        {
            Boolean success = false;
            List<String> errors = null;
            List<Witness> old = null;

            lock (SyncRoot)
            {
                List<Witness> next = new List<Witness>();

                foreach (SharePath conf in configs)
                {
                    if (conf == null)
                        continue;

                    Boolean retained = false;

                    foreach (Witness witness in witnesses)
                    {
                        if (witness.Matches(conf))
                        {
                            retained = true;
                            // Changing the list inside foreach is only allowed here because the
                            // loop breaks right away.
                            witnesses.Remove(witness);
                            next.Add(witness);
                            break;
                        }
                        else if (witness.Conflicts(conf))
                        {
                            throw new Exception("Witness share " +
                                conf.path + " conflicts with existing share");
                        }
                    }

                    if (retained)
                        continue;

                    try
                    {
                        Witness node = this.CreateWitness(conf);
                        next.Add(node);
                    }
                    catch (Exception e)
                    {
                        // A config that fails to create a witness does not stop the others; the
                        // messages are thrown together at the end, after the state has been
                        // updated.
                        if (errors == null)
                            errors = new List<String>();
                        errors.Add(e.Message);
                    }
                }

                old = witnesses;
                witnesses = next;

                // Pushes the current suspended flag down to the newly created children.
                this.SetSuspended(this.IsSuspended());
                success = this.TryApply(this.Evaluate(), false);
            }

            if (old != null)
            {
                // Disposed outside SyncRoot; each FileWitness may wait up to 250 ms for its
                // worker.
                foreach (Witness old_witness in old)
                    old_witness.Dispose();
            }

            if (success)
            {
                lock (NotifyLock)
                {
                    lock (SyncRoot)
                    {
                        success = this.TryApply(this.Evaluate(), true);
                    }
                    if (success)
                        this.NotifyStateChanged();
                }
            }

            if (errors != null)
                throw new Exception(string.Join(", ", errors));
        }

        public void SetWitnesses(
            params SharePath[] confs)
        {
            this.SetWitnesses(new List<SharePath>(confs));
        }

        /// <summary>
        /// The handlers are attached before Start, so the first state change of the child reaches
        /// this set.
        /// </summary>
        private Witness CreateWitness(SharePath config, Boolean subscribe = true)
        {
            Witness witness = null;

            switch (config.Protocol())
            {
                case Direction.Share:
                    witness = new FileWitness(config, null, null);
                    break;

                case Direction.Remote:
                    witness = new RemoteWitness(config, null, null);
                    break;

                default:
                    witness = new UnrecognizedWitness(config);
                    break;
            }

            if (subscribe)
            {
                witness.AddStateChanged(new StateChangedHandler(this.OnWitnessStateChanged));
                witness.AddLogged(
                    new LogHandler(this.LogWith));
            }

            witness.SetId(this.GetId());
            witness.SetTimeout(this.GetTimeout());

            witness.Start();

            return witness;
        }

        protected override void Release(Boolean disposing)
        {
            foreach (Witness drone in witnesses)
                drone.Dispose();
        }

        private void OnWitnessStateChanged(Witness witness, ConnectionPhase state, String message)
        {
            Boolean success = false;

            lock (SyncRoot)
            {
                success = this.TryApply(this.Evaluate(), false);
            }

            if (success)
            {
                lock (NotifyLock)
                {
                    lock (SyncRoot)
                    {
                        success = this.TryApply(this.Evaluate(), true);
                    }
                    if (success)
                        this.NotifyStateChanged();
                }
            }
        }

        /// <summary>
        /// Quorum is a strict majority: 3 witnesses need 2, 4 need 3. Degraded children count as
        /// active. Checks run in order: enough active gives Degraded, then enough denied gives
        /// Denied, then any hard failure, then any failure, else Acquiring. With 5 witnesses, 3
        /// active gives Degraded; 2 active and 3 denied gives Denied.
        /// </summary>
        private Witness.StatusReport Evaluate()
        {
            Int32 active = 0;
            Int32 quorum = witnesses.Count / 2 + 1;

            List<Witness> denied = new List<Witness>();
            List<Witness> failed = new List<Witness>();
            List<Witness> hard_failed = new List<Witness>();
            List<Witness> unclaimed = new List<Witness>();

            // Children still Acquiring fall into no list and only lower the active count.
            foreach (Witness witness in witnesses)
            {
                switch (witness.GetState())
                {
                    case ConnectionPhase.Active:
                        active++;
                        break;
                    case ConnectionPhase.Degraded:
                        active++;
                        break;
                    case ConnectionPhase.Denied:
                        denied.Add(witness);
                        break;
                    case ConnectionPhase.Failed:
                        failed.Add(witness);
                        break;
                    case ConnectionPhase.HardFailed:
                        hard_failed.Add(witness);
                        break;
                    default:
                        break;
                }
            }

            if (witnesses.Count == 0)
                return new StatusReport(ConnectionPhase.Active, "No witnesses configured");
            else if (active == witnesses.Count)
                return new StatusReport(ConnectionPhase.Active, "All witnesses active");

            List<String> lines = new List<String>();

            lines.Add(string.Format("{0}/{1} witnesses are active",
                active, witnesses.Count));

            if (denied.Any())
                lines.Add(string.Format(
                    "Denied: {0}",
                    string.Join(", ", denied)));
            if (failed.Any())
                lines.Add(string.Format(
                    "Failed: {0}",
                    string.Join(", ", failed)));
            if (hard_failed.Any())
                lines.Add(string.Format(
                    "Hard failed: {0}",
                    string.Join(", ", hard_failed)));

            String message = string.Join(", ", lines);

            if (active >= quorum)
                return new StatusReport(ConnectionPhase.Degraded, message);
            else if (denied.Count >= quorum)
                return new StatusReport(ConnectionPhase.Denied, message);
            else if (hard_failed.Any())
                return new StatusReport(ConnectionPhase.HardFailed, message);
            else if (failed.Any())
                return new StatusReport(ConnectionPhase.Failed, message);
            else
                return new StatusReport(ConnectionPhase.Acquiring, message);
        }

        /// <summary>
        /// Never matches or conflicts, so a set is never taken for an existing share.
        /// </summary>
        public override bool Matches(SharePath config)
        {
            return false;
        }

        public override bool Conflicts(SharePath config)
        {
            return false;
        }
    }
}
