/*
 * Handles cluster configuration commands in two layers that share command names. The
 * ComponentBase.Command handlers check a request, take locks through Invoke and register access
 * checks through the Schedule* calls. They then either describe the affected configuration object
 * in a PluginInfo passed to SendResult, or build follow-up set-acl, set-cred, set-authenticator
 * and set-globalsetting messages and run them through a DependentCommandIssuer. The
 * CommandModule.Command handlers, registered under those same message names, call
 * TryAcquireDefault, hand a fresh XmlDocument to the sink from GetContext, edit one section and
 * pass the document to Store with that section's name. The ClientCommand handlers write read-only
 * XML views through an XmlWriter. HandleGlobalSetting routes requests with settingOwners and
 * settingAliases, which LoadSettingDefinitions fills once in the constructor.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Policy;
using AuthServices;
using C;
using Commands;
using Cluster;
using ClusterManagement;

namespace Cluster.Clients
{
    /// <summary>
    /// Hosts both handler families in one class: the attributed private methods are picked up by
    /// attribute, not called from inside the class. The code casts this to CommandModule for
    /// TryAcquireDefault and ReleaseLocks, so it relies on the base chain including CommandModule.
    /// </summary>
    class ConfigCommandHandler : ClusterCommandProcessor.ComponentBase
    {
        /// <summary>
        /// Holds every ConfigSetting collected by LoadSettingDefinitions, in source order.
        /// ListGlobalSettings formats this array, so it stays null when the constructor got a null
        /// processor.
        /// </summary>
        private ConfigSetting[] settingDefinitions;
        /// <summary>
        /// Maps a definition's but value to its E value, skipping definitions whose E is "dxvhost".
        /// A key found here makes HandleGlobalSetting dispatch to the "dxcluster" or "dxstor" path
        /// and return early. Dictionary.Add throws on a repeated key, so two definitions sharing a
        /// but value with a non-"dxvhost" E make the constructor fail.
        /// </summary>
        private Dictionary<string, string> settingOwners;
        /// <summary>
        /// Maps the lower-cased buu value of each definition to its but value. Callers lower-case
        /// the incoming name before the lookup, so the alias match ignores case while the stored
        /// target keeps its own casing.
        /// </summary>
        private Dictionary<string, string> settingAliases;
        /// <summary>
        /// One shared instance that HandleSmtp returns on every call, whatever values the request
        /// carries. Any change made to it would be seen by later SMTP requests.
        /// </summary>
        private static readonly PluginInfo SmtpPluginInfo = new PluginInfo() {
            IsEnabled = true,
            IsBuiltIn = true,
            Formats = new[] {
                new System.Tuple<string, AccessFlags>("smtp", AccessFlags.C)
            }
        };
        /// <summary>
        /// Shared instance that HandleContact returns for add-contact, update-contact and
        /// remove-contact alike. It targets the "contacts" format with AccessFlags.C.
        /// </summary>
        private static readonly PluginInfo ContactsPluginInfo = new PluginInfo() {
            IsEnabled = true,
            IsBuiltIn = true,
            Formats = new[] {
                new System.Tuple<string, AccessFlags>("contacts", AccessFlags.C)
            }
        };

        /// <summary>
        /// Passes the processor to the base and builds the setting tables only when it is non-null.
        /// Without a processor, settingDefinitions, settingOwners and settingAliases stay null.
        /// HandleGlobalSetting and ListGlobalSettings dereference them, so they need an instance
        /// built with a processor.
        /// </summary>
        public ConfigCommandHandler(ClusterCommandProcessor processor) : base(processor)
        {
            if (processor != null) LoadSettingDefinitions();
        }

        /// <summary>
        /// Builds the inverse message for a job: only an add-policy job gets one. That inverse is a
        /// remove-policy message with the same first two d() values, which are the type and id that
        /// RemovePolicy matches on. For every other c() value, inverse and handled are left as
        /// received.
        /// </summary>
        protected override void ConfigureNode(Job job, ref CommandMessage inverse, ref bool handled)
        {
            switch (job.Message.c())
            {
                case "add-policy":
                    // With fewer than two values there is no type/id pair to remove, so inverse
                    // stays unchanged. Example: add-policy with d() = ["PERF", "P1", ...] yields
                    // remove-policy with d() = ["PERF", "P1"].
                    if (job.Message.d().Count > 1)
                    {
                        inverse = new CommandMessage();
                        inverse.A("remove-policy");
                        inverse.d().Add(job.Message.d()[0]);
                        inverse.d().Add(job.Message.d()[1]);
                    }
                    break;
            }
        }

        /// <summary>
        /// Serves both set-globalsetting and remove-globalsetting. The name is first turned into
        /// its canonical form through settingAliases. Names listed in settingOwners are forwarded
        /// to the "cluster" or "storage" path and the method returns. Every other name gets a
        /// PluginInfo for the "globalsettings" format, after a guard on "witness.path".
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("set-globalsetting")]
        [ClusterCommandProcessor.ComponentBase.Command("remove-globalsetting")]
        private void HandleGlobalSetting(CommandGroup group)
        {
            ClusterCommand command = group.Connection;
            // Only the name at position 0 is required here. The value for set-globalsetting is
            // checked later by SetGlobalSetting, which requires two entries.
            if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");

            string name = command.ann.d()[0];
            string canonicalName;
            // The alias lookup lower-cases the name first. Example: if settingAliases maps "abc"
            // to "x.y", an input of "ABC" becomes "x.y". The name is written back into d()[0], so
            // the owner lookup, the visibility test below and any handler that later reads the
            // message all see the canonical name.
            if (settingAliases.TryGetValue(name.ToLower(), out canonicalName))
            {
                LogMessage("Translating globalsetting friendly name {0} -> {1}", new object[] { name, canonicalName });
                name = canonicalName;
                command.ann.d()[0] = canonicalName;
            }

            string owner;
            // Fetched lazily so the owner and "witness.path" branches share one GetAccessChecker
            // result. The null checks before each fetch let either branch be the first to need it.
            ClusterManager manager = null;
            // This lookup runs on the canonical name and is case-sensitive, unlike the alias
            // lookup above.
            if (settingOwners.TryGetValue(name, out owner))
            {
                if (manager == null) manager = GetAccessChecker();
                // For "dxcluster" the order is Notify, then the "cluster" access check with
                // AccessFlags.C, then Execute on the same command object, which carries the
                // rewritten name.
                if (owner == "dxcluster")
                {
                    Notify(group);
                    ScheduleVhostCommand("cluster", group, AccessFlags.C, manager);
                    Execute(command, null, false);
                }
                else if (owner == "dxstor")
                {
                    // For "dxstor" the access check targets "storage". The command then gets a new
                    // Guid through command.ann.A before Run passes it on with "stor".
                    Notify(group);
                    ScheduleVhostCommand("storage", group, AccessFlags.C, manager);
                    command.ann.A(Guid.NewGuid());
                    Run(command, "stor", null);
                }
                else
                    throw new Exception("Unrecognized globalsetting owner: " + owner);

                // Owned settings finish here, so they never reach the witness guard or SendResult
                // below.
                return;
            }

            // Only "witness.path" needs an extra check. Any other unowned name goes straight to
            // the PluginInfo.
            switch (name)
            {
                // Cluster dxwitness configuration
                case "witness.path":
                    if (manager == null) manager = GetAccessChecker();
                    // Setting "witness.path" is refused while manager.bor is non-null.
                    // HandleSetWitness and HandleGetWitness read the same two sources, the bom
                    // "witness.*" entries and the bor list.
                    if (manager.bor != null) throw new CommandException("Newer witness configuration is present, please upgrade your client software");
                    break;
            }

            // Built per call, unlike the shared SMTP and contacts instances, because IsVisible may
            // be changed below.
            PluginInfo info = new PluginInfo() {
                IsEnabled = true,
                IsBuiltIn = true,
                Formats = new[] {
                    new System.Tuple<string, AccessFlags>("globalsettings", AccessFlags.C)
                }
            };
            // Hides the request when its first value starts with "witness." or "quorum.". For
            // set-globalsetting this needs at least a name and a value; for remove-globalsetting a
            // name alone is enough. Example: set-globalsetting with only ["witness.path"] stays
            // visible, while remove-globalsetting ["quorum.x"] is hidden.
            if ((group.Connection.ann.d().Count > 1 || (group.Connection.ann.c() == "remove-globalsetting" && group.Connection.ann.d().Count > 0))
                && (group.Connection.ann.d()[0].StartsWith("witness.") || group.Connection.ann.d()[0].StartsWith("quorum.")))
            {
                info.IsVisible = false;
            }

            SendResult(group, info, false);
        }

        /// <summary>
        /// Targets the ACL object named by d()[0] and requires MinimumAclVersion through
        /// AssemblyVersion. With fewer than two values, an empty PluginInfo is sent instead.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("set-acl")]
        private void HandleSetAcl(CommandGroup group)
        {
            PluginInfo info = new PluginInfo();

            if (group.Connection.ann.d().Count > 1)
            {
                info.IsEnabled = true;
                info.IsBuiltIn = true;
                info.Formats = new[] {
                    new Tuple<string, AccessFlags>(group.Connection.ann.d()[0], AccessFlags.C)
                };
                info.AssemblyVersion = ClusterCommandProcessor.MinimumAclVersion;
            }

            SendResult(group, info, false);
        }

        /// <summary>
        /// Reads an ACL from the configuration tree, edits it in memory for one principal, and
        /// schedules a set-acl job that carries the whole new list. The job is later applied by
        /// SetAcl. d() holds the path, an action ("grant", "revoke", "replace" or "deny") and that
        /// action's values. Example: [path, "grant", principal, privileges] gives arguments =
        /// [principal, privileges].
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("edit-acl")]
        private void HandleEditAcl(CommandGroup group)
        {
            ClusterCommand command = group.Connection;
            // At least three values are needed: path, action and a principal. "grant" and
            // "replace" check for their privileges value separately.
            if (command.ann.d().Count < 3) throw new CommandException("Invalid parameters");

            string path = command.ann.d()[0];
            string action = command.ann.d()[1];
            // Copies everything after the action into arguments. Example: a Count of 4 gives a
            // two-element array holding d()[2] and d()[3].
            string[] arguments = new string[command.ann.d().Count - 2];
            for (int i = 2; i < command.ann.d().Count; i++) arguments[i - 2] = command.ann.d()[i];

            // Locks on LockKeys.dix. When Invoke returns false, the method returns without calling
            // command.A.
            if (!Invoke(group, new object[] { LockKeys.dix })) return;
            Notify(group);

            var manifests = QueryVhosts(group.Context);
            // QueryVhosts supplies the manifests for SetVersion with MinimumAclVersion. The same
            // manifests are passed to CreateTask below.
            SetVersion(manifests, ClusterCommandProcessor.MinimumAclVersion, null);

            var manager = GetAccessChecker();

            AuthenticatorEntry target;
            // Turns ClusterManager.InvalidAclPathException into a CommandException so the caller
            // gets a plain "Invalid ACL path" text. SetAcl does the same when it parses the path.
            try
            {
                target = manager.A(path, true);
            }
            catch (ClusterManager.InvalidAclPathException)
            {
                throw new CommandException("Invalid ACL path");
            }
            // The last argument is true only when the resolved target is a different object from
            // the manager itself.
            ScheduleMessage(target, group, AccessFlags.C, manager, !object.ReferenceEquals(target, manager));

            // currentAcl may be null. Each action below copes with that: grant, replace and deny
            // start from an empty list, while revoke returns early.
            var currentAcl = target.A();
            List<AccessEntry> entries;
            AccessEntry denyEntry;
            AccessFlags privileges;
            AccessList newAcl;
            bool isGroup;
            string principal;
            switch (action)
            {
                // Builds the new list by dropping and merging entries for the principal. Entries
                // for other principals are kept in order. A matching entry with wj set survives
                // only with the granted bits cleared. A matching entry without wj adds its wh bits
                // to held. One merged entry for the principal is then appended.
                case "grant":
                    if (arguments.Length < 2) throw new CommandException("Invalid parameters");
                    if (!CommandContext.A(arguments[0], out principal, out isGroup)) throw new CommandException("Invalid user/group parameter");
                    if (!AccessEntry.A(arguments[1], out privileges)) throw new CommandException("Invalid privileges parameter");

                    entries = new List<AccessEntry>();
                    // Collects the wh bits of the principal's matching entries without wj, so a
                    // grant only adds rights to that principal's existing ones. Example: held = 1
                    // and privileges = 2 give a new entry with 3.
                    AccessFlags held = 0;
                    if (currentAcl != null)
                    {
                        foreach (var entry in currentAcl.wo)
                        {
                            if (!entry.A(principal, isGroup))
                            {
                                // user/group refers to someone else
                                entries.Add(entry);
                            }
                            else if (entry.wj)
                            {
                                // Clears the granted bits from a matching wj entry. Example: wh =
                                // 6 and privileges = 2 give remaining = 4, so the entry is rebuilt
                                // with 4. If wh = 2, remaining is 0 and the entry disappears.
                                var remaining = (entry.wh & ~privileges);
                                // The rebuilt entry keeps wg, wi, wk and b from the old one, with
                                // true in the fourth position as the wj branch requires.
                                if (remaining != 0) entries.Add(new AccessEntry(entry.wg, entry.wi, remaining, true, entry.wk, entry.b));
                            }
                            else held |= entry.wh; // rights already allowed stay in the new allow entry
                        }
                    }
                    // The merged entry is appended after every kept entry, with false in the
                    // fourth position.
                    entries.Add(new AccessEntry(principal, isGroup, privileges | held, false, true, true));
                    newAcl = new AccessList(entries, true);
                    break;

                // Removes every entry that matches the principal and keeps all the others. Only
                // arguments[0] is read, and the Count check above guarantees it exists.
                case "revoke":
                    if (!CommandContext.A(arguments[0], out principal, out isGroup)) throw new CommandException("Invalid user/group parameter");
                    // With no ACL at all there is nothing to revoke. The command is answered here
                    // and no set-acl job is created.
                    if (currentAcl == null)
                    {
                        command.A(0, new[] { "ACL not modified" });
                        return;
                    }
                    else
                    {
                        entries = new List<AccessEntry>();
                        foreach (var entry in currentAcl.wo)
                            if (!entry.A(principal, isGroup)) entries.Add(entry);
                        newAcl = new AccessList(entries, true);
                    }
                    break;

                // Drops every entry for the principal and, unless privileges is 0, appends one
                // entry with exactly the given privileges. Unlike grant, earlier rights are not
                // merged. With privileges 0 this acts like revoke, except that a null ACL still
                // produces a set-acl job with an empty list.
                case "replace":
                    if (arguments.Length < 2) throw new CommandException("Invalid parameters");
                    if (!CommandContext.A(arguments[0], out principal, out isGroup)) throw new CommandException("Invalid user/group parameter");
                    if (!AccessEntry.A(arguments[1], out privileges)) throw new CommandException("Invalid privileges parameter");

                    entries = new List<AccessEntry>();
                    if (currentAcl != null)
                    {
                        foreach (var entry in currentAcl.wo)
                            if (!entry.A(principal, isGroup)) entries.Add(entry);
                    }
                    if (privileges != 0) entries.Add(new AccessEntry(principal, isGroup, privileges, false, true, true));
                    newAcl = new AccessList(entries, true);
                    break;

                // Removes the principal's entries and places one new entry, with AccessFlags.c and
                // true in the fourth position, in front of the first kept entry whose wj is false.
                // Example: [D1 (wj), A1, A2] becomes [D1, new, A1, A2]. If every kept entry has wj
                // set, or there are none, the new entry goes last.
                case "deny":
                    if (!CommandContext.A(arguments[0], out principal, out isGroup)) throw new CommandException("Invalid user/group parameter");
                    entries = new List<AccessEntry>();
                    denyEntry = new AccessEntry(principal, isGroup, AccessFlags.c, true, true, true);
                    bool inserted = false;
                    if (currentAcl != null)
                    {
                        foreach (var entry in currentAcl.wo)
                        {
                            if (!entry.A(principal, isGroup))
                            {
                                // Sets inserted on the first kept entry without wj so the new
                                // entry is placed only once, ahead of that entry.
                                if (!inserted && !entry.wj)
                                {
                                    entries.Add(denyEntry);
                                    inserted = true;
                                }
                                entries.Add(entry);
                            }
                        }
                    }
                    // Covers a null ACL, an empty list, and a list whose kept entries all have wj
                    // set.
                    if (!inserted) entries.Add(denyEntry);
                    newAcl = new AccessList(entries, true);
                    break;

                // Runs after the lock, Notify and access scheduling, so an unknown action is only
                // reported at this point.
                default:
                    throw new CommandException("Unrecognized ACL edit command");
            }

            // The whole new list travels as text from newAcl.ToString(). SetAcl parses it back
            // with AccessList.A and compares it with the stored acl element.
            var message = new CommandMessage();
            message.A("set-acl");
            message.d().Add(path);
            message.d().Add(newAcl.ToString());

            // The job is built from the manifests gathered above and the original command. It then
            // goes through Delete and job.A(-1) before Schedule. HandleSetDescription passes its
            // job through the same Delete and A(-1) calls.
            CommandJob job = CreateTask(message, 0, manifests, command);
            Delete(job);
            job.A(-1);
            Schedule(job, null);

            command.A(0, new[] { "ACL updated" });
        }

        /// <summary>
        /// Checks an add-policy or update-policy request against the current cluster state before
        /// its node is issued. It is reached only through OnPolicyFinished, which HandlePolicy does
        /// not attach to remove-policy. Each failed check throws a CommandException.
        /// </summary>
        private void ValidatePolicy(CommandGroup group, ClusterManager manager)
        {
            ClusterCommand command = group.Connection;
            // Expects the layout that AddPolicy and UpdatePolicy write: 0 type, 1 id, 2
            // description, 3 counter, 4 object name, 5 threshold, 6 email, 7 script, 8 qos, 9
            // enabled, with an optional vhost at 10.
            if (command.ann.d().Count < 10) throw new CommandException("Missing parameters");
            string type = command.ann.d()[0].ToUpper();
            string id = command.ann.d()[1].ToUpper();
            string description = command.ann.d()[2];
            string counter = command.ann.d()[3];
            string objectName = command.ann.d()[4];
            string threshold = command.ann.d()[5];
            string email = command.ann.d()[6];
            string script = command.ann.d()[7];
            string qos = command.ann.d()[8].Equals("0") ? string.Empty : command.ann.d()[8];
            string enabled = command.ann.d()[9];

            ClusterManager.ResourceFilter existing;
            // The policy key upper-cases type and id, matching the upper-cased values that
            // AddPolicy stores.
            bool exists = manager.A(new ClusterManager.PolicyKey(command.ann.d()[0].ToUpper(), command.ann.d()[1].ToUpper()), out existing);

            // add-policy must not find the key and update-policy must find it. Other command names
            // skip this check.
            switch (command.ann.c())
            {
                case "add-policy":
                    if (exists) throw new CommandException("Policy already exists");
                    break;

                case "update-policy":
                    if (!exists) throw new CommandException("Policy does not exist");
                    break;
            }

            // For SYSTEM policies the id must name an existing cluster member, looked up through
            // the ClusterMembers returned by TryAcquireDefault.
            if (type == "SYSTEM")
            {
                ClusterMembers.ClusterMember member;
                var members = TryAcquireDefault();
                if (!members.A(id, out member)) throw new CommandException("System policy ID must refer to existing cluster member");
            }
            else if (type == "PERF" || type == "ALLOC")
            {
                // The state returned for the type and counter decides the check. UnitState.A is
                // rejected. UnitState.a requires objectName to name a cluster member. Any other
                // state requires an application resolved through a key built from the state.
                UnitState state = ClusterManager.A(type, counter);

                if (state == UnitState.A) throw new CommandException("Unknown policy or counter type");
                else if (state == UnitState.a)
                {
                    ClusterMembers.ClusterMember member;
                    var members = TryAcquireDefault();
                    if (!members.A(objectName, out member)) throw new CommandException("System policy must refer to existing cluster member");
                }
                else
                {
                    // The key joins the prefix returned by ClusterManager.A(state) and the
                    // upper-cased object name. Example: objectName "app1" gives "<prefix>:APP1".
                    string key = string.Format("{0}:{1}", ClusterManager.A(state), objectName.ToUpper());
                    ClusterManager.VirtualHost vhost = null;
                    ClusterManager.Resource app = null;
                    // A vhost at position 10 limits the lookup to that vhost, which must exist.
                    // Without one, every vhost is scanned.
                    if (command.ann.d().Count > 10)
                    {
                        string vhostName = command.ann.d()[10];
                        if (!manager.A(vhostName, out vhost)) throw new CommandException("Vhost does not exist");
                        vhost.c().TryGetValue(key, out app);
                    }
                    else
                    {
                        foreach (ClusterManager.VirtualHost candidate in manager.E())
                        {
                            ClusterManager.Resource found;
                            if (candidate.c().TryGetValue(key, out found))
                            {
                                // A second vhost holding the same key makes the name ambiguous, so
                                // the caller has to supply the vhost.
                                if (vhost != null) throw new CommandException("Ambiguous application name, vhost name must be specified");
                                vhost = candidate;
                                app = found;
                            }
                        }
                    }
                    if (app == null) throw new CommandException("Application does not exist");
                }
                // The threshold check runs for both PERF and ALLOC, after whichever branch above
                // ran. SYSTEM and other types skip it.
                if (!ClusterManager.A(type, counter, threshold)) throw new CommandException("Invalid threshold for policy type");
            }
        }

        /// <summary>
        /// Describes the policy as "policies/policy=TYPE:ID", with both parts upper-cased. Example:
        /// d() = ["perf", "cpu1", ...] gives "policies/policy=PERF:CPU1". With fewer than two
        /// values an empty PluginInfo is sent.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("add-policy")]
        [ClusterCommandProcessor.ComponentBase.Command("update-policy")]
        [ClusterCommandProcessor.ComponentBase.Command("remove-policy")]
        private void HandlePolicy(CommandGroup group)
        {
            PluginInfo info = new PluginInfo();

            if (group.Connection.ann.d().Count > 1)
            {
                info.IsEnabled = true;
                info.IsBuiltIn = true;
                info.Formats = new[] {
                    new System.Tuple<string, AccessFlags>(string.Format("policies/policy={0}:{1}", group.Connection.ann.d()[0].ToUpper(), group.Connection.ann.d()[1].ToUpper()), AccessFlags.C)
                };
                // ALLOC policies also set ShouldNotify on the group.
                if (group.Connection.ann.d()[0].ToUpper() == "ALLOC") group.ShouldNotify = true;
                // add-policy and update-policy get OnPolicyFinished, which validates the request
                // and then issues the node. remove-policy is sent without that step.
                if (group.Connection.ann.c() != "remove-policy") info.OnFinished = OnPolicyFinished;
            }

            SendResult(group, info, false);
        }

        [ClusterCommandProcessor.ComponentBase.Command("")]
        [ClusterCommandProcessor.ComponentBase.Command("remove-smtp")]
        private void HandleSmtp(CommandGroup group)
        {
            SendResult(group, SmtpPluginInfo, false);
        }

        [ClusterCommandProcessor.ComponentBase.Command("add-contact")]
        [ClusterCommandProcessor.ComponentBase.Command("update-contact")]
        [ClusterCommandProcessor.ComponentBase.Command("remove-contact")]
        private void HandleContact(CommandGroup group)
        {
            SendResult(group, ContactsPluginInfo, false);
        }

        /// <summary>
        /// The target cannot be resolved yet, so only OnStarted is set. ResolveScriptTarget fills
        /// in the PluginInfo later, when it receives a ClusterManager.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("set-script")]
        [ClusterCommandProcessor.ComponentBase.Command("set-script-embedded")]
        [ClusterCommandProcessor.ComponentBase.Command("remove-script")]
        private void HandleScript(CommandGroup group)
        {
            SendResult(group, new PluginInfo()
            {
                OnStarted = ResolveScriptTarget
            }, false);
        }

        /// <summary>
        /// Finds the object a script command acts on and fills info with it. A target type of
        /// "vhost" names the vhost itself. Any other type is mapped to a "prefix:NAME" key and the
        /// vhost holding it is found, unless the request names one. The positions of type and vhost
        /// differ per command and match those read by SetScript, SetEmbeddedScript and
        /// RemoveScript.
        /// </summary>
        private void ResolveScriptTarget(CommandGroup group, PluginInfo info, ClusterManager manager)
        {
            ClusterCommand command = group.Connection;

            // Fewer than two values leaves nothing to resolve. IsBuiltIn is cleared and the other
            // fields stay unset.
            if (command.ann.d().Count < 2)
            {
                info.IsBuiltIn = false;
                return;
            }

            string targetName = command.ann.d()[0].ToUpper();
            string targetType = string.Empty;
            string vhostName = string.Empty;
            // c() is lower-cased, so case variants of the three script commands are accepted. Any
            // other name throws.
            switch (command.ann.c().ToLower())
            {
                case "set-script":
                    // set-script has a file name at position 2, so the optional type is at 3 and
                    // the vhost at 4.
                    if (command.ann.d().Count > 3) targetType = command.ann.d()[3].ToLower();
                    if (command.ann.d().Count > 4) vhostName = command.ann.d()[4].ToUpper();
                    break;
                case "set-script-embedded":
                    // set-script-embedded has content and extension at positions 2 and 3, which
                    // moves the type to 4 and the vhost to 5.
                    if (command.ann.d().Count > 4) targetType = command.ann.d()[4].ToLower();
                    if (command.ann.d().Count > 5) vhostName = command.ann.d()[5].ToUpper();
                    break;
                case "remove-script":
                    // remove-script carries no script data, so the type is at 2 and the vhost at
                    // 3.
                    if (command.ann.d().Count > 2) targetType = command.ann.d()[2].ToLower();
                    if (command.ann.d().Count > 3) vhostName = command.ann.d()[3].ToUpper();
                    break;
                default:
                    throw new Exception("Unexpected command: " + command.ann.c());
            }

            // A missing or empty type defaults to "instance", as in the three module handlers.
            if (string.IsNullOrEmpty(targetType)) targetType = "instance";
            // For a vhost target, the upper-cased target name becomes info.Name and InputFormat is
            // AccessFlags.D. No key or vhost lookup is done.
            if (targetType == "vhost")
            {
                info.Name = targetName;
                info.IsBuiltIn = true;
                info.InputFormat = AccessFlags.D;
            }
            else
            {
                // ClusterManager.C maps the lower-cased type to a UnitState, and UnitState.A means
                // the type is unknown.
                var state = ClusterManager.C(targetType);
                if (state == UnitState.A)
                    throw new CommandException("Unrecognized application type: {0}", targetType);

                // Builds the same "prefix:NAME" form that ValidatePolicy uses. The target name is
                // already upper-cased at position 0.
                var key = string.Format("{0}:{1}", ClusterManager.A(state), targetName);
                // A supplied vhost name is used as given, with no lookup. Only an empty one
                // triggers the scan below.
                if (string.IsNullOrEmpty(vhostName))
                {
                    // find vhost
                    ClusterManager.Resource found;
                    foreach (var vhost in manager.E())
                        if (vhost.c().TryGetValue(key, out found))
                        {
                            // vhostName is set by the first match, so a second vhost holding the
                            // key ends the scan with an ambiguity error.
                            if (!string.IsNullOrEmpty(vhostName)) throw new CommandException("Ambiguous application {0}, vhost name must be specified", targetName);
                            vhostName = ((ClusterManager.Item)vhost).a();
                        }
                    if (string.IsNullOrEmpty(vhostName)) throw new CommandException("No such application {0} {1}", targetType, targetName);
                }

                // Name carries the vhost and Identifier the full key, with OutputFormat
                // AccessFlags.C.
                info.IsBuiltIn = true;
                info.Name = vhostName;
                info.Identifier = key;
                info.OutputFormat = AccessFlags.C;
            }
        }

        /// <summary>
        /// Describes a dependency change as vhost, application and a Group text. Example: d() =
        /// ["web", "abc:app1"] gives Name "WEB", Identifier "ABC:APP1" and Group
        /// "action=set-depends,vhost=WEB,app=ABC:APP1". With fewer than two values an empty
        /// PluginInfo is sent.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("set-depends")]
        private void HandleSetDepends(CommandGroup group)
        {
            PluginInfo info = new PluginInfo();

            if (group.Connection.ann.d().Count > 1)
            {
                info.IsBuiltIn = true;
                info.Name = group.Connection.ann.d()[0].ToUpper();
                info.Identifier = group.Connection.ann.d()[1].ToUpper();
                info.OutputFormat = AccessFlags.C;
                info.Group = string.Format("action={0},vhost={1},app={2}", group.Connection.ann.c(), info.Name, info.Identifier);
            }

            SendResult(group, info, false);
        }

        /// <summary>
        /// Validates a credential request, locks, registers access checks, and issues one set-cred
        /// or set-cred-backup message carrying the name and key=value pairs. SetConfigEntry applies
        /// that message. remove-cred sends only the name. Any variant sent with just a name also
        /// sends no pairs. SetConfigEntry treats a message without pairs as removal of the entry.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("add-cred")]
        [ClusterCommandProcessor.ComponentBase.Command("update-cred")]
        [ClusterCommandProcessor.ComponentBase.Command("remove-cred")]
        [ClusterCommandProcessor.ComponentBase.Command("update-cred-backup")]
        [ClusterCommandProcessor.ComponentBase.Command("remove-cred-backup")]
        private void HandleCredential(CommandGroup group)
        {
            CommandMessage message = group.Connection.ann;
            if (message.d().Count < 1) throw new CommandException("Invalid parameters");

            // Only add-cred rejects an empty name. The other variants go on to look the name up.
            if (message.c() == "add-cred" && string.IsNullOrEmpty(message.d()[0])) throw new CommandException("Credential name must not be empty");

            var parameters = new List<string>();
            // Pairs are parsed only when a type follows the name, and never for remove-cred.
            // Parsing happens before any lock is taken.
            if (message.d().Count > 1 && message.c() != "remove-cred")
            {
                switch (message.d()[1])
                {
                    case "login":
                    case "password":
                        // login/password needs the login at 2 and the password at 3, so Count must
                        // be at least 4.
                        if (message.d().Count < 4) throw new CommandException("Invalid parameters");
                        if (string.IsNullOrEmpty(message.d()[2])) throw new CommandException("Login name parameter cannot be empty");
                        parameters.Add("login=" + message.d()[2]);
                        var password = message.d()[3];
                        // The password is first passed to ArgumentParser.C. If that throws,
                        // ArgumentParser.b's result is stored instead. If C succeeds, the original
                        // text is kept.
                        try { ArgumentParser.C(password); }
                        catch
                        {
                            password = ArgumentParser.b(password);
                        }
                        parameters.Add("password=" + password);
                        break;
                    case "kerberos":
                    case "krbtgt":
                        // A Kerberos value is only checked for valid base64 with
                        // Convert.FromBase64String. The original string is stored, not the decoded
                        // bytes.
                        if (message.d().Count < 3) throw new CommandException("Invalid parameters");
                        if (string.IsNullOrEmpty(message.d()[2])) throw new CommandException("Kerberos TGT parameter cannot be empty");
                        try
                        {
                            Convert.FromBase64String(message.d()[2]);
                        }
                        catch
                        {
                            throw new CommandException("Invalid base64 parameter");
                        }
                        parameters.Add("krbtgt=" + message.d()[2]);
                        break;
                    default:
                        throw new CommandException("Unrecognized credential type " + message.d()[1]);
                }
            }

            // Unlike HandleEditAcl, this wraps LockKeys.dix and LockKeys.F in one Condition array.
            // When Invoke returns false, the method returns without calling command.A.
            if (!Invoke(group, new object[] { new Condition[] { LockKeys.dix, LockKeys.F } })) return;
            Notify(group);
            // The locks are released right after Notify, so the access checks and the issuer below
            // run without them.
            ReleaseLocks();

            var manifests = QueryVhosts(group.Context);
            SetVersion(manifests, ClusterCommandProcessor.MinimumAclVersion, null);

            var update = new CommandMessage();
            update.A("set-cred");
            // The backup variants also require the cht version. A second A call with
            // "set-cred-backup" is made, which is the name SetCredentialBackup is registered
            // under.
            if (message.c() == "update-cred-backup" || message.c() == "remove-cred-backup")
            {
                SetVersion(manifests, ClusterCommandProcessor.cht, null);
                update.A("set-cred-backup");
            }
            // The message gets the Guid from message.G() after passing through GuidFormatter.a.
            // HandleAuthenticator does the same.
            update.A(GuidFormatter.a(message.G()));
            update.d().Add(message.d()[0]);
            update.d().AddRange(parameters);

            var manager = GetAccessChecker();

            CredentialRecord credential;
            switch (message.c())
            {
                case "add-cred":
                    // The access check for the "credentials" section is registered before the
                    // existence test, so an add for an existing name still records it before
                    // failing.
                    ScheduleVhostCommand("credentials", group, AccessFlags.C, manager);
                    if (manager.Connector.A(message.d()[0])) throw new CommandException("Credential already exists");
                    break;
                case "update-cred":
                case "remove-cred":
                case "update-cred-backup":
                case "remove-cred-backup":
                    // Every other variant needs an existing record. Access is checked on that
                    // record, and remove-cred also needs access to the whole "credentials"
                    // section.
                    credential = manager.Connector.a(message.d()[0]);
                    if (credential == null) throw new CommandException("Credential does not exist");

                    ScheduleCommandFor(credential, group, AccessFlags.C, manager);

                    if (message.c() == "remove-cred") ScheduleVhostCommand("credentials", group, AccessFlags.C, manager);
                    break;
                default:
                    throw new Exception("Unexpected command " + message.c());
            }

            // A single node goes through the issuer. Start and Wait(-1, false) run before Publish,
            // so the final text below follows the issuer's run.
            var issuer = new DependentCommandIssuer(group, true);
            issuer.AddCommand(CreateNode(update, false, null), null);
            issuer.Start();
            issuer.Wait(-1, false);
            Publish(issuer, null);

            group.Connection.A(0, new[] { "Credential store updated" });
        }

        /// <summary>
        /// Validates and issues one set-authenticator message with the name and key=value pairs,
        /// which SetConfigEntry applies. The locks are taken before the type is parsed, the reverse
        /// of HandleCredential's order. remove-authenticator, or any variant with only a name,
        /// sends no pairs, and SetConfigEntry then removes the entry.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("add-authenticator")]
        [ClusterCommandProcessor.ComponentBase.Command("update-authenticator")]
        [ClusterCommandProcessor.ComponentBase.Command("remove-authenticator")]
        private void HandleAuthenticator(CommandGroup group)
        {
            CommandMessage message = group.Connection.ann;
            if (message.d().Count < 1) throw new CommandException("Invalid parameters");

            if (!Invoke(group, new object[] { new Condition[] { LockKeys.dix, LockKeys.F } })) return;
            Notify(group);
            ReleaseLocks();

            var manifests = QueryVhosts(group.Context);
            SetVersion(manifests, ClusterCommandProcessor.MinimumAclVersion, null);

            var manager = GetAccessChecker();

            var parameters = new List<string>();
            ClusterManager.AuthenticatorConfig authenticator;
            if (message.d().Count > 1 && message.c() != "remove-authenticator")
            {
                // The type is matched case-insensitively, but the pair is written in lower case
                // ("type=ldap" or "type=simple").
                switch (message.d()[1].ToLower())
                {
                    case "ldap":
                        // An LDAP server at position 2 is required and may not be empty.
                        if (message.d().Count < 3) throw new CommandException("Missing server parameter");
                        bool serverMissing = string.IsNullOrEmpty(message.d()[2]);
                        if (serverMissing)
                            throw new CommandException("Missing server parameter");
                        parameters.Add("type=ldap");
                        parameters.Add("server=" + message.d()[2]);

                        CredentialRecord bindCredential = null;
                        // Bind values are taken only when positions 3 and 4 both exist. If
                        // manager.b returns null, no binddn or bindpassword pairs are written.
                        if (message.d().Count > 4) bindCredential = manager.b(message.d()[3], message.d()[4]);
                        if (bindCredential != null)
                        {
                            parameters.Add("binddn=" + bindCredential.a());
                            parameters.Add("bindpassword=" + bindCredential.B());
                        }

                        // The user search filter at position 5 is optional and skipped when empty.
                        if (message.d().Count > 5 && !string.IsNullOrEmpty(message.d()[5])) parameters.Add("usersearchfilter=" + message.d()[5]);
                        break;

                    case "simple":
                        bool userMissing;
                        if (message.d().Count < 4) throw new CommandException("Invalid parameters");
                        userMissing = string.IsNullOrEmpty(message.d()[2]);
                        if (userMissing)
                            throw new CommandException("Invalid parameters");
                        string password = message.d()[3];
                        // ArgumentParser.C's result replaces the password only when it does not
                        // throw. On failure the text is used as received.
                        try { password = ArgumentParser.C(password); }
                        catch { }

                        // The stored password pair is the text of a Credential built from the
                        // password, not the password itself.
                        var credential = new Credential(password, null, null);
                        parameters.Add("type=simple");
                        parameters.Add("user=" + message.d()[2]);
                        parameters.Add("password=" + credential.ToString());
                        break;

                    default:
                        throw new CommandException("Unrecognized authenticator type {0}", message.d()[1]);
                }
            }

            string name = message.d()[0];
            var update = new CommandMessage();
            update.A("set-authenticator");
            update.A(GuidFormatter.a(message.G()));
            update.d().Add(name);
            update.d().AddRange(parameters);

            switch (message.c())
            {
                case "add-authenticator":
                    ScheduleVhostCommand("authenticators", group, AccessFlags.C, manager);
                    // add-authenticator registers the "authenticators" access check first and only
                    // then fails on an existing name.
                    if (manager.A(name, out authenticator)) throw new CommandException("Authenticator already exists");
                    break;
                case "update-authenticator":
                case "remove-authenticator":
                    // update and remove need an existing authenticator, whose own access check is
                    // registered. remove also checks the whole "authenticators" section.
                    if (!manager.A(name, out authenticator)) throw new CommandException("Authenticator does not exist");

                    ScheduleMessage(authenticator, group, AccessFlags.C, manager, false);

                    if (message.c() == "remove-authenticator") ScheduleVhostCommand("authenticators", group, AccessFlags.C, manager);
                    break;
                default:
                    throw new Exception("Unexpected command " + message.c());
            }

            var issuer = new DependentCommandIssuer(group, true);
            issuer.AddCommand(CreateNode(update, false, null), null);
            issuer.Start();
            issuer.Wait(-1, false);
            Publish(issuer, null);

            group.Connection.A(0, new[] { "Authenticator updated" });
        }

        /// <summary>
        /// Turns an observer password on or off through the "admin" authenticator and the root ACL.
        /// An empty or missing password removes both. A password sets a simple "observer"
        /// authenticator, unless a matching one exists, and makes sure the ACL has a plain observer
        /// entry with AccessFlags.a. Up to two messages are issued, the ACL one depending on the
        /// authenticator one.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("set-observer-password")]
        private void HandleObserverPassword(CommandGroup group)
        {
            CommandMessage message = group.Connection.ann;

            if (!Invoke(group, new object[] { new Condition[] { LockKeys.dix, LockKeys.F } })) return;
            Notify(group);
            ReleaseLocks();

            var manifests = QueryVhosts(group.Context);
            SetVersion(manifests, ClusterCommandProcessor.MinimumAclVersion, null);

            var manager = GetAccessChecker();
            ScheduleVhostCommand("authenticators", group, AccessFlags.C, manager);
            ClusterManager.AuthenticatorConfig authenticator;
            // An existing "admin" authenticator of any kind other than AuthenticatorKind.B blocks
            // the command, so the command replaces only a configuration of that kind.
            if (manager.A("admin", out authenticator) && !(authenticator.brv == ClusterManager.AuthenticatorKind.B)) throw new CommandException("An existing authenticator configuration is present.  Please remove it before configuring an observer password.");
            // The out value is non-null only when the lookup found one, and only then is its
            // access check registered.
            if (authenticator != null) ScheduleMessage(authenticator, group, AccessFlags.C, manager, false);

            CommandMessage authenticatorUpdate = null, aclUpdate = null;
            // Clearing: an existing authenticator gets a set-authenticator message with just the
            // name, which SetConfigEntry treats as removal.
            if (message.d().Count == 0 || string.IsNullOrEmpty(message.d()[0]))
            {
                if (authenticator != null)
                {
                    authenticatorUpdate = new CommandMessage();
                    authenticatorUpdate.A("set-authenticator");
                    authenticatorUpdate.d().Add("admin");
                }

                // The ACL is rewritten without any entry matching "observer" as a user. Other
                // entries keep their order.
                if (manager.A() != null)
                {
                    var entries = new List<AccessEntry>();

                    if (manager.A() != null)
                        foreach (var entry in manager.A().wo)
                            if (!entry.A("observer", false))
                                entries.Add(entry);

                    aclUpdate = new CommandMessage();
                    aclUpdate.A("set-acl");
                    aclUpdate.d().Add("");
                    aclUpdate.d().Add(new AccessList(entries, false).ToString());
                }
            }
            else
            {
                string password = message.d()[0];
                // As in HandleAuthenticator, ArgumentParser.C's result is used only when it does
                // not throw.
                try { password = ArgumentParser.C(password); }
                catch { }
                if (authenticator == null || authenticator.a != "observer" || !authenticator.brw.A(password)) // don't overwrite existing suitable authenticator config
                {
                    var credential = new Credential(password, null, null);
                    authenticatorUpdate = new CommandMessage();
                    authenticatorUpdate.A("set-authenticator");
                    authenticatorUpdate.d().Add("admin");
                    authenticatorUpdate.d().Add("type=simple");
                    authenticatorUpdate.d().Add("user=observer");
                    authenticatorUpdate.d().Add("password=" + credential.ToString());
                }

                bool hasObserverEntry = false;
                if (manager.A() != null)
                    foreach (var entry in manager.A().wo)
                        if (entry.A("observer", false) && !entry.wj && entry.wh == AccessFlags.a)
                        {
                            hasObserverEntry = true;
                            break;
                        }

                if (!hasObserverEntry)
                {
                    var entries = new List<AccessEntry>();

                    if (manager.A() != null)
                        foreach (var entry in manager.A().wo)
                            if (!entry.A("observer", false))
                                entries.Add(entry);

                    // The rewritten list drops every observer entry and appends the single wanted
                    // one at the end.
                    entries.Add(new AccessEntry("observer", false, AccessFlags.a, false, true, true));

                    aclUpdate = new CommandMessage();
                    aclUpdate.A("set-acl");
                    aclUpdate.d().Add("");
                    aclUpdate.d().Add(new AccessList(entries, false).ToString());
                }
            }

            // When the authenticator already matches and the ACL already has the entry, nothing is
            // sent. The command fails with status 0 and the "No changes" text.
            if (authenticatorUpdate == null && aclUpdate == null) throw new CommandException(0, new[] { "No changes made to configuration." });

            var issuer = new DependentCommandIssuer(group, true);
            // Dependencies are chained: when both messages exist, the ACL job is added with the
            // authenticator job as its dependency.
            Job[] dependencies = null;
            if (authenticatorUpdate != null)
            {
                var job = CreateNode(authenticatorUpdate, false, null);
                issuer.AddCommand(job, dependencies);
                dependencies = new[] { job };
            }
            if (aclUpdate != null)
            {
                var job = CreateNode(aclUpdate, false, null);
                issuer.AddCommand(job, dependencies);
                dependencies = new[] { job };
            }
            issuer.Start();
            issuer.Wait(-1, false);
            Publish(issuer, null);

            group.Connection.A(0, new[] { "Authenticator updated" });
        }

        /// <summary>
        /// Sets or clears the description attribute of an application. d() holds the vhost
        /// (upper-cased, may be empty), the application (upper-cased) and an optional description.
        /// Without a vhost, the first lookup finds it by scanning. After locking, the vhost and
        /// application are looked up again. The change is sent as a set-attribute or
        /// delete-attribute XML request.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("set-description")]
        private void HandleSetDescription(CommandGroup group)
        {
            ClusterCommand command = group.Connection;
            CommandJob job;
            string vhostName = null;
            string appName, description = null;
            if (command.ann.d().Count < 2) throw new CommandException("Invalid parameters");
            vhostName = command.ann.d()[0].ToUpper();
            appName = command.ann.d()[1].ToUpper();
            if (command.ann.d().Count > 2) description = command.ann.d()[2];

            // An empty vhost is resolved by scanning every vhost for the upper-cased application
            // value, used directly as the key. A match in two vhosts is an error.
            if (string.IsNullOrEmpty(vhostName))
            {
                // find vhost
                var lookup = GetAccessChecker();
                ClusterManager.Resource found;
                foreach (var vhost in lookup.E())
                    if (vhost.c().TryGetValue(appName, out found))
                    {
                        if (!string.IsNullOrEmpty(vhostName)) throw new CommandException("Ambiguous application: {0}, please specify vhost", appName);
                        vhostName = ((ClusterManager.Item)vhost).a();
                    }
                if (string.IsNullOrEmpty(vhostName)) throw new CommandException("Unknown application");
            }

            // Locks the resolved vhost together with LockKeys.F. When Invoke returns false, the
            // method returns without calling command.A.
            if (!Invoke(group, new object[] { LockKeys.A(vhostName, true), LockKeys.F })) return;
            Notify(group);

            // A new GetAccessChecker result is taken after locking, and both the vhost and the
            // application must still exist in it.
            var manager = GetAccessChecker();
            ClusterManager.VirtualHost vhostEntry;
            if (!manager.A(vhostName, out vhostEntry)) throw new CommandException("Unknown vhost");

            ClusterManager.Resource app;
            if (!vhostEntry.c().TryGetValue(appName, out app))
                throw new CommandException("Unknown application");

            ScheduleMessage(app, group, AccessFlags.C, manager, false);

            string request;
            // A non-empty description becomes a set-attribute request. The select path uses
            // ClusterManager.a(app.a()) as the element name, and &quot; keeps the quotes inside
            // the select attribute. The value is escaped with SecurityElement.Escape, so "a<b"
            // becomes "a&lt;b". A null or empty description produces a delete-attribute request
            // instead.
            if (!string.IsNullOrEmpty(description)) request = string.Format("<set-attribute select=\"vhosts/vhost[@name = &quot;{0}&quot;]/{1}[@name=&quot;{2}&quot;]\" name=\"description\" value=\"{3}\" />", vhostName, ClusterManager.a(app.a()), ((ClusterManager.Item)app).a(), System.Security.SecurityElement.Escape(description));
            else request = string.Format("<delete-attribute select=\"vhosts/vhost[@name = &quot;{0}&quot;]/{1}[@name=&quot;{2}&quot;]\" name=\"description\" />", vhostName, ClusterManager.a(app.a()), ((ClusterManager.Item)app).a());

            // FindClientCommand turns the request text into a message, and CreateTaskFromRequest
            // builds the job with -1 and the group's context.
            var requestMessage = FindClientCommand(request);
            job = CreateTaskFromRequest(requestMessage, -1, group.Context);

            Delete(job);
            job.A(-1);

            command.A(0, new[] { "Description set" });
        }

        /// <summary>
        /// Tests witness share paths and collects warnings and errors into one text. test-witness
        /// reads a comma list of paths with one shared user and password. test-witness-ex reads one
        /// "path|user|password" value per entry. A share conflicting with or repeating an earlier
        /// one is an error, as is any failure from Initialize().B. A share on the same host as an
        /// earlier one only adds a warning.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("test-witness")]
        [ClusterCommandProcessor.ComponentBase.Command("test-witness-ex")]
        private void HandleTestWitness(CommandGroup group)
        {
            if (!Invoke(group, new object[] { LockKeys.dix })) return;
            Notify(group);

            var command = group.Connection;
            var shares = new List<SharePath>();

            var manager = GetAccessChecker();
            // Access to "witnesses" is checked with AccessFlags.b, the same flag later used for
            // each share's credentials.
            ScheduleVhostCommand("witnesses", group, AccessFlags.b, manager);

            switch (command.ann.c())
            {
                case "test-witness":
                    // Needs paths, user and password at 0, 1 and 2. The paths are split on ','
                    // without trimming, and every part gets the same credential from manager.b.
                    if (command.ann.d().Count < 3) throw new CommandException("Invalid parameters");

                    string paths = command.ann.d()[0];
                    string user = command.ann.d()[1];
                    string password = command.ann.d()[2];
                    CredentialRecord credential = manager.b(user, password);
                    foreach (string sharePath in paths.Split(','))
                        shares.Add(new SharePath(sharePath, credential));
                    break;

                case "test-witness-ex":
                    // Every value is parsed on its own, so each share can carry a different
                    // credential.
                    foreach (string argument in command.ann.d())
                        shares.Add(ParseWitnessPath(argument, manager));
                    break;
            }

            foreach (SharePath share in shares)
                ScheduleCommandFor(share.credentials, group, AccessFlags.b, manager);

            var messages = new List<string>();
            int result = 0;

            var tested = new List<SharePath>();
            // Each share is compared only with shares accepted before it. A share that throws is
            // not added to tested, so later shares are not compared with it.
            foreach (SharePath share in shares)
            {
                try
                {
                    foreach (SharePath other in tested)
                    {
                        if (share.IsSameShare(other)) throw new Exception(string.Format("Witness share {0} conflicts with share {1}", share.path, other.path));
                        if (share.Equals(other)) throw new Exception(string.Format("Witness share {0} is redundant", share.path));
                        // The same-host case only records a warning and breaks, so the remaining
                        // earlier shares are not compared with this one. It is still added and
                        // tested.
                        if (share.Host() == other.Host())
                        {
                            messages.Add(string.Format("Share {0} is on the same server as {1}, use different servers for redundancy", share.path, other.path));
                            break;
                        }
                    }

                    tested.Add(share);
                    Initialize().B(share);
                }
                catch (Exception ex)
                {
                    // Any error sets result to 1 and its message is kept, while warnings leave
                    // result at 0.
                    result = 1;
                    messages.Add(ex.Message);
                }
            }

            // With only warnings, the status stays 0 but the warnings are returned instead of the
            // success text. Messages are joined with "\n".
            if (messages.Any())
                command.A(result, new[] {
                    string.Join("\n", messages)
                });
            else
                command.A(0, new[] { "All witness target paths are accessible" });
        }

        /// <summary>
        /// Parses one "path|user|password" value. The split stops at three parts, so any raw '|'
        /// after the second separator stays in the password, and each field is unescaped with
        /// UnescapeField. Example: "p1|u1|pa&amp;brvbar;ss" gives path "p1", user "u1" and password
        /// "pa|ss". Missing fields stay null for manager.b.
        /// </summary>
        private SharePath ParseWitnessPath(string value, ClusterManager manager)
        {
            string[] fields = value.Split(new char[] { '|' }, 3);
            string path = UnescapeField(fields[0]), user = null, password = null;
            if (fields.Length > 1) user = UnescapeField(fields[1]);
            if (fields.Length > 2) password = UnescapeField(fields[2]);
            return new SharePath(path, manager.b(user, password));
        }

        /// <summary>
        /// Returns the witness list in the form ParseWitnessPath reads: space-separated entries of
        /// escaped "path|user|password". The bom "witness.*" settings take priority. The bor list
        /// is used only when "witness.path" is absent.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("get-witness")]
        private void HandleGetWitness(CommandGroup group)
        {
            var manager = GetAccessChecker();
            ScheduleVhostCommand("witnesses", group, AccessFlags.B, manager);

            var results = new List<string>();

            string value;
            if (manager.bom.TryGetValue("witness.path", out value))
            {
                // value.Split runs once before the loop, so reusing value below for the user and
                // password does not change the paths iterated. Blank parts are skipped.
                foreach (string path in value.Split(','))
                {
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    var fields = new List<string>();
                    fields.Add(EscapeField(path));
                    if (manager.bom.TryGetValue("witness.user", out value)) fields.Add(EscapeField(value));
                    // A password without a user first pads with an empty user field so the
                    // password stays third. Example: path "a", no user and password "p" give
                    // "a||p".
                    if (manager.bom.TryGetValue("witness.password", out value))
                    {
                        while (fields.Count < 2) fields.Add(string.Empty);
                        fields.Add(EscapeField(value));
                    }

                    results.Add(string.Join("|", fields));
                }
            }
            else if (manager.bor != null)
            {
                foreach (ClusterManager.WitnessConfig witness in manager.bor)
                {
                    var fields = new List<string>();
                    fields.Add(EscapeField(witness.brr));
                    // brs is optional. Without it the entry is the escaped brr alone.
                    if (witness.brs != null)
                    {
                        fields.Add(EscapeField(witness.brs.a()));
                        fields.Add(EscapeField(witness.brs.B()));
                    }
                    results.Add(string.Join("|", fields));
                }
            }

            // Entries are joined with spaces. A path containing a space would split on the way
            // back.
            group.Connection.A(0, new[] { string.Join(" ", results) });
        }

        /// <summary>
        /// Applies a new witness list in one of two forms. If every share uses protocol Direction.a
        /// and all shares carry equal credentials, three witness.* global settings are written (or
        /// removed when the list is empty), and any bor witnesses are deleted after them. Otherwise
        /// the cluster must support chr, and the original message goes on to SetWitness.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("set-witness")]
        private void HandleSetWitness(CommandGroup group)
        {
            if (!Invoke(group, new object[] { LockKeys.dix })) return;
            Notify(group);

            var manager = GetAccessChecker();
            // The "witnesses" section is checked with AccessFlags.D, and each share's credentials
            // below with AccessFlags.b.
            ScheduleVhostCommand("witnesses", group, AccessFlags.D, manager);

            var manifests = QueryVhosts(group.Context);
            var shares = new List<SharePath>();
            bool legacyCompatible = true;

            ClusterCommand command = group.Connection;
            foreach (string argument in command.ann.d())
            {
                SharePath share = ParseWitnessPath(argument, manager);
                // Direction.B forces the newer form. Direction.a keeps the legacy form possible.
                // Any other protocol is rejected.
                switch (share.Protocol())
                {
                    case Direction.B:
                        legacyCompatible = false;
                        break;
                    case Direction.a:
                        break;
                    default:
                        throw new CommandException("Unrecognized witness path string: {0}", share.path);
                }

                ScheduleCommandFor(share.credentials, group, AccessFlags.b, manager);
                // A share whose credentials differ from any earlier share's also forces the newer
                // form, because the legacy settings hold one user and password. Two null
                // credentials count as equal. Once the flag is false it stays false.
                if (legacyCompatible)
                {
                    foreach (SharePath other in shares)
                        if (other.credentials == null ? share.credentials != null : !other.credentials.A(share.credentials))
                        {
                            legacyCompatible = false;
                            break;
                        }
                }
                shares.Add(share);
            }

            var issuer = new DependentCommandIssuer(group, true);
            // An empty Guid on the incoming message is replaced by a new one before any message is
            // built.
            Guid id = command.ann.G();
            if (id.Equals(Guid.Empty)) id = Guid.NewGuid();

            if (legacyCompatible)
            {
                Job job;
                var jobs = new List<Job>();

                string joinedPaths = "", user = "", password = "";
                CommandMessage message;
                // The legacy settings take the first share's credentials, which are equal to every
                // other share's by the check above. The paths are joined with ','.
                if (shares.Count > 0)
                {
                    var paths = new List<string>();

                    if (shares[0].credentials != null)
                    {
                        user = shares[0].credentials.a();
                        password = shares[0].credentials.B();
                    }

                    foreach (SharePath share in shares)
                        paths.Add(share.path);
                    joinedPaths = string.Join(",", paths);

                    message = new CommandMessage();
                    message.A("set-globalsetting");
                    message.d().Add("witness.path");
                    message.d().Add(joinedPaths);
                    // Before each message gets the Guid, the current id goes through
                    // GuidFormatter.a, and the result is also stored back in id. Each following
                    // message then starts from the previous result.
                    message.A(id = GuidFormatter.a(id));
                    job = CreateNode(message, true, null);
                    issuer.AddCommand(job, null);
                    jobs.Add(job);

                    message = new CommandMessage();
                    message.A("set-globalsetting");
                    message.d().Add("witness.user");
                    message.d().Add(user);
                    message.A(id = GuidFormatter.a(id));
                    job = CreateNode(message, true, null);
                    issuer.AddCommand(job, null);
                    jobs.Add(job);

                    message = new CommandMessage();
                    message.A("set-globalsetting");
                    message.d().Add("witness.password");
                    message.d().Add(password);
                    message.A(id = GuidFormatter.a(id));
                    job = CreateNode(message, true, null);
                    issuer.AddCommand(job, null);
                    jobs.Add(job);
                }
                else
                {
                    // An empty list removes only the witness.* settings that bom currently holds.
                    // joinedPaths serves merely as the out slot, because only the key's presence
                    // matters.
                    if (manager.bom.TryGetValue("witness.path", out joinedPaths))
                    {
                        message = new CommandMessage();
                        message.A("remove-globalsetting");
                        message.d().Add("witness.path");
                        message.A(id = GuidFormatter.a(id));
                        job = CreateNode(message, true, null);
                        issuer.AddCommand(job, null);
                        jobs.Add(job);
                    }

                    if (manager.bom.TryGetValue("witness.user", out joinedPaths))
                    {
                        message = new CommandMessage();
                        message.A("remove-globalsetting");
                        message.d().Add("witness.user");
                        message.A(id = GuidFormatter.a(id));
                        job = CreateNode(message, true, null);
                        issuer.AddCommand(job, null);
                        jobs.Add(job);
                    }

                    if (manager.bom.TryGetValue("witness.password", out joinedPaths))
                    {
                        message = new CommandMessage();
                        message.A("remove-globalsetting");
                        message.d().Add("witness.password");
                        message.A(id = GuidFormatter.a(id));
                        job = CreateNode(message, true, null);
                        issuer.AddCommand(job, null);
                        jobs.Add(job);
                    }
                }

                // When bor has witnesses, a delete of "witnesses/witness" is added that depends on
                // every job created above. It is marked IsHandled, and it also runs when that job
                // list is empty.
                if (manager.bor != null && manager.bor.Count > 0)
                {
                    message = FindClientCommand("<delete path=\"witnesses/witness\" />");
                    message.A(id = GuidFormatter.a(id));
                    job = CreateNode(message, true, null);
                    job.IsHandled = true;
                    issuer.AddCommand(job, jobs);
                }
            }
            else
            {
                // The newer form requires chr on every manifest, with the given text as the
                // reason. CreateNodeFromMessage then forwards the original message.
                SetVersion(manifests, ClusterCommandProcessor.chr, "New witness configuration requires upgrade of cluster node(s)");
                issuer.AddCommand(CreateNodeFromMessage(group), null);
            }

            issuer.Start();
            issuer.Wait(-1, false);
            Publish(issuer, null);

            command.A(0, new[] { "Witness configuration set" });
        }

        /// <summary>
        /// Adds a contact element under "contacts" and creates that section when it is missing. A
        /// second contact with the same name, compared case-insensitively, raises a plain
        /// Exception. Like every CommandModule writer here, it returns without any command.A call
        /// when TryAcquireDefault fails.
        /// </summary>
        [CommandModule.Command("add-contact")]
        private void AddContact(ClusterCommand command)
        {
            if (command.ann.d().Count < 2) throw new CommandException("Invalid parameters");

            string name = command.ann.d()[0];
            string email = command.ann.d()[1];

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                var contacts = document.DocumentElement.SelectSingleNode("contacts");
                if (contacts != null)
                {
                    foreach (XmlNode contact in contacts.ChildNodes)
                    {
                        // Contacts without a name attribute are skipped by the null-conditional
                        // chain rather than failing.
                        if (contact.Attributes?["name"]?.InnerText.Equals(name, StringComparison.OrdinalIgnoreCase) == true)
                            throw new Exception(string.Format("{0} already exists. AddContact is ignored.", name));
                    }

                    var element = document.CreateElement("contact");
                    element.SetAttribute("name", name);
                    element.SetAttribute("email", email);
                    contacts.AppendChild(element);
                }
                else
                {
                    var contactsElement = document.CreateElement("contacts");
                    var element = document.CreateElement("contact");
                    element.SetAttribute("name", name);
                    element.SetAttribute("email", email);
                    contactsElement.AppendChild(element);
                    document.DocumentElement.AppendChild(contactsElement);
                }

                Store(sink, document, "contacts", true, null);
            }

            command.A(0, new[] { "Contact added" });
        }

        /// <summary>
        /// Removes the first contact whose name matches case-insensitively. The break also stops
        /// enumerating the live element list right after the removal. When nothing matches, the
        /// document is still stored and the same text is returned.
        /// </summary>
        [CommandModule.Command("remove-contact")]
        private void RemoveContact(ClusterCommand command)
        {
            if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");

            string name = command.ann.d()[0];

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                var contacts = document.DocumentElement.GetElementsByTagName("contact");
                foreach (XmlNode contact in contacts)
                {
                    XmlAttribute nameAttribute = contact.Attributes["name"];
                    if (nameAttribute != null)
                    {
                        if (nameAttribute.InnerText.Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            document.DocumentElement.SelectSingleNode("contacts").RemoveChild(contact);
                            break;
                        }
                    }
                }

                Store(sink, document, "contacts", true, null);
            }

            command.A(0, new[] { "Contact removed" });
        }

        /// <summary>
        /// Sets the email on every contact whose name matches case-insensitively. There is no
        /// break, so duplicates are all updated. A missing name leaves the document unchanged, but
        /// it is still stored.
        /// </summary>
        [CommandModule.Command("update-contact")]
        private void UpdateContact(ClusterCommand command)
        {
            if (command.ann.d().Count < 2) throw new CommandException("Invalid parameters");

            string name = command.ann.d()[0];
            string email = command.ann.d()[1];

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                var contacts = document.DocumentElement.GetElementsByTagName("contact");
                foreach (XmlNode contact in contacts)
                {
                    XmlAttribute nameAttribute = contact.Attributes["name"];
                    if (nameAttribute != null)
                    {
                        if (nameAttribute.InnerText.Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            contact.Attributes["email"].InnerText = email;
                        }
                    }
                }

                Store(sink, document, "contacts", true, null);
            }

            command.A(0, new[] { "Contact updated" });
        }

        /// <summary>
        /// Appends a policy element built from the ten fixed values. For FILTER policies, every
        /// further value becomes a filter element. For types that resolve to an element name, the
        /// vhost is taken from position 10 or found by scanning. Email, script and qos become
        /// action elements only when non-empty, and a qos of "0" counts as empty.
        /// </summary>
        [CommandModule.Command("add-policy")]
        private void AddPolicy(ClusterCommand command)
        {
            if (command.ann.d().Count < 10) throw new CommandException("Invalid parameters");

            string type = command.ann.d()[0].ToUpper();
            string id = command.ann.d()[1].ToUpper();
            string description = command.ann.d()[2];
            string counter = command.ann.d()[3];
            string objectName = command.ann.d()[4];
            string threshold = command.ann.d()[5];
            string email = command.ann.d()[6];
            string script = command.ann.d()[7];
            string qos = command.ann.d()[8].Equals("0") ? string.Empty : command.ann.d()[8];
            string enabled = command.ann.d()[9];

            List<string> filters = new List<string>();
            // For FILTER, every value from position 10 on becomes a filter, including the one the
            // vhost lookup below also reads at position 10.
            if (type.Equals("FILTER", StringComparison.OrdinalIgnoreCase))
            {
                for (int i = 10; i < command.ann.d().Count; i++)
                    filters.Add(command.ann.d()[i]);
            }

            string vhostName = null;

            XmlElement action = null;

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);

                // An element name exists only when the type and counter map to an application
                // kind. Without one, no vhost is recorded.
                string elementName = ClusterManager.a(ClusterManager.A(type, counter));
                if (elementName != null)
                {
                    if (command.ann.d().Count > 10) vhostName = command.ann.d()[10];
                    if (string.IsNullOrEmpty(vhostName))
                    {
                        // Lists every application element with the object name, as given and not
                        // upper-cased, and takes its parent vhost's name. Matches in different
                        // vhosts are ambiguous, while repeated matches under one vhost are not.
                        foreach (XmlNode node in document.DocumentElement.SelectNodes(string.Format("vhosts/vhost/{0}[@name=\"{1}\"]", elementName, objectName)))
                        {
                            var element = node as XmlElement;
                            string parentName;
                            if (element == null || string.IsNullOrEmpty(parentName = (element.ParentNode as XmlElement).GetAttribute("name"))) continue;

                            if (!string.IsNullOrEmpty(vhostName) && vhostName != parentName) throw new CommandException("Ambiguous application {0}, vhost must be specified", objectName);
                            vhostName = parentName;
                        }
                    }
                }

                // Duplicates are found by id alone, compared case-insensitively. The type is
                // ignored, unlike RemovePolicy, which matches both.
                XmlNode policies = document.DocumentElement.SelectSingleNode("policies");
                if (policies != null)
                {
                    foreach (XmlNode existing in policies.ChildNodes)
                    {
                        if (existing.Attributes?["id"]?.InnerText.Equals(id, StringComparison.OrdinalIgnoreCase) == true)
                            throw new CommandException("{0} already exists. AddPolicy is ignored.", id);
                    }
                }
                else
                {
                    policies = document.CreateElement("policies");
                    document.DocumentElement.AppendChild(policies);
                }

                XmlElement policy = document.CreateElement("policy");
                policy.SetAttribute("type", type);
                policy.SetAttribute("id", id);
                policy.SetAttribute("description", description);
                policy.SetAttribute("counter", counter);
                policy.SetAttribute("objectname", objectName);
                policy.SetAttribute("threshold", threshold);
                // The vhost is stored upper-cased and only when found or given. The type and id
                // above are upper-cased too, which UpdatePolicy's exact XPath match relies on.
                if (!string.IsNullOrEmpty(vhostName)) policy.SetAttribute("vhost", vhostName.ToUpper());
                policy.SetAttribute("enabled", enabled);

                foreach (string filter in filters)
                {
                    XmlElement filterElement = document.CreateElement("filter");
                    filterElement.InnerText = filter;
                    policy.AppendChild(filterElement);
                }

                // Actions are appended in the order email, script, qos, each with its type and
                // value attributes.
                if (!email.Equals(""))
                {
                    action = document.CreateElement("action");
                    action.SetAttribute("type", "email");
                    action.SetAttribute("value", email);
                    policy.AppendChild(action);
                }

                if (!script.Equals(""))
                {
                    action = document.CreateElement("action");
                    action.SetAttribute("type", "script");
                    action.SetAttribute("value", script);
                    policy.AppendChild(action);
                }

                if (!qos.Equals(""))
                {
                    action = document.CreateElement("action");
                    action.SetAttribute("type", "qos");
                    action.SetAttribute("value", qos);
                    policy.AppendChild(action);
                }

                policies.AppendChild(policy);
                Store(sink, document, "policies", true, null);
            }

            command.A(0, new[] { "Policy added" });
        }

        /// <summary>
        /// Removes the first policy whose type and id both match case-insensitively. Policies
        /// missing either attribute are skipped. When nothing matches, the document is still stored
        /// and the reply is the same.
        /// </summary>
        [CommandModule.Command("remove-policy")]
        private void RemovePolicy(ClusterCommand command)
        {
            if (command.ann.d().Count < 2) throw new CommandException("Invalid parameters");

            string type = command.ann.d()[0].ToUpper();
            string id = command.ann.d()[1].ToUpper();

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                var policies = document.DocumentElement.GetElementsByTagName("policy");
                foreach (XmlNode policy in policies)
                {
                    if (policy.Attributes["type"] != null && policy.Attributes["id"] != null)
                    {
                        string policyType = policy.Attributes["type"].Value;
                        string policyId = policy.Attributes["id"].Value;
                        if (policyType.Equals(type, StringComparison.OrdinalIgnoreCase) && policyId.Equals(id, StringComparison.OrdinalIgnoreCase))
                        {
                            document.DocumentElement.SelectSingleNode("policies").RemoveChild(policy);
                            break;
                        }
                    }
                }

                Store(sink, document, "policies", true, null);
            }

            command.A(0, new[] { "Policy removed" });
        }

        /// <summary>
        /// Replaces a policy by deleting the element matching the exact upper-cased type and id and
        /// appending a freshly built one. The updated policy therefore moves to the end of
        /// "policies". The values are read and turned into elements exactly as in AddPolicy.
        /// </summary>
        [CommandModule.Command("update-policy")]
        private void UpdatePolicy(ClusterCommand command)
        {
            if (command.ann.d().Count < 10) throw new CommandException("Invalid parameters");

            string type = command.ann.d()[0].ToUpper();
            string id = command.ann.d()[1].ToUpper();
            string description = command.ann.d()[2];
            string counter = command.ann.d()[3];
            string objectName = command.ann.d()[4];
            string threshold = command.ann.d()[5];
            string email = command.ann.d()[6];
            string script = command.ann.d()[7];
            string qos = command.ann.d()[8].Equals("0") ? string.Empty : command.ann.d()[8];
            string enabled = command.ann.d()[9];

            List<string> filters = new List<string>();
            if (type.Equals("FILTER", StringComparison.OrdinalIgnoreCase))
            {
                for (int i = 10; i < command.ann.d().Count; i++)
                    filters.Add(command.ann.d()[i]);
            }

            XmlElement action = null;
            string vhostName = null;

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);

                string elementName = ClusterManager.a(ClusterManager.A(type, counter));
                if (elementName != null)
                {
                    if (command.ann.d().Count > 10) vhostName = command.ann.d()[10];
                    if (string.IsNullOrEmpty(vhostName))
                    {
                        foreach (XmlNode node in document.DocumentElement.SelectNodes(string.Format("vhosts/vhost/{0}[@name=\"{1}\"]", elementName, objectName)))
                        {
                            var element = node as XmlElement;
                            string parentName;
                            if (element == null || string.IsNullOrEmpty(parentName = (element.ParentNode as XmlElement).GetAttribute("name"))) continue;

                            if (!string.IsNullOrEmpty(vhostName) && vhostName != parentName) throw new CommandException("Ambiguous application {0}, vhost must be specified", objectName);
                            vhostName = parentName;
                        }
                    }
                }

                // This XPath comparison is case-sensitive. It finds the stored policy because
                // AddPolicy writes type and id upper-cased.
                var existing = document.DocumentElement.SelectSingleNode(string.Concat("policies/policy[@type=\"", type, "\" and @id=\"", id, "\"]"));
                if (existing != null)
                {
                    document.DocumentElement.SelectSingleNode("policies").RemoveChild(existing);
                }

                XmlElement policy = document.CreateElement("policy");
                policy.SetAttribute("type", type);
                policy.SetAttribute("id", id);
                policy.SetAttribute("description", description);
                policy.SetAttribute("counter", counter);
                policy.SetAttribute("objectname", objectName);
                policy.SetAttribute("threshold", threshold);
                if (!string.IsNullOrEmpty(vhostName)) policy.SetAttribute("vhost", vhostName.ToUpper());
                policy.SetAttribute("enabled", enabled);

                foreach (string filter in filters)
                {
                    XmlElement filterElement = document.CreateElement("filter");
                    filterElement.InnerText = filter;
                    policy.AppendChild(filterElement);
                }

                if (!email.Equals(""))
                {
                    action = document.CreateElement("action");
                    action.SetAttribute("type", "email");
                    action.SetAttribute("value", email);
                    policy.AppendChild(action);
                }

                if (!script.Equals(""))
                {
                    action = document.CreateElement("action");
                    action.SetAttribute("type", "script");
                    action.SetAttribute("value", script);
                    policy.AppendChild(action);
                }

                if (!qos.Equals(""))
                {
                    action = document.CreateElement("action");
                    action.SetAttribute("type", "qos");
                    action.SetAttribute("value", qos);
                    policy.AppendChild(action);
                }

                document.DocumentElement.SelectSingleNode("policies").AppendChild(policy);
                Store(sink, document, "policies", true, null);
            }

            command.A(0, new[] { "Policy updated" });
        }

        /// <summary>
        /// Runs only on the local node, where DisallowRemote keeps remote calls out. After the
        /// "smtp" check with AccessFlags.D, a "test-smtp" message with a new Guid is built from
        /// command.ann.g() and sent with SendTo. Only if its result is present and D() is 0 is the
        /// original command passed on through Route.
        /// </summary>
        [CommandModule.ClientCommand("add-smtp", DisallowRemote = true)]
        private void AddSmtp(ClusterCommand command, CommandContext context, bool isLocal)
        {
            if (!isLocal) throw new Exception("Local command handler unexpectedly skipped");
            ScheduleCommand("smtp", command, context, AccessFlags.D, null);

            var testMessage = command.ann.g();
            testMessage.A("test-smtp");
            testMessage.A(Guid.NewGuid());

            var testCommand = new ClusterCommand(testMessage);
            SendTo(testCommand, null, null);
            testCommand.A(-1);

            var response = testCommand.ant;
            // A null ant after testCommand.A(-1) is reported as a lost connection. A non-zero D()
            // reports the first d() value as the SMTP failure text.
            if (response == null) throw new CommandException("Connection lost");
            if (response.D() != 0) throw new CommandException("SMTP server test failed: {0}", response.d()[0]);

            Route(command, context);
        }

        /// <summary>
        /// Writes the six smtp attributes. d() holds 0 server, 1 port, 2 email (also the default
        /// user), 3 password, 4 protocol, an optional flag at 5 and an optional user at 6. Example:
        /// with seven values, user comes from position 6 and email from position 2.
        /// </summary>
        [CommandModule.Command("")]
        private void SetSmtp(ClusterCommand command)
        {
            if (command.ann.d().Count < 5) throw new CommandException("Invalid parameters");

            string user, email;
            XmlAttribute attribute = null;

            string server = command.ann.d()[0];
            string port = command.ann.d()[1];
            user = email = command.ann.d()[2];

            string password = string.Empty;
            // When a flag at position 5 makes ArgumentParser.c return true, the stored password is
            // ArgumentParser.b's result for position 3. Otherwise position 3 is stored as given.
            if (command.ann.d().Count > 5)
            {
                if (ArgumentParser.c(command.ann.d()[5]))
                    password = ArgumentParser.b(command.ann.d()[3]);
                else
                    password = command.ann.d()[3];
            }
            else
            {
                password = command.ann.d()[3];
            }

            string protocol = command.ann.d()[4];
            if (command.ann.d().Count > 6) user = command.ann.d()[6];

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                var smtp = document.DocumentElement.SelectSingleNode("smtp");
                if (smtp != null)
                {
                    // Each attribute of an existing smtp element is overwritten when present and
                    // appended when missing, so attributes outside these six are kept.
                    XmlAttribute serverAttribute = smtp.Attributes["server"];
                    if (serverAttribute != null)
                    {
                        serverAttribute.InnerText = server;
                    }
                    else
                    {
                        attribute = document.CreateAttribute("server");
                        attribute.InnerText = server;
                        smtp.Attributes.Append(attribute);
                    }

                    XmlAttribute portAttribute = smtp.Attributes["port"];
                    if (portAttribute != null)
                    {
                        portAttribute.InnerText = port;
                    }
                    else
                    {
                        attribute = document.CreateAttribute("port");
                        attribute.InnerText = port;
                        smtp.Attributes.Append(attribute);
                    }

                    XmlAttribute userAttribute = smtp.Attributes["user"];
                    if (userAttribute != null)
                    {
                        userAttribute.InnerText = user;
                    }
                    else
                    {
                        attribute = document.CreateAttribute("user");
                        attribute.InnerText = user;
                        smtp.Attributes.Append(attribute);
                    }

                    XmlAttribute passwordAttribute = smtp.Attributes["pwd"];
                    if (passwordAttribute != null)
                    {
                        passwordAttribute.InnerText = password;
                    }
                    else
                    {
                        attribute = document.CreateAttribute("pwd");
                        attribute.InnerText = password;
                        smtp.Attributes.Append(attribute);
                    }

                    XmlAttribute protocolAttribute = smtp.Attributes["protocol"];
                    if (protocolAttribute != null)
                    {
                        protocolAttribute.InnerText = protocol;
                    }
                    else
                    {
                        attribute = document.CreateAttribute("protocol");
                        attribute.InnerText = protocol;
                        smtp.Attributes.Append(attribute);
                    }

                    XmlAttribute emailAttribute = smtp.Attributes["email"];
                    if (emailAttribute != null)
                    {
                        emailAttribute.InnerText = email;
                    }
                    else
                    {
                        attribute = document.CreateAttribute("email");
                        attribute.InnerText = email;
                        smtp.Attributes.Append(attribute);
                    }
                }
                else
                {
                    // Without an smtp element, a new one is created with all six attributes and
                    // appended to the root.
                    XmlElement element = document.CreateElement("smtp");
                    element.SetAttribute("server", server);
                    element.SetAttribute("port", port);
                    element.SetAttribute("user", user);
                    element.SetAttribute("pwd", password);
                    element.SetAttribute("protocol", protocol);
                    element.SetAttribute("email", email);
                    document.DocumentElement.AppendChild(element);
                }

                Store(sink, document, "smtp", true, null);
            }

            command.A(0, new[] { "SMTP configuration set" });
        }

        /// <summary>
        /// Deletes the smtp element only when its server attribute equals the given server,
        /// ignoring case. A different server, or no smtp element, fails with a CommandException. An
        /// element without a server attribute is neither removed nor stored, yet the method still
        /// reports the configuration cleared.
        /// </summary>
        [CommandModule.Command("remove-smtp")]
        private void RemoveSmtp(ClusterCommand command)
        {
            if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");

            string server = command.ann.d()[0];

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                var smtp = document.DocumentElement.SelectSingleNode("smtp");
                if (smtp != null)
                {
                    XmlAttribute serverAttribute = smtp.Attributes["server"];
                    if (serverAttribute != null)
                    {
                        if (serverAttribute.InnerText.Equals(server, StringComparison.OrdinalIgnoreCase))
                        {
                            document.DocumentElement.RemoveChild(smtp);
                            Store(sink, document, "smtp", true, null);
                        }
                        else
                        {
                            throw new CommandException("{0} does not exist. RemoveSmtp is ignored.", server);
                        }
                    }
                }
                else
                {
                    throw new CommandException("{0} does not exist. RemoveSmtp is ignored.", server);
                }
            }

            command.A(0, new[] { "SMTP configuration cleared" });
        }

        /// <summary>
        /// Escapes '|' so fields can be joined with '|'. Existing "&amp;amp;" and "&amp;brvbar;"
        /// are escaped first so they survive the round trip, and this order is required. Example:
        /// "a|b" becomes "a&amp;brvbar;b"; a literal "x&amp;brvbar;y" becomes "x&amp;amp;brvbar;y",
        /// which UnescapeField turns back into "x&amp;brvbar;y".
        /// </summary>
        private static string EscapeField(string value)
        {
            return value.Replace("&amp;", "&amp;amp;")
                .Replace("&brvbar;", "&amp;brvbar;")
                .Replace("|", "&brvbar;");
        }

        /// <summary>
        /// Reverses EscapeField by replacing "&amp;brvbar;" before "&amp;amp;". In the other order,
        /// "&amp;amp;brvbar;" would first become "&amp;brvbar;" and then a '|'. A bare '&amp;' that
        /// was never escaped passes through unchanged.
        /// </summary>
        private static string UnescapeField(string value)
        {
            return value.Replace("&brvbar;", "|")
                .Replace("&amp;", "&");
        }

        /// <summary>
        /// Makes the witnesses section match the given list. Stored witness elements equal to an
        /// entry are kept, the rest are removed, and entries with no stored match are appended.
        /// When any value was given, the legacy witness.* global settings are also deleted. The
        /// document is stored only when something changed. With no values at all, every stored
        /// witness is removed and the legacy settings stay.
        /// </summary>
        [CommandModule.Command("set-witness")]
        private void SetWitness(ClusterCommand command)
        {
            var entries = new List<WitnessEntry>();
            bool noArguments = true;
            foreach (string argument in command.ann.d())
            {
                string[] fields = argument.Split(new char[] { '|' }, 3);
                string path = UnescapeField(fields[0]);
                string user = null;
                string password = null;

                if (fields.Length > 1) user = UnescapeField(fields[1]);
                // An empty third field is treated like a missing one, which matches the stored
                // side, where an empty password attribute is read as null.
                if (fields.Length > 2 && !string.IsNullOrEmpty(fields[2])) password = UnescapeField(fields[2]);

                // Values with an empty path are not stored but still count as given, so they still
                // trigger the creation of the section and the removal of the legacy settings.
                if (!string.IsNullOrEmpty(path))
                {
                    var entry = new WitnessEntry();
                    entry.Path = path;
                    entry.User = user;
                    entry.Password = password;

                    entries.Add(entry);
                }
                noArguments = false;
            }

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                bool changed = false;

                // The section is created only when values were given, so an empty request on a
                // document without witnesses changes nothing.
                XmlElement witnesses = document.DocumentElement.SelectSingleNode("witnesses") as XmlElement;
                if (witnesses == null && !noArguments)
                {
                    witnesses = document.CreateElement("witnesses");
                    document.DocumentElement.AppendChild(witnesses);
                    changed = true;
                }

                if (witnesses != null)
                {
                    var obsolete = new List<XmlElement>();

                    foreach (XmlNode node in witnesses.ChildNodes)
                    {
                        if (!(node is XmlElement)) continue;
                        var element = (XmlElement)node;
                        // Only "witness" elements with a path attribute are compared. Other
                        // children are left untouched.
                        if (element.Name != "witness" || !element.HasAttribute("path")) continue;

                        string path = element.GetAttribute("path");
                        string user = element.GetAttribute("user");
                        string password = element.GetAttribute("password");
                        if (string.IsNullOrEmpty(password)) password = null;

                        WitnessEntry match = null;
                        // Path, user and password must match exactly and case-sensitively. Each
                        // stored element consumes at most one entry, so a duplicated entry adds a
                        // second element.
                        foreach (WitnessEntry entry in entries)
                            if (entry.Path == path && entry.User == user && entry.Password == password)
                            {
                                match = entry;
                                break;
                            }

                        if (match == null)
                            obsolete.Add(element);
                        else
                            entries.Remove(match);
                    }

                    // Removals run after the enumeration, because changing ChildNodes while
                    // iterating over it would disturb the loop.
                    foreach (var element in obsolete)
                    {
                        witnesses.RemoveChild(element);
                        changed = true;
                    }

                    foreach (WitnessEntry entry in entries)
                    {
                        var element = document.CreateElement("witness");
                        element.SetAttribute("path", entry.Path);
                        element.SetAttribute("user", entry.User);
                        element.SetAttribute("password", entry.Password);
                        witnesses.AppendChild(element);
                        changed = true;
                    }
                }

                if (!noArguments)
                {
                    // Collects the legacy witness.path, witness.user and witness.password settings
                    // first and deletes them afterwards, for the same reason as the witness
                    // removals.
                    XmlElement globalSettings = document.DocumentElement.SelectSingleNode("globalsettings") as XmlElement;
                    if (globalSettings != null)
                    {
                        var legacySettings = new List<XmlNode>();
                        foreach (XmlNode node in globalSettings.ChildNodes)
                        {
                            if (!(node is XmlElement)) continue;
                            var setting = (XmlElement)node;
                            if (setting.Name != "setting" || !setting.HasAttribute("name")) continue;

                            switch (setting.GetAttribute("name"))
                            {
                                case "witness.path":
                                case "witness.user":
                                case "witness.password":
                                    break;
                                default:
                                    continue;
                            }

                            legacySettings.Add(setting);
                            changed = true;
                        }

                        foreach (var setting in legacySettings) globalSettings.RemoveChild(setting);
                    }
                }

                if (changed) Store(sink, document, "witnesses", true, null);
            }

            command.A(0, new[] { "Witness configuration set" });
        }

        /// <summary>
        /// Brings one attribute to the wanted value and reports whether it changed. A null value
        /// removes the attribute if present. Any other value, including an empty string, is set
        /// only when missing or different. Example: an existing "1" asked for "1" returns false;
        /// asked for "2" it becomes "2" and returns true.
        /// </summary>
        private static bool UpdateAttribute(XmlElement element, string name, string value)
        {
            if (object.ReferenceEquals(value, null))
            {
                if (element.HasAttribute(name))
                {
                    element.RemoveAttribute(name);
                    return true;
                }
                return false;
            }
            else if (!element.HasAttribute(name) || element.GetAttribute(name) != value)
            {
                element.SetAttribute(name, value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes one lower-cased setting element under "globalsettings", creating the section if
        /// needed. The first element with the name, compared case-insensitively, gets the value.
        /// Each further duplicate is removed. Example: three "x" settings end as one, holding the
        /// new value. The document is stored even when the value was already in place.
        /// </summary>
        [CommandModule.Command("set-globalsetting")]
        private void SetGlobalSetting(ClusterCommand command)
        {
            if (command.ann.d().Count < 2) throw new CommandException("Invalid parameters");
            string name = command.ann.d()[0].ToLower();
            string value = command.ann.d()[1];

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);

                var globalSettings = document.DocumentElement.SelectSingleNode("globalsettings") as XmlElement;
                if (globalSettings == null)
                {
                    globalSettings = document.CreateElement("globalsettings");
                    document.DocumentElement.AppendChild(globalSettings);
                }

                bool done = false;
                bool found = false;
                // Removing a child during foreach would disturb ChildNodes, so each pass removes
                // at most one duplicate and starts over until a pass removes none.
                while (!done)
                {
                    done = true;
                    // found is reset each pass. The first match is still present, so only later
                    // matches count as duplicates again.
                    found = false;
                    foreach (XmlNode node in globalSettings.ChildNodes)
                    {
                        if (!(node is XmlElement)) continue;
                        XmlElement setting = (XmlElement)node;
                        if (setting.Name == "setting" && setting.HasAttribute("name") && setting.GetAttribute("name").Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            if (found)
                            {
                                globalSettings.RemoveChild(setting);
                                done = false;
                                break;
                            }
                            found = true;
                            setting.SetAttribute("value", value);
                        }
                    }
                }

                if (!found)
                {
                    var setting = document.CreateElement("setting");
                    setting.SetAttribute("name", name.ToLower());
                    setting.SetAttribute("value", value);
                    globalSettings.AppendChild(setting);
                }

                Store(sink, document, "globalsettings", true, null);
            }

            command.A(0, new[] { "Globalsetting set" });
        }

        /// <summary>
        /// Removes every setting with the name, case-insensitively, one per pass for the same
        /// reason as in SetGlobalSetting. The document is stored whenever the section exists, even
        /// when nothing matched. The text is returned in every case.
        /// </summary>
        [CommandModule.Command("remove-globalsetting")]
        private void RemoveGlobalSetting(ClusterCommand command)
        {
            if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");
            string name = command.ann.d()[0].ToLower();

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                var globalSettings = document.DocumentElement.SelectSingleNode("globalsettings") as XmlElement;
                if (globalSettings != null)
                {
                    bool done = false;
                    while (!done)
                    {
                        done = true;
                        foreach (XmlNode node in globalSettings.ChildNodes)
                        {
                            if (!(node is XmlElement)) continue;
                            XmlElement setting = (XmlElement)node;
                            if (setting.Name == "setting" && setting.HasAttribute("name") && setting.GetAttribute("name").Equals(name, StringComparison.OrdinalIgnoreCase))
                            {
                                globalSettings.RemoveChild(setting);
                                done = false;
                                break;
                            }
                        }
                    }

                    Store(sink, document, "globalsettings", true, null);
                }
            }

            command.A(0, new[] { "Globalsetting removed" });
        }

        /// <summary>
        /// Finds a script target element. With type "vhost", targetName names the vhost itself.
        /// With a vhost name, the lookup is direct. Otherwise every vhost is scanned, and matches
        /// in different vhosts are ambiguous. targetType is used as the element name here, not
        /// mapped as ResolveScriptTarget does. A missing target throws.
        /// </summary>
        private XmlElement FindScriptTarget(XmlDocument document, string targetType, string targetName, string vhostName)
        {
            XmlElement target = null;
            if (targetType == "vhost") target = document.DocumentElement.SelectSingleNode(string.Format("vhosts/vhost[@name=\"{0}\"]", targetName)) as XmlElement;
            else if (!string.IsNullOrEmpty(vhostName)) target = document.DocumentElement.SelectSingleNode(string.Format("vhosts/vhost[@name=\"{0}\"]/{1}[@name=\"{2}\"]", vhostName, targetType, targetName)) as XmlElement;
            else
            {
                foreach (XmlNode node in document.DocumentElement.SelectNodes(string.Format("vhosts/vhost/{0}[@name=\"{1}\"]", targetType, targetName)))
                {
                    var element = node as XmlElement;
                    string parentName;
                    // Elements whose parent has no name attribute are skipped, so they can never
                    // be returned.
                    if (element == null || string.IsNullOrEmpty(parentName = (element.ParentNode as XmlElement).GetAttribute("name"))) continue;

                    if (!string.IsNullOrEmpty(vhostName) && vhostName != parentName) throw new CommandException("Ambiguous application {0}, vhost name must be specified", targetName);
                    vhostName = parentName;
                    target = element;
                }
            }

            if (target != null) return target;

            throw new CommandException("Script target {0} does not exist", targetName);
        }

        /// <summary>
        /// Sets the filename attribute of a named script under the target, creating the script
        /// element when absent. d() holds 0 target (upper-cased), 1 script name (lower-cased), 2
        /// file name, 3 optional type and 4 optional vhost. The lower-cased script name is what the
        /// exact XPath match below compares against.
        /// </summary>
        [CommandModule.Command("set-script")]
        private void SetScript(ClusterCommand command)
        {
            if (command.ann.d().Count < 3) throw new CommandException("Invalid parameters");
            string targetName = command.ann.d()[0].ToUpper();
            string scriptName = command.ann.d()[1].ToLower();
            string fileName = command.ann.d()[2];
            string targetType = string.Empty;
            string vhostName = string.Empty;
            if (command.ann.d().Count > 3) targetType = command.ann.d()[3].ToLower();
            if (command.ann.d().Count > 4) vhostName = command.ann.d()[4].ToUpper();
            if (string.IsNullOrEmpty(targetType)) targetType = "instance";

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                XmlElement target = FindScriptTarget(document, targetType, targetName, vhostName);
                var script = target.SelectSingleNode(string.Concat("script[@name = \"", scriptName, "\"]"));
                if (script != null)
                {
                    (script as XmlElement).SetAttribute("filename", fileName);
                }
                else
                {
                    var element = document.CreateElement("script");
                    element.SetAttribute("name", scriptName);
                    element.SetAttribute("filename", fileName);
                    target.AppendChild(element);
                }
                Store(sink, document, "", true, null);
            }

            command.A(0, new[] { "Script set" });
        }

        /// <summary>
        /// Same layout as SetScript, but positions 2 and 3 hold the content and extension, which
        /// moves the type to 4 and the vhost to 5. An existing script element gets both attributes
        /// overwritten, while any filename attribute already on it stays in place.
        /// </summary>
        [CommandModule.Command("set-script-embedded")]
        private void SetEmbeddedScript(ClusterCommand command)
        {
            if (command.ann.d().Count < 4) throw new CommandException("Invalid parameters");

            var document = new XmlDocument();
            string targetName = command.ann.d()[0].ToUpper();
            string scriptName = command.ann.d()[1].ToLower();
            string content = command.ann.d()[2];
            string extension = command.ann.d()[3];
            string targetType = string.Empty;
            string vhostName = string.Empty;
            if (command.ann.d().Count > 4) targetType = command.ann.d()[4].ToLower();
            if (command.ann.d().Count > 5) vhostName = command.ann.d()[5].ToUpper();
            if (string.IsNullOrEmpty(targetType)) targetType = "instance";

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                sink.A(document);
                XmlElement target = FindScriptTarget(document, targetType, targetName, vhostName);
                var script = target.SelectSingleNode(string.Concat("script[@name = \"", scriptName, "\"]"));
                if (script != null)
                {
                    (script as XmlElement).SetAttribute("content", content);
                    (script as XmlElement).SetAttribute("extension", extension);
                }
                else
                {
                    var element = document.CreateElement("script");
                    element.SetAttribute("name", scriptName);
                    element.SetAttribute("content", content);
                    element.SetAttribute("extension", extension);
                    target.AppendChild(element);
                }
                Store(sink, document, "", true, null);
            }

            command.A(0, new[] { "Script set" });
        }

        /// <summary>
        /// Deletes the named script from the target if present. The target itself must exist, or
        /// FindScriptTarget throws. A missing script still leads to a store and the same text.
        /// </summary>
        [CommandModule.Command("remove-script")]
        private void RemoveScript(ClusterCommand command)
        {
            if (command.ann.d().Count < 2) throw new CommandException("Invalid parameters");

            string targetName = command.ann.d()[0].ToUpper();
            string scriptName = command.ann.d()[1].ToLower();
            string targetType = string.Empty;
            string vhostName = string.Empty;
            if (command.ann.d().Count > 2) targetType = command.ann.d()[2].ToLower();
            if (command.ann.d().Count > 3) vhostName = command.ann.d()[3].ToUpper();
            if (string.IsNullOrEmpty(targetType)) targetType = "instance";

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                XmlElement target = FindScriptTarget(document, targetType, targetName, vhostName);
                var script = target.SelectSingleNode(string.Concat("script[@name = \"", scriptName, "\"]"));
                if (script != null) target.RemoveChild(script);
                Store(sink, document, "", true, null);
            }

            command.A(0, new[] { "Script cleared" });
        }

        /// <summary>
        /// Sets or removes the depends attribute of one application. The application value must
        /// have ':' at index 3. The part after it, upper-cased, is the name to find, and the full
        /// value gives the element name through ClusterManager.b and a. Example: "abc:app1" looks
        /// for an element named "APP1". An empty or missing depends value removes the attribute.
        /// </summary>
        [CommandModule.Command("set-depends")]
        private void SetDepends(ClusterCommand command)
        {
            if (command.ann.d().Count < 2) throw new CommandException("Invalid parameters");

            string vhostName = command.ann.d()[0].ToUpper();
            string application = command.ann.d()[1];
            string depends = command.ann.d().Count > 2 ? command.ann.d()[2].ToUpper() : string.Empty;

            if (application.Length < 4 || application[3] != ':') throw new CommandException("Invalid application name: {0}", application);
            string appName = application.Substring(4).ToUpper();

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);

                string elementName = ClusterManager.a(ClusterManager.b(application));
                XmlElement element = null;
                // No element name, or no element under the named vhost, fails with the application
                // value as given.
                if (string.IsNullOrEmpty(elementName) || (element = document.DocumentElement.SelectSingleNode(string.Format("vhosts/vhost[@name=\"{0}\"]/{1}[@name = \"{2}\"]", vhostName, elementName, appName)) as XmlElement) == null) throw new CommandException("Unable to find application: {0}", application);

                bool changed = false;
                if (string.IsNullOrEmpty(depends))
                {
                    if (element.HasAttribute("depends"))
                    {
                        element.RemoveAttribute("depends");
                        changed = true;
                    }
                }
                else
                {
                    if (!element.HasAttribute("depends") || element.GetAttribute("depends") != depends)
                    {
                        element.SetAttribute("depends", depends);
                        changed = true;
                    }
                }

                // Stored under "vhosts" only when the attribute actually changed. The text is
                // returned either way.
                if (changed) Store(sink, document, "vhosts", true, null);
            }

            command.A(0, new[] { "Dependency set" });
        }

        /// <summary>
        /// Applies a set-cred, set-cred-backup or set-authenticator message to one element in
        /// sectionPath. d()[0] is the name and each further value a "key=value" pair. No pairs
        /// means removal. Otherwise the first matching element is kept and rewritten so its
        /// attributes are exactly the name plus the pairs. Further matches are duplicates and are
        /// deleted. With unnamed set, every elementName child matches.
        /// </summary>
        private void SetConfigEntry(ClusterCommand command, string sectionPath, string elementName, bool unnamed = false)
        {
            if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");

            string name = command.ann.d()[0];
            var attributes = new List<Tuple<string, string>>();
            for (int i = 1; i < command.ann.d().Count; i++)
            {
                string argument = command.ann.d()[i];
                // Splits at the first '=' and trims both sides. Example: " login = u=x " gives key
                // "login" and value "u=x". A value without '=' is rejected.
                int separator = argument.IndexOf('=');
                if (separator < 0) throw new CommandException("Invalid parameters");

                string key = argument.Substring(0, separator).Trim();
                string value = argument.Substring(separator + 1).Trim();
                // The name attribute is reserved for d()[0], so it may not also come as a pair.
                if (key.Equals("name", StringComparison.OrdinalIgnoreCase)) throw new CommandException("Invalid parameters");

                attributes.Add(new Tuple<string, string>(key, value));
            }

            bool remove = attributes.Count == 0;

            if (!((CommandModule)this).TryAcquireDefault()) return;
            bool changed = false;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                var section = document.DocumentElement.SelectSingleNode(sectionPath);
                // A missing section is created only when something is written. A removal with no
                // section changes nothing.
                if (section == null && !remove)
                {
                    section = document.CreateElement(sectionPath);
                    document.DocumentElement.AppendChild(section);
                }

                var duplicates = new List<XmlElement>();
                XmlElement entry = null;
                if (section != null)
                {
                    foreach (XmlNode node in section.ChildNodes)
                    {
                        var element = node as XmlElement;
                        // Named entries are matched by their name attribute, ignoring case.
                        // Non-elements and other element names are skipped.
                        if (element == null || element.Name != elementName || (!unnamed && (!element.HasAttribute("name") || !element.GetAttribute("name").Equals(name, StringComparison.OrdinalIgnoreCase)))) continue;

                        if (entry == null) entry = element;
                        else duplicates.Add(element);
                    }
                }

                if (entry != null)
                {
                    // For a removal the first match joins the duplicates, so every matching
                    // element is deleted below.
                    if (remove)
                    {
                        // remove configuration
                        duplicates.Add(entry);
                        entry = null;
                    }
                    else
                    {
                        // verify configuration
                        bool matches = entry.Attributes.Count == attributes.Count + 1;
                        if (matches)
                        {
                            foreach (var attribute in attributes)
                                if (entry.GetAttribute(attribute.Item1) != attribute.Item2)
                                {
                                    matches = false;
                                    break;
                                }
                        }

                        if (!matches)
                        {
                            // remove and recreate configuration
                            entry.RemoveAllAttributes();
                            changed = true;
                        }
                    }
                }
                else if (!remove)
                {
                    entry = document.CreateElement(elementName);
                    section.AppendChild(entry);
                    changed = true;
                }

                if (entry != null)
                {
                    if (!unnamed) entry.SetAttribute("name", name);
                    // A key repeated among the pairs is written twice and the last value wins.
                    // Example: "a=1" then "a=2" leave a="2".
                    foreach (var attribute in attributes)
                        changed |= UpdateAttribute(entry, attribute.Item1, attribute.Item2);
                }

                foreach (var duplicate in duplicates)
                {
                    section.RemoveChild(duplicate);
                    changed = true;
                }

                // Only a real change is stored. The text is returned in every case.
                if (changed)
                {
                    Store(sink, document, sectionPath, true, null);
                }
            }

            command.A(0, new[] { "Configuration updated" });
        }

        /// <summary>
        /// Credentials are named "credential" elements under "credentials".
        /// </summary>
        [CommandModule.Command("set-cred")]
        private void SetCredential(ClusterCommand command)
        {
            SetConfigEntry(command, "credentials", "credential");
        }

        /// <summary>
        /// Backups are unnamed "backup" children of the credential whose name is d()[0]. The name
        /// is placed inside an XPath with double quotes, so a name containing '"' is rejected
        /// before that.
        /// </summary>
        [CommandModule.Command("set-cred-backup")]
        private void SetCredentialBackup(ClusterCommand command)
        {
            if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");
            string name = command.ann.d()[0];
            if (name.Contains("\"")) throw new CommandException("Invalid name: {0}", name);
            SetConfigEntry(command, string.Format("credentials/credential[@name=\"{0}\"]", name), "backup", true);
        }

        /// <summary>
        /// Authenticators are named "authenticator" elements under "authenticators".
        /// </summary>
        [CommandModule.Command("set-authenticator")]
        private void SetAuthenticator(ClusterCommand command)
        {
            SetConfigEntry(command, "authenticators", "authenticator");
        }

        /// <summary>
        /// Writes or removes the acl child of the element that an ACL path leads to.
        /// ClusterManager.a turns the path into AclRule steps, and each step selects a child by
        /// rule.A and the name/value pairs in bua. A missing step is created only when rule.bub
        /// allows it. An empty or absent list removes the acl element. The change is stored under
        /// the first step's name, or "acl" when there are no steps.
        /// </summary>
        [CommandModule.Command("set-acl")]
        private void SetAcl(ClusterCommand command)
        {
            if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");

            ClusterManager.AclRule[] rules;
            try
            {
                rules = ClusterManager.a(command.ann.d()[0]);
            }
            catch (ClusterManager.InvalidAclPathException)
            {
                throw new CommandException("Invalid ACL path");
            }

            AccessList acl = null;
            if (command.ann.d().Count > 1)
            {
                if (!AccessList.A(command.ann.d()[1], out acl)) throw new CommandException("Invalid ACL specification");
                // A list without entries is treated as removal, the same as sending no list.
                if (acl.wo.Length == 0) acl = null;
            }

            if (!((CommandModule)this).TryAcquireDefault()) return;
            bool changed = false;
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                var current = document.DocumentElement;

                foreach (ClusterManager.AclRule rule in rules)
                {
                    XmlElement match = null;
                    // Takes the first element that has every attribute pair. bua alternates name
                    // and value. Example: ["name", "WEB"] accepts an element whose name attribute
                    // is "web", because values are compared ignoring case.
                    foreach (XmlElement element in current.SelectNodes(rule.A))
                    {
                        bool matches = true;
                        if (rule.bua != null)
                        {
                            for (int i = 0; i < rule.bua.Length; i += 2)
                                if (!element.HasAttribute(rule.bua[i]) || !element.GetAttribute(rule.bua[i]).Equals(rule.bua[i + 1], StringComparison.OrdinalIgnoreCase))
                                {
                                    matches = false;
                                    break;
                                }
                        }

                        if (matches)
                        {
                            match = element;
                            break;
                        }
                    }

                    if (match == null)
                    {
                        // Removing an ACL from a path that does not exist is answered at once.
                        // Nothing is created or stored.
                        if (acl == null)
                        {
                            // removing ACL on path that doesn't exist.  Do nothing.
                            command.A(0, new[] { "Target object does not exist, nothing to do" });
                            return;
                        }
                        if (!rule.bub)
                            throw new CommandException("ACL path does not exist");

                        // A new step element gets the step's name and every attribute pair, so the
                        // next pass or a later call finds it with the same rule.
                        match = document.CreateElement(rule.A);
                        if (rule.bua != null)
                        {
                            for (int i = 0; i < rule.bua.Length; i += 2) match.SetAttribute(rule.bua[i], rule.bua[i + 1]);
                        }

                        current.AppendChild(match);
                    }

                    // The next step searches only under the element just matched or created.
                    current = match;
                }

                XmlElement aclElement = current.SelectSingleNode("acl") as XmlElement;
                if (aclElement == null)
                {
                    if (acl != null)
                    {
                        aclElement = document.CreateElement("acl");
                        current.AppendChild(aclElement);
                        acl.A(aclElement);
                        changed = true;
                    }
                }
                else
                {
                    if (acl == null)
                    {
                        current.RemoveChild(aclElement);
                        changed = true;
                    }
                    else
                    {
                        // acl.A reports whether the existing acl element was changed. Only then is
                        // the document stored.
                        if (acl.A(aclElement)) changed = true;
                    }
                }

                if (changed)
                {
                    Store(sink, document, rules.Length > 0 ? rules[0].A : "acl", true, null);
                }
            }

            command.A(0, new[] { changed ? "ACL updated" : "ACL not modified" });
        }

        /// <summary>
        /// Applies an update text to the whole document through ArgumentParser.A and stamps
        /// last_updated when anything changed. d()[0] is the update. An optional d()[1], passed
        /// through ArgumentParser.c, gives the notify flag for Store, which defaults to true.
        /// </summary>
        [CommandModule.Command("update-dxvhost")]
        private void UpdateVhost(ClusterCommand command)
        {
            if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");

            string update = command.ann.d()[0];
            bool notify = true;
            if (command.ann.d().Count > 1) notify = ArgumentParser.c(command.ann.d()[1]);

            var document = new XmlDocument();
            bool changed = false;

            if (!((CommandModule)this).TryAcquireDefault()) return;
            using (var sink = GetContext())
            {
                sink.A(document);

                try
                {
                    ArgumentParser.A(document, update, out changed);
                }
                finally
                {
                    // This runs in a finally block, so a change reported through the out value
                    // before ArgumentParser.A throws is still stamped and stored. The exception
                    // then propagates without the success text.
                    if (changed)
                    {
                        XmlElement lastUpdated = document.DocumentElement.SelectSingleNode("last_updated") as XmlElement;
                        if (lastUpdated == null)
                        {
                            lastUpdated = document.CreateElement("last_updated");
                            document.DocumentElement.AppendChild(lastUpdated);
                        }
                        // The stamp uses local time in the sortable "s" format, which has no time
                        // zone.
                        lastUpdated.InnerText = DateTime.Now.ToString("s");

                        Store(sink, document, "", notify, null);
                    }
                }
            }

            command.A(0, new[] { "Configuration updated" });
        }

        /// <summary>
        /// Loads the document and passes it unchanged to Store under "seq". Unlike the other
        /// writers here, it does not call TryAcquireDefault first.
        /// </summary>
        [CommandModule.Command("increment-dxvhost-sequence-number")]
        private void IncrementSequenceNumber(ClusterCommand command)
        {
            using (var sink = GetContext())
            {
                var document = new XmlDocument();
                sink.A(document);
                Store(sink, document, "seq", true, null);
            }

            command.A(0, new[] { "Configuration updated" });
        }

        /// <summary>
        /// Releases this module's locks before handing the command and context to Dispatch. The
        /// target argument is not used.
        /// </summary>
        [CommandModule.Command("test-smtp")]
        private void TestSmtp(ClusterCommand command, string target, CommandContext context)
        {
            ((CommandModule)this).ReleaseLocks();
            Dispatch(command, context, null);
        }

        /// <summary>
        /// Returns the vhost XML. A null context gets the full document from GetDocument, and any
        /// other context gets the view that manager.a writes for it. If writing throws, an "rss"
        /// element with version "2.0" and an empty "vhosts" child is written instead, and the
        /// command still reports status 0.
        /// </summary>
        [CommandModule.ClientCommand("get-vhosts")]
        private void GetVhosts(ClusterCommand command, CommandContext context)
        {
            using (var writer = new Utf8StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    try
                    {
                        if (context == null)
                        {
                            var document = GetDocument();
                            document.WriteTo(xml);
                        }
                        else
                        {
                            ClusterManager manager = GetAccessChecker();
                            manager.a(xml, context);
                        }
                    }
                    catch
                    {
                        xml.WriteStartElement("rss");
                        xml.WriteAttributeString("version", "2.0");
                        xml.WriteElementString("vhosts", "");
                        xml.WriteEndElement();
                    }
                }

                command.A(0, new[] { writer.ToString() });
            }
        }

        [CommandModule.ClientCommand("get-vhost")]
        private void GetVhost(ClusterCommand command, CommandContext context)
        {
            // The vhost name must be present and non-empty. It is upper-cased for the lookup.
            if (command.ann.d().Count < 1 || string.IsNullOrEmpty(command.ann.d()[0])) throw new CommandException("Invalid parameters");

            string vhostName = command.ann.d()[0].ToUpper();

            using (var writer = new Utf8StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    var manager = GetAccessChecker();
                    ClusterManager.VirtualHost vhost;
                    if (manager.A(vhostName, out vhost))
                    {
                        // CheckPrivilege on the vhost with AccessFlags.a runs before anything is
                        // written. An unknown vhost produces an empty "NA" element instead.
                        CheckPrivilege(vhost, context, AccessFlags.a, manager);
                        manager.A(xml, vhost, context);
                    }
                    else xml.WriteElementString("NA", "");
                }

                command.A(0, new[] { writer.ToString() });
            }
        }

        [CommandModule.ClientCommand("get-contacts")]
        private void GetContacts(ClusterCommand command, CommandContext context)
        {
            var manager = GetAccessChecker();
            // Reading contacts requires AccessFlags.a on the "contacts" object. The same pattern
            // guards policies, credentials, authenticators and global settings.
            CheckAccess("contacts", context, AccessFlags.a, manager);

            using (var writer = new Utf8StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    manager.B(xml, context);
                }
                command.A(0, new[] { writer.ToString() });
            }
        }

        [CommandModule.ClientCommand("get-policies")]
        private void GetPolicies(ClusterCommand command, CommandContext context)
        {
            var manager = GetAccessChecker();
            CheckAccess("policies", context, AccessFlags.a, manager);

            using (var writer = new Utf8StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    manager.b(xml, context);
                }
                command.A(0, new[] { writer.ToString() });
            }
        }

        [CommandModule.ClientCommand("get-policy")]
        private void GetPolicy(ClusterCommand command, CommandContext context)
        {
            if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");

            string id = command.ann.d()[0].ToUpper();
            var manager = GetAccessChecker();

            using (var writer = new Utf8StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    // The id is upper-cased to match the stored form. CheckPrivilege runs on the
                    // found policy, and an unknown id gives "NA".
                    ClusterManager.ResourceFilter policy = manager.e(id);
                    if (policy != null)
                    {
                        CheckPrivilege(policy, context, AccessFlags.a, manager);
                        manager.A(xml, policy, context);
                    }
                    else xml.WriteElementString("NA", "");
                }

                command.A(0, new[] { writer.ToString() });
            }
        }

        [CommandModule.ClientCommand("")]
        private void GetSmtp(ClusterCommand command, CommandContext context)
        {
            var manager = GetAccessChecker();

            using (var writer = new Utf8StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    // With bot null, an empty "smtp" element is returned, and no access check is
                    // made in this method.
                    if (manager.bot != null) manager.c(xml, context);
                    else xml.WriteElementString("smtp", "");
                }

                command.A(0, new[] { writer.ToString() });
            }
        }

        [CommandModule.ClientCommand("get-cred")]
        private void GetCredentials(ClusterCommand command, CommandContext context)
        {
            var manager = GetAccessChecker();
            CheckAccess("credentials", context, AccessFlags.a, manager);

            using (var writer = new Utf8StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    manager.D(xml, context);
                }
                command.A(0, new[] { writer.ToString() });
            }
        }

        [CommandModule.ClientCommand("get-globalsettings")]
        private void GetGlobalSettings(ClusterCommand command, CommandContext context)
        {
            var manager = GetAccessChecker();
            CheckAccess("globalsettings", context, AccessFlags.a, manager);

            // Starts from a copy of manager.bom so the overrides below do not touch the manager's
            // own dictionary.
            var settings = new Dictionary<string, string>(manager.bom);
            var sources = new List<Tuple<string, Dictionary<string, string>>>();

            ClusterMembers members = TryAcquireDefault();
            // The cluster members' alj settings are added as the "cluster" source only when
            // TryAcquireDefault returns members.
            if (members != null)
                sources.Add(new Tuple<string, Dictionary<string, string>>("cluster", members.alj));

            // The sources list is handed to ExtensionLoader.F().A together with ActionBinding.d
            // before it is read.
            ExtensionLoader.F().A<ActionBinding>(ActionBinding.d, new object[] { sources });

            // A source counts only if the caller has AccessFlags.a on its name, and each of its
            // settings only if manager.A allows its key. Later sources overwrite earlier values.
            // Example: bom "x"="1" and a visible cluster "x"="2" give "2".
            foreach (var source in sources)
                if (manager.a(source.Item1, context, AccessFlags.a))
                    foreach (var setting in source.Item2)
                        if (manager.A(setting.Key, context))
                            settings[setting.Key] = setting.Value;

            using (var writer = new Utf8StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    xml.WriteStartElement("globalsettings");
                    foreach (var setting in settings)
                    {
                        xml.WriteStartElement("setting");
                        xml.WriteAttributeString("name", setting.Key);
                        xml.WriteAttributeString("value", setting.Value);
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                command.A(0, new[] { writer.ToString() });
            }
        }

        /// <summary>
        /// Collects the ConfigSetting lists from ClusterManager.bod and ClusterMembers.ale. The
        /// sources list is handed to ExtensionLoader.F().A with ActionBinding.D, and then every
        /// list in it is flattened into settingDefinitions and indexed. Dictionary.Add throws on a
        /// repeated key, so a duplicate but or lower-cased buu stops construction.
        /// </summary>
        private void LoadSettingDefinitions()
        {
            var sources = new List<IEnumerable<ConfigSetting>>() { ClusterManager.bod, ClusterMembers.ale };
            ExtensionLoader.F().A<ActionBinding>(ActionBinding.D, new object[] { sources });
            var definitions = new List<ConfigSetting>();
            foreach (var source in sources) definitions.AddRange(source);
            settingDefinitions = definitions.ToArray();

            settingOwners = new Dictionary<string, string>();
            settingAliases = new Dictionary<string, string>();
            foreach (var definition in settingDefinitions)
            {
                // Definitions with E = "dxvhost" get no owner entry and take HandleGlobalSetting's
                // default path. They still get an alias entry.
                if (definition.E != "dxvhost") settingOwners.Add(definition.but, definition.E);
                settingAliases.Add(definition.buu.ToLower(), definition.but);
            }
        }

        [CommandModule.ClientCommand("list-globalsettings")]
        [CommandModule.ClientCommand("list-globalsettings-xml")]
        private void ListGlobalSettings(ClusterCommand command, CommandContext context)
        {
            // Requires AccessFlags.a on "globalsettings". The "-xml" suffix of the command name
            // picks ConfigSetting.A over ConfigSetting.a, and both get the same arguments.
            ScheduleCommand("globalsettings", command, context, AccessFlags.a, null);

            bool asXml = command.ann.c().EndsWith("-xml");
            string result;
            if (asXml) result = ConfigSetting.A(settingDefinitions, true, true, ClusterXml.d(), ClusterXml.D());
            else result = ConfigSetting.a(settingDefinitions, true, true, ClusterXml.d(), ClusterXml.D());

            command.A(0, new[] { result });
        }

        [CommandModule.ClientCommand("get-cluster-nodes")]
        private void GetClusterNodes(ClusterCommand command, CommandContext context)
        {
            bool includeDetails = true;
            bool includeSettings = true;
            // A null context gets full output. Otherwise AccessFlags.a on "cluster" is required,
            // AccessFlags.B adds the details, and the settings are included only with
            // AccessFlags.a on "globalsettings".
            if (context != null)
            {
                var manager = GetAccessChecker();
                var access = manager.A("cluster", context, AccessFlags.B | AccessFlags.a);
                if (!access.HasFlag(AccessFlags.a)) throw new UnauthorizedAccessException();
                includeDetails = access.HasFlag(AccessFlags.B);
                includeSettings = manager.a("globalsettings", context, AccessFlags.a);
            }

            using (var writer = new Utf8StringWriter())
            {
                var document = ClusterXml.A(includeDetails, includeSettings);
                using (var xml = XmlWriter.Create(writer))
                {
                    // WriteContentTo writes the document's children without the XmlDocument node
                    // itself.
                    document.WriteContentTo(xml);
                }
                command.A(0, new[] { writer.ToString() });
            }
        }

        [CommandModule.ClientCommand("get-counters")]
        private void GetCounters(ClusterCommand command, CommandContext context)
        {
            command.A(0, new[] { ClusterManager.C() });
        }

        [CommandModule.ClientCommand("test-acl")]
        private void TestAcl(ClusterCommand command, CommandContext context)
        {
            // Reports the access a principal has on a path. Without d()[1], the caller's own
            // context is tested. An empty d()[1] tests a context with no user and no groups.
            // Otherwise the value is parsed into a user or a group. Testing someone else first
            // needs AccessFlags.a on the path for the caller.
            if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");

            var manager = GetAccessChecker();
            string path = command.ann.d()[0];

            CommandContext testContext = context;
            if (command.ann.d().Count > 1)
            {
                string principal = command.ann.d()[1];
                if (string.IsNullOrEmpty(principal)) testContext = new CommandContext(null, null);
                else
                {
                    string name;
                    bool isGroup;
                    if (!CommandContext.A(principal, out name, out isGroup)) throw new CommandException("Invalid parameters");
                    // A group is tested through a context with an empty user name and that one
                    // group. A user is tested through a context with no groups.
                    testContext = isGroup ? new CommandContext("", new[] { name }) : new CommandContext(name, null);
                }
                CheckAccess(path, context, AccessFlags.a, manager);
            }

            // The access found for AccessFlags.c is returned as text through AccessEntry.a.
            var access = manager.A(path, testContext, AccessFlags.c);
            command.A(0, new[] { AccessEntry.a(access) });
        }

        [CommandModule.ClientCommand("get-authenticators")]
        private void GetAuthenticators(ClusterCommand command, CommandContext context)
        {
            var manager = GetAccessChecker();
            CheckAccess("authenticators", context, AccessFlags.a, manager);

            using (var writer = new Utf8StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    manager.C(xml, context);
                }
                command.A(0, new[] { writer.ToString() });
            }
        }

        /// <summary>
        /// Writes a "results" element with one child per name, each holding a name attribute.
        /// Example: ["a", "b"] with "user" gives two user children. A null list gives an empty
        /// "results".
        /// </summary>
        private string FormatNames(IEnumerable<string> names, string elementName)
        {
            using (var writer = new Utf8StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    xml.WriteStartElement("results");
                    if (names != null)
                    {
                        foreach (string name in names)
                        {
                            xml.WriteStartElement(elementName);
                            xml.WriteAttributeString("name", name);
                            xml.WriteEndElement();
                        }
                    }
                    xml.WriteEndElement();
                }

                return writer.ToString();
            }
        }

        /// <summary>
        /// Writes a "results" element holding one element for the account and a child for each
        /// entry of its Groups. The callers swap the element names, so a group lookup lists "user"
        /// children. A null account gives an empty "results".
        /// </summary>
        private string FormatAccount(AccountInfo account, string elementName, string memberElementName)
        {
            using (var writer = new Utf8StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    xml.WriteStartElement("results");
                    if (account != null)
                    {
                        xml.WriteStartElement(elementName);
                        xml.WriteAttributeString("name", account.Name);
                        foreach (string member in account.Groups)
                        {
                            xml.WriteStartElement(memberElementName);
                            xml.WriteAttributeString("name", member);
                            xml.WriteEndElement();
                        }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }

                return writer.ToString();
            }
        }

        [CommandModule.ClientCommand("get-authenticator-users")]
        [CommandModule.ClientCommand("get-authenticator-groups")]
        [CommandModule.ClientCommand("get-authenticator-user")]
        [CommandModule.ClientCommand("get-authenticator-group")]
        private void GetAuthenticatorInfo(ClusterCommand command, CommandContext context)
        {
            // Needs the authenticator name at position 0. An optional filter or account name at
            // position 1 is passed to the reader, or null when absent.
            if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");

            IDisposable disposable = null;
            try
            {
                string name = command.ann.d()[0];
                IConfigReader reader = null;

                var manager = GetAccessChecker();
                ClusterManager.AuthenticatorConfig authenticator;
                // The authenticator must be configured, and AccessFlags.B on it is required before
                // any reader is used.
                if (!manager.A(name, out authenticator)) throw new CommandException("Authenticator is not configured");
                CheckPrivilege(authenticator, context, AccessFlags.B, manager);

                // A reader returned by ClusterXml.A is used as is. Only a reader built here by
                // AuthenticatorFactory.Create is disposed in the finally block.
                reader = ClusterXml.A(name);
                if (reader == null)
                {
                    reader = AuthenticatorFactory.Create(authenticator);
                    disposable = reader;
                }

                string filter = command.ann.d().Count > 1 ? command.ann.d()[1] : null;
                // Each command name maps to one reader call: users to ListUsers, groups to
                // ListGroups, user to GetUser and group to LookupUser. The result is formatted
                // with FormatNames or FormatAccount.
                switch (command.ann.c())
                {
                    case "get-authenticator-users":
                        command.A(0, new[] { FormatNames(reader.ListUsers(filter), "user") });
                        break;

                    case "get-authenticator-groups":
                        command.A(0, new[] { FormatNames(reader.ListGroups(filter), "group") });
                        break;

                    case "get-authenticator-user":
                        command.A(0, new[] { FormatAccount(reader.GetUser(filter), "user", "group") });
                        break;

                    case "get-authenticator-group":
                        command.A(0, new[] { FormatAccount(reader.LookupUser(filter), "group", "user") });
                        break;

                    default:
                        throw new Exception("Internal command unrecognized");
                }
            }
            finally
            {
                if (disposable != null) disposable.Dispose();
            }
        }

        [CommandModule.ClientCommand("get-os", TargetNameParameter = 0)]
        private void GetOs(ClusterCommand command, CommandContext context)
        {
            // Returns ArgumentParser.xk upper-cased. TargetNameParameter = 0 on the attribute
            // points at position 0 of the message.
            command.A(0, new[] { ArgumentParser.xk.ToUpper() });
        }

        /// <summary>
        /// Validates the add or update request against the manager it receives, and only then
        /// issues the original message as a node through the issuer. A failed check throws before
        /// the node is added. The vhost and app arguments are not used.
        /// </summary>
        private void OnPolicyFinished(CommandGroup group, ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource app, DependentCommandIssuer issuer)
        {
            ValidatePolicy(group, manager);
            issuer.AddCommand(CreateNodeFromMessage(group), null);
        }

        /// <summary>
        /// One witness parsed by SetWitness. Password is null when its field is missing or empty,
        /// which is how it is compared with stored elements whose password attribute is empty.
        /// </summary>
        private class WitnessEntry
        {
            public string Path;
            public string User;
            public string Password;
        }
    }
}
