/*
 * Handles file share resources for virtual hosts. CreateResult describes the add, remove, start
 * and stop share commands. ConfigureNode pairs add-share with a remove-share message and
 * start-share with a stop-share message. UpdateShare takes a snapshot of the share's current
 * configuration from GetDocument before forwarding update-share, and sends that snapshot as a
 * restore when the update fails. BuildPolicies reports the share as a single "fs" entry, while
 * get-fileshares and is-fileshare answer with an empty list and "false".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Policy;

using AuthServices;

using ClusterManagement;

using Commands;

using Cluster;

using DockerPlugin;

namespace DockerPlugin
{
    class FileShareCommands : VirtualHostAppBase
    {
        public FileShareCommands(ClusterCommandProcessor p): base(p, UnitState.C)
        {
            operationName = "share";

            Aliases = new string[] { "update-share" };
        }

        /// <summary>
        /// Title is the upper-cased second entry up to the first '='. Example: data=/srv gives
        /// DATA, so add-share carrying a definition and the other commands that name only the share
        /// resolve to the same Title.
        /// </summary>
        protected override PluginInfo CreateResult(CommandMessage p, bool r = false)
        {
            PluginInfo s = new PluginInfo();
            if (p.d().Count > 1)
            {
                s.Name = p.d()[0].ToUpper();
                s.Title = p.d()[1].ToUpper().Split('=')[0];
                s.Identifier = FindClientCommand(s.Title);
                s.Source = CurrentApplication();

                switch (p.c())
                {
                    case "add-share":
                        s.IsTrusted = true;
                        s.IsBuiltIn = true;
                        s.InputFormat = AccessFlags.C;
                        break;

                    case "remove-share":
                        s.IsBuiltIn = true;
                        s.InputFormat = AccessFlags.C;
                        s.OutputFormat = AccessFlags.E;
                        break;

                    case "start-share":
                        s.IsBuiltIn = true;
                        s.OutputFormat = AccessFlags.b;
                        break;

                    case "stop-share":
                        s.IsVisible = false;
                        s.IsBuiltIn = true;
                        s.OutputFormat = AccessFlags.b;
                        break;
                }
            }
            return s;
        }

        protected override void ConfigureNode(Job p, ref CommandMessage r, ref bool s)
        {
            switch (p.Message.c())
            {
                case "add-share":
                    // Only an add-share whose second entry contains '=' gets the remove-share
                    // message, built from the vhost entry and the share name before '='; otherwise
                    // r is left as it was passed in.
                    if ((p.Message.d().Count > 1) && p.Message.d()[1].Contains('='))
                    {
                        r = new CommandMessage();
                        r.A("remove-share");
                        r.d().Add(p.Message.d()[0]);
                        r.d().Add(p.Message.d()[1].Split('=')[0]);
                    }
                    break;

                case "start-share":
                    if (p.Message.d().Count > 1)
                    {
                        // start-share also sets s to true and pairs with a stop-share built from
                        // the same two entries.
                        s = true;
                        r = new CommandMessage();
                        r.A("stop-share");
                        r.d().Add(p.Message.d()[0]);
                        r.d().Add(p.Message.d()[1]);
                    }
                    break;

                default:
                    base.ConfigureNode(p, ref r, ref s);
                    break;
            }
        }

        /// <summary>
        /// Requires a vhost and a share name. The share's current configuration is captured before
        /// update-share is sent, so a failed update can be reverted to it.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("update-share")]
        void UpdateShare(CommandGroup p)
        {
            ClusterCommand r = p.Connection;
            if (r.ann.d().Count < 2)
                throw new CommandException("Invalid parameters");

            CommandJob s = null;
            CommandJob t = null;

            try
            {
                string v = r.ann.d()[0].ToUpper();
                string w = r.ann.d()[1].ToUpper();

                SendMessage(p, v, null);

                // A false result from Invoke with the vhost lock keys ends the command here,
                // without a reply from this method.
                if (!Invoke(p, new object[] { LockKeys.A(v, true), LockKeys.F }))
                    return;

                StartRequest(p);

                List<PluginManifest> x = QueryVhosts(p.Context);
                ClusterManager y = GetAccessChecker();
                ClusterManager.VirtualHost z;
                if (!y.A(v, out z))
                    throw new CommandException("Unknown vhost {0}", v);

                ClusterManager.Resource aa;
                if (!z.A(CurrentApplication(), w, out aa))
                    throw new CommandException("Unknown fileshare {0}", w);

                ScheduleMessage((AuthenticatorEntry)aa, p, AccessFlags.C, y, false);

                p.Context.a = "user-initiated update share";
                p.Context.B = "user";

                LogDebugWithSource(3138, p.Context.a, "Coordinator: Executing {0} for {1}", r.ann.c(), v);

                XmlDocument ab = GetDocument();
                // The snapshot is the share node's inner XML and attributes as they stand before
                // the update is forwarded.
                XmlNode ac = ab.DocumentElement.SelectSingleNode("vhosts/vhost[@name=\"" + v + "\"]/fileshare[@name=\"" + w + "\"]");

                string ad = ac.InnerXml;
                // The same path is written with &quot; for its quotes because it is placed inside
                // the select attribute of each instruction.
                string share = $"vhosts/vhost[@name = &quot;{v}&quot;]/fileshare[@name = &quot;{w}&quot;]";
                List<string> ae = new List<string>
            {
                $"<replace-contents select=\"{share}\" >{ad}</replace-contents>"
            };
                // The update writes all of the share's options: those the share lacked are removed again.
                foreach (string option in new[] { "comment", "allowmaximum", "maximumallowed", "cache", "writable" })
                    ae.Add($"<delete-attribute select=\"{share}\" name=\"{option}\" />");
                // Each current attribute is set back with its value escaped for XML; these
                // instructions follow the deletions, so attributes the share had are restored.
                foreach (XmlAttribute attribute in ac.Attributes)
                    ae.Add($"<set-attribute select=\"{share}\" name=\"{attribute.Name}\" value=\"{System.Security.SecurityElement.Escape(attribute.Value)}\" />");

                // The instruction list becomes the message sent as the restore. It is built before
                // the update task runs, so it reflects the unchanged share.
                CommandMessage af = TryAcquireLockSet(ae);

                const int ag = 1;
                CommandMessage ah = new CommandMessage();
                ah.A("update-share");
                ah.d().AddRange(r.ann.d());

                Assign(r, ah, x, ag);

                s = CreateTask(ah, ag, x, r);
                Delete(s);
                s.A(-1);
                // When s.B() is true, the snapshot message is sent to the same nodes with the same
                // constant, and the update task is passed to Queue with the failure text.
                if (s.B())
                {
                    t = CreateTask(af, ag, x, r);
                    Delete(t);
                    t.A(-1);
                    Queue(s, "Update share failed");
                }

                r.A(0, "Update share completed");
            }
            finally
            {
                // The finally block calls A(-1) on each task that was created, whether the command
                // succeeds or fails.
                if (s != null)
                    s.A(-1);
                if (t != null)
                    t.A(-1);
            }
        }

        /// <summary>
        /// Returns a single fs entry from the share's a() value, or an empty list when that value
        /// is null or empty.
        /// </summary>
        protected override IEnumerable<VolumeRef> BuildPolicies(ClusterManager p, ClusterManager.VirtualHost r, ClusterManager.Resource s)
        {
            List<VolumeRef> t = new List<VolumeRef>();

            ClusterManager.FileShare2 u = s as ClusterManager.FileShare2;

            string v = u.a();

            if (!string.IsNullOrEmpty(v))
            {
                VolumeRef x = new VolumeRef("fs", v);
                if (!t.Contains(x))
                    t.Add(x);
            }

            return t;
        }

        [CommandModule.ClientCommand("get-fileshares")]
        void ListFileShares(ClusterCommand p, CommandContext r)
        {
            ScheduleCommand("", p, r, AccessFlags.B, null);

            using (StringWriter s = new Utf8StringWriter())
            {
                using (XmlWriter t = XmlWriter.Create(s))
                {
                    // After the ScheduleCommand check, the reply is code 0 with an empty
                    // fileshares element.
                    t.WriteStartElement("fileshares");
                    t.WriteEndElement();
                }
            p.A(0, s.ToString());
        }
        }

        [CommandModule.ClientCommand("is-fileshare")]
        void IsFileShare(ClusterCommand p, CommandContext r)
        {
            // An empty d() list throws. Otherwise, after ScheduleCommand, the answer is the text
            // false for any name.
            if (p.ann.d().Count < 1)
                throw new CommandException(
                    "Invalid parameters");

            ScheduleCommand("", p, r, AccessFlags.B, null);

            p.A(0, "false");
        }

    }
}
