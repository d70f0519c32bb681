/*
 * Serves docker commands for the cluster and tracks whether the images that resources depend on
 * exist on this node. Coordinator commands send get-docker-images to nodes from QueryVhostsFor or
 * CreateTaskFromRequest. The client command GetDockerImages writes a <dockers> list with name,
 * tag, id and created attributes, which ParseDockerList and FindBestImage read back. The
 * vhost-scoped handlers keep only images whose id every replying node reported, then resolve a
 * requested image to a name@id form. Lock changes arriving through IRuleSet.A update imageNames
 * under syncLock and trigger RefreshImagePresence, which compares those names with the local
 * engine's list and reports each one as present or missing; OnRecheckTimer repeats this every
 * recheckDelay milliseconds, a value set by LoadSettings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Runtime.CompilerServices;

using Policy;

using AuthServices;

using ClusterManagement;

using Commands;

using Cluster;

using Hashing;

namespace DockerPlugin
{
    class DockerCommands : VirtualHostAppBase, IRuleSet
    {

        // The first version of DxL that supports docker.
        public static readonly Version ProtocolVersion = new Version(17, 0);

        /// <summary>
        /// Indicates whether the license permits the use of the docker feature.
        /// </summary>
        private bool isLicensed = false;

        /// <summary>
        /// The list of image names relevant currently on this node.
        /// </summary>
        private HashSet<string> imageNames = new HashSet<string>();

        /// <summary>
        /// The images currently reported as missing on this node.
        /// </summary>
        private HashSet<string> missingImages = new HashSet<string>();

        /// <summary>
        /// Work item used to update image presence.
        /// </summary>
        private RetryTimer recheckTimer = new RetryTimer();

        /// <summary>
        /// The delay time between missing image recheck.
        /// </summary>
        private int recheckDelay = 0;

        /// <summary>
        /// Set returned by IRuleSet.A(); it holds only "dck", the same kind that BuildPolicies and
        /// RefreshImagePresence use for image entries.
        /// </summary>
        private static readonly HashSet<string> lockKinds = new HashSet<string>() { "dck" };

        public DockerCommands(ClusterCommandProcessor p): base(p, UnitState.c)
        {
            supportsRehost = true;
            version2 = ProtocolVersion;
            base.FindLocalCommand("Container");

            Aliases = new string[] { "set-docker-image" };
            imageNames = new HashSet<string>();
            missingImages = new HashSet<string>();
            recheckTimer = new RetryTimer();
            // OnRecheckTimer becomes the timer's callback through a PumpCallback, and
            // OnRecheckTimer later passes this same timer back to NodeName().A, so the periodic
            // check always runs on this one timer object.
            recheckTimer.A = new ProcessDispatcher.PumpCallback(OnRecheckTimer);
        }

        /// <summary>
        /// Fills a PluginInfo only when the message's d() list has at least two entries,
        /// upper-casing the first into Name and the second into Title; with fewer entries the empty
        /// PluginInfo is returned. Commands that match no case keep only these common fields, with
        /// IsHidden set to true.
        /// </summary>
        protected override PluginInfo CreateResult(CommandMessage p, bool r = false)
        {
            PluginInfo s = new PluginInfo();
            if (p.d().Count > 1)
            {
                s.Name = p.d()[0].ToUpper();
                s.Title = p.d()[1].ToUpper();
                s.Identifier = FindClientCommand(s.Title);
                s.Source = CurrentApplication();
                s.IsHidden = true;

                switch (p.c())
                {
                    case "add-docker":
                        s.IsTrusted = true;
                        s.AssemblyVersion = version2;
                        s.IsBuiltIn = true;
                        s.InputFormat = AccessFlags.C;
                        // Only add-docker gets ResolveDockerImage as its OnFinished step and the
                        // ProtocolVersion value held in version2.
                        s.OnFinished = ResolveDockerImage;
                        break;

                    case "remove-docker":
                        s.IsBuiltIn = true;
                        s.InputFormat = AccessFlags.C;
                        s.OutputFormat = AccessFlags.E;
                        break;

                    case "start-docker":
                        s.IsBuiltIn = true;
                        s.OutputFormat = AccessFlags.b;
                        break;

                    case "stop-docker":
                        s.IsBuiltIn = true;
                        // stop-docker is the only case that clears IsHidden, and it also sets
                        // IsVisible to false.
                        s.IsHidden = false;
                        s.IsVisible = false;
                        s.OutputFormat = AccessFlags.b;
                        break;
                }
            }
            return s;
        }

        /// <summary>
        /// Replies with the images whose id appears in every node reply for one vhost. The vhost
        /// name is the first d() entry, upper-cased before lookup; an unknown name throws before
        /// any task is created.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("vhost-get-docker-images")]
        void GetVhostDockerImages(CommandGroup p)
        {
            ClusterCommand r = p.Connection;
            CommandJob s = null;
            try
            {
                string t = r.ann.d()[0].ToUpper();
                ClusterManager u = GetAccessChecker();
                ClusterManager.VirtualHost v;
                if (!u.A(t, out v))
                    throw new CommandException($"Unknown vhost {t}");

                ScheduleMessage(v, p, AccessFlags.c, u, false);

                List<PluginManifest> w = QueryVhostsFor(p, u, v);
                CommandMessage x = new CommandMessage();
                x.A("get-docker-images");

                s = CreateTask(x, 0, w, null);
                Delete(s);
                s.A(-1);

                Schedule(s, "Failed to query available docker images");

                Dictionary<string, XmlNode> y = null;

                // Each non-null reply in agd is parsed. The first becomes the running set and
                // later replies prune it. Example: replies with ids {a, b} and {b, c} leave only
                // b, and b's XML node comes from the first reply.
                foreach (CommandMessage ac in s.agd.Values)
                {
                    if (ac == null)
                        continue;

                    Dictionary<string, XmlNode> ad = ParseDockerList(ac.d()[0]);
                    if (y == null)
                        y = ad;
                    else
                    {
                        bool ae = true;
                        // Enumeration restarts after every removal because a Dictionary cannot
                        // change while its Keys are being enumerated; the loop ends after a full
                        // pass that removes nothing.
                        while (ae)
                        {
                            ae = false;
                            foreach (string ai in y.Keys)
                            {
                                if (!ad.ContainsKey(ai))
                                {
                                    y.Remove(ai);
                                    ae = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // With no non-null replies the answer is an empty <dockers/> element, not an
                // error, unlike ResolveDockerImage and SetDockerImage.
                if (y == null)
                    y = new Dictionary<string, XmlNode>();

                StringBuilder z = new StringBuilder();
                using (XmlWriter am = XmlWriter.Create(z))
                {

                    am.WriteStartElement("dockers");

                    foreach (XmlNode ao in y.Values)
                    {
                        am.WriteStartElement("docker");

                        // Every attribute of the stored node is copied, so the reply carries the
                        // name, tag, id and created values sent by the first reporting node.
                        foreach (XmlAttribute aq in ao.Attributes)
                            am.WriteAttributeString(aq.Name, aq.Value);

                        am.WriteEndElement();
                    }

                    am.WriteEndElement();
                }

                r.A(0, z.ToString());
            }
            catch (Exception)
            {
                // On any failure, A(-1) is called on the task if it was created, and the same
                // exception is then rethrown unchanged.
                if (s != null)
                    s.A(-1);

                throw;
            }
        }

        /// <summary>
        /// Given a list of dockers in XML format, filter a dictionary of
        /// docker nodes keyed on the docker id.
        /// </summary>
        private static Dictionary<string, XmlNode> ParseDockerList(string p)
        {
            // Keys compare case-insensitively under the current culture, so ids that differ only
            // in case collapse to the first one read. Only docker elements directly under the root
            // element are read.
            Dictionary<string, XmlNode> r = new Dictionary<string, XmlNode>(StringComparer.CurrentCultureIgnoreCase);
            XmlDocument s = new XmlDocument();
            s.LoadXml(p);

            foreach (XmlNode u in s.DocumentElement.SelectNodes("docker"))
            {
                string v = u.Attributes["id"].Value;

                if (!r.ContainsKey(v))
                    r.Add(v, u);
            }

            return r;
        }

        /// <summary>
        /// Runs as the add-docker OnFinished step. It rewrites the command's single -image| entry
        /// to a resolved name@id form when needed, then adds the node built from the group to u.
        /// Any exception skips the AddCommand call.
        /// </summary>
        private void ResolveDockerImage(CommandGroup p, ClusterManager r, ClusterManager.VirtualHost s, ClusterManager.Resource t, DependentCommandIssuer u)
        {
            ClusterCommand v = p.Connection;
            CommandJob w = null;
            try
            {
                List<PluginManifest> x = QueryVhostsFor(p, r, s);

                // Exactly one entry starting with -image| is required. If none exists, error 1 is
                // raised; if FindLastIndex finds a second match at a different index, error 1 is
                // raised as well.
                int y = v.ann.d().FindIndex(h => h.StartsWith("-image|"));
                if (y < 0)
                    throw new CommandException(1, "The 'image' parameter was not found.");

                if (v.ann.d().FindLastIndex(h => h.StartsWith("-image|")) != y)
                    throw new CommandException(1, "Only one `image` parameter can be specified.");

                // The value is the second '|'-separated field, URL-decoded. Example:
                // -image|web%3Alatest decodes to web:latest.
                string z = WebUtility.UrlDecode(v.ann.d()[y].Split('|')[1]);

                // A value that already contains '@' counts as resolved and passes on unchanged,
                // with no node query.
                if (!z.Contains('@'))
                {
                    CommandMessage ad = new CommandMessage();
                    ad.A("get-docker-images");

                    w = CreateTask(ad, 0, x, null);
                    Delete(w);
                    w.A(-1);

                    Schedule(w, "Failed to query available docker images");

                    Dictionary<string, XmlNode> ae = null;

                    foreach (CommandMessage ah in w.agd.Values)
                    {
                        if (ah == null)
                            continue;

                        Dictionary<string, XmlNode> ai = ParseDockerList(ah.d()[0]);
                        if (ae == null)
                            ae = ai;
                        else
                            ae = ae.Keys.Intersect(ai.Keys).ToDictionary(k => k, k => ae[k]);

                    }

                    // ae is null only when no reply was usable. An empty intersection instead
                    // reaches FindBestImage, which returns empty and leads to error 5.
                    if (ae == null)
                        throw new CommandException(4, "No common docker images found across nodes");

                    string af = FindBestImage(z, ae.Values.ToList());
                    if (string.IsNullOrEmpty(af))
                        throw new CommandException(5, $"{z} image does not exist on all nodes");

                    // Example: web:latest matching an image named web with tag latest becomes
                    // -image|web@ followed by that image's 12-character id slice and |false.
                    v.ann.d()[y] = $"-image|{af}|false";
                }
            }
            catch (Exception)
            {
                if (w != null)
                    w.A(-1);

                throw;
            }

            u.AddCommand(CreateNodeFromMessage(p), null);
        }

        /// <summary>
        /// Find best matching image in list of docker images.
        /// </summary>
        /// <param name="p">Docker image</param>
        /// <param name="r">Collection of the available docker nodes.</param>
        private string FindBestImage(string p, List<XmlNode> r)
        {
            // Each candidate becomes a tuple of (name, id slice, tag, created). The id slice is
            // the 12 characters starting at index 7 of the id attribute. created is parsed with
            // DateTime.Parse from the text that GetDockerImages wrote with ToString.
            List<Tuple<string, string, string, DateTime>> s = new List<Tuple<string, string, string, DateTime>>();

            foreach (XmlElement u in r)
                s.Add(new Tuple<string, string, string, DateTime>(u.GetAttribute("name"), u.GetAttribute("id").Substring(7, 12), u.GetAttribute("tag"), DateTime.Parse(u.GetAttribute("created"))));

            // Candidates are tried with tags in descending string order, with ties broken by the
            // oldest created first; the first match wins. Example: for p = web with tags v2 and
            // latest, v2 sorts first, so web@ plus v2's id slice is returned.
            foreach (var w in s.OrderByDescending((h) => h.Item3).ThenBy((h) => h.Item4).ToList())
            {
                // Check if repository or image ID matches.
                if (w.Item1.Equals(p, StringComparison.OrdinalIgnoreCase) || w.Item2.Equals(p, StringComparison.OrdinalIgnoreCase) || (w.Item1 + ":" + w.Item3).Equals(p, StringComparison.OrdinalIgnoreCase))
                    return string.Format("{0}@{1}", w.Item1, w.Item2);
            }
            // An empty string means no candidate matched; each caller turns this into a
            // CommandException.
            return string.Empty;
        }

        /// <summary>
        /// Changes the image of one docker resource in a vhost. The requested image is resolved
        /// against the images every node reports, and set-docker-image is sent; on failure a second
        /// set-docker-image puts back the container's bsg value. At least three d() entries are
        /// required: vhost, docker name and image.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("vhost-set-docker-image")]
        void SetDockerImage(CommandGroup p)
        {
            ClusterCommand r = p.Connection;
            if (r.ann.d().Count < 3)
                throw new CommandException("Invalid parameters");

            CommandJob s = null;
            CommandJob t = null;

            try
            {
                string v = r.ann.d()[0].ToUpper();
                string w = r.ann.d()[1].ToUpper();
                string x = r.ann.d()[2];
                ClusterManager y = GetAccessChecker();

                List<PluginManifest> z = QueryVhosts(p.Context);
                ClusterManager.VirtualHost aa;

                if (!y.A(v, out aa))
                    throw new CommandException("Unknown vhost {0}", v);

                ClusterManager.Resource ab;
                if (!aa.A(CurrentApplication(), w, out ab))
                    throw new CommandException("Unknown docker {0}", w);

                ScheduleMessage((AuthenticatorEntry)ab, p, AccessFlags.D, y, false);

                List<PluginManifest> ac = QueryVhostsFor(p, y, aa);
                CommandMessage ad = new CommandMessage();
                ad.A("get-docker-images");

                s = CreateTask(ad, 0, ac, null);
                Delete(s);
                s.A(-1);

                Schedule(s, "Failed to query available docker images");

                Dictionary<string, XmlNode> ae = null;

                foreach (CommandMessage al in s.agd.Values)
                {
                    if (al == null)
                        continue;

                    Dictionary<string, XmlNode> am = ParseDockerList(al.d()[0]);
                    if (ae == null)
                        ae = am;
                    else
                    {
                        bool an = true;
                        while (an)
                        {
                            an = false;
                            foreach (string ar in ae.Keys)
                            {
                                if (!am.ContainsKey(ar))
                                {
                                    ae.Remove(ar);
                                    an = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (ae == null)
                    throw new CommandException(4, "No common docker images found across nodes.");

                // Without '@', the whole text is matched as a name, an id slice or name:tag. With
                // '@', only the second '@'-separated part is matched. Example: web@abc123def456
                // resolves through the id slice abc123def456.
                string[] af = x.Split('@');

                if (af.Length < 2)
                {
                    string aw = FindBestImage(af[0], ae.Values.ToList());
                    if (string.IsNullOrEmpty(aw))
                        throw new CommandException(5, af[0] + " image does not exist on all nodes.");

                    // The resolved name@id replaces the third entry in place, so the forwarded
                    // message and any later read of r.ann.d() both see the resolved value.
                    r.ann.d()[2] = aw;
                }
                else
                {
                    string ay = FindBestImage(af[1], ae.Values.ToList());
                    if (string.IsNullOrEmpty(ay))
                        throw new CommandException(6, af[1] + " imageid does not exist on all nodes.");

                    r.ann.d()[2] = ay;
                }

                p.Context.a = "user-initiated set docker image";
                p.Context.B = "user";

                // The same constant is passed to Assign and to both CreateTask calls.
                const int ag = 1;
                CommandMessage ah = new CommandMessage();
                ah.A("set-docker-image");
                ah.d().AddRange(r.ann.d());

                Assign(r, ah, z, ag);

                s = CreateTask(ah, ag, z, r);
                Delete(s);
                s.A(-1);
                // A true result from s.B() is handled as a failed set: warning 3150 is logged and
                // an undo message is sent to the same nodes.
                if (s.B())
                {
                    LogWarningWithSource(3150, string.Format("vhost={0},docker={1}", v, w), "Coordinator: Set image ({0}) of docker {1} failed", x, w);

                    p.Context.a = "system-initiated undo set docker image";
                    p.Context.B = "system";
                    // The undo reuses ah with only the vhost, the docker name and the bsg value
                    // read from the resource before the change.
                    ah.d().Clear();
                    ah.d().Add(r.ann.d()[0]);
                    ah.d().Add(r.ann.d()[1]);
                    ah.d().Add(((ClusterManager.DockerContainer)ab).bsg);
                    t = CreateTask(ah, ag, z, r);
                    Delete(t);
                    t.A(-1);
                    if (t.B())
                    {
                        LogWarningWithSource(3150, string.Format("vhost={0},docker={1}", v, w), "Coordinator: Set image ({0}) of docker {1} failed", ((ClusterManager.DockerContainer)ab).bsg, w);
                        // Both failure paths reply with code 1; only the text shows whether the
                        // undo also failed.
                        r.A(1, "Undo set docker image failed");
                    }
                    else
                        r.A(1, "Set docker image failed");
                    return;
                }
                r.A(0, "Set docker image complete");
            }
            catch
            {
                if (s != null)
                    s.A(-1);
                if (t != null)
                    t.A(-1);

                throw;
            }
        }

        /// <summary>
        /// Returns each node's own image list without intersecting. &lt;nodes&gt; holds one
        /// &lt;node&gt; per non-null reply, named by its agd key. Access is checked through
        /// ScheduleVhostCommand with an empty vhost name before the task is created.
        /// </summary>
        [ClusterCommandProcessor.ComponentBase.Command("cluster-get-docker-images")]
        void GetClusterDockerImages(CommandGroup p)
        {
            ClusterCommand r = p.Connection;
            CommandJob s = null;

            // The request starts before the try, so a failure there skips the cleanup in the catch.
            StartRequest(p);

            try
            {
                ClusterManager t = GetAccessChecker();
                ScheduleVhostCommand("", p, AccessFlags.c, t);

                CommandMessage ac = new CommandMessage();
                ac.A("get-docker-images");

                s = CreateTaskFromRequest(ac, -1, p.Context);
                Delete(s);
                s.A(-1);

                StringBuilder ad = new StringBuilder();

                using (XmlWriter ae = XmlWriter.Create(ad))
                {
                    ae.WriteStartElement("nodes");
                    foreach (KeyValuePair<string, CommandMessage> af in s.agd)
                    {
                        CommandMessage ah = af.Value;
                        if (ah == null)
                            continue;

                        ae.WriteStartElement("node");

                        ae.WriteAttributeString("name", af.Key);

                        // Only a reply whose D() is 0 is parsed; any other reply leaves its <node>
                        // element empty instead of failing the whole command.
                        if (ah.D() == 0)
                        {
                            Dictionary<string, XmlNode> ai = ParseDockerList(ah.d()[0]);

                            foreach (XmlNode ak in ai.Values)
                            {
                                ae.WriteStartElement("docker");

                                foreach (XmlAttribute aj in ak.Attributes)
                                    ae.WriteAttributeString(aj.Name, aj.Value);

                                ae.WriteEndElement();
                            }
                        }

                        ae.WriteEndElement();
                    }
                    ae.WriteEndElement();
                }

                r.A(0, ad.ToString());
            }
            catch
            {
                if (s != null)
                    s.A(-1);

                throw;
            }
        }

        [CommandModule.Hook(ActionKind.E)]
        void LoadSettings(ClusterManager p)
        {
            int q = 120; // default interval: 2 minutes
            string t;
            int u;

            // Example: timeout.pathrecheck = 30 gives a recheckDelay of 30000. A missing,
            // non-numeric, zero or negative value keeps 120 seconds, which gives 120000.
            if (p.bom.TryGetValue("timeout.pathrecheck", out t) && int.TryParse(t, out u) && u > 0)
                q = u;

            recheckDelay = q * 1000; // convert seconds to milliseconds
        }

        [VirtualHostAppBase.Completion("get-docker-detail")]
        void DockerDetailFailed(ClusterCommand p, Exception r)
        {
            using (StringWriter s = new Utf8StringWriter())
            {
                using (XmlWriter t = XmlWriter.Create(s))
                {
                    t.WriteStartElement("dockerdetail");
                    // Uses the same <dockerdetail><detail> shape that GetDockerDetail produces,
                    // but carries the exception message and replies with code 1.
                    t.WriteElementString("detail", string.Format("Error: {0}", r.Message));
                    t.WriteEndElement();
                }

                p.A(1, s.ToString());
            }
        }

        [VirtualHostAppBase.Handler("get-docker-detail")]
        void GetDockerDetail(ClusterCommand p, CommandContext r, ClusterManager s, ClusterManager.VirtualHost t, ClusterManager.Resource u)
        {
            using (StringWriter v = new Utf8StringWriter())
            {
                using (XmlWriter w = XmlWriter.Create(v))
                {
                    w.WriteStartElement("dockerdetail");

                    // s.A writes into the open dockerdetail element before the active-node check,
                    // so when that check throws, this method sends no reply.
                    s.A(w, u, r);

                    if (t.e() == null)
                        throw new CommandException("Virtual host is not active on any node");

                    w.WriteElementString("detail", DockerEngine.a(((ClusterManager.Item)u).a()));
                    w.WriteEndElement();
                }
                p.A(0, v.ToString());
            }
        }

        [CommandModule.ClientCommand("get-docker-images")]
        void GetDockerImages(ClusterCommand p, CommandContext r)
        {
            string s = string.Empty;
            ScheduleCommand("", p, r, AccessFlags.b, null);

            try
            {
                using (StringWriter t = new Utf8StringWriter())
                {
                    using (XmlWriter u = XmlWriter.Create(t))
                    {
                        // Each image becomes a <docker> element with name, tag, id and created
                        // attributes. id is the key ParseDockerList uses, and FindBestImage takes
                        // 12 characters from index 7 of it, so callers depend on these exact
                        // attribute names.
                        u.WriteStartElement("dockers");

                        foreach (DockerEngine.DockerImageInfo w in DockerEngine.A())
                        {
                            u.WriteStartElement("docker");
                            u.WriteAttributeString("name", w.A);
                            u.WriteAttributeString("tag", w.a);
                            u.WriteAttributeString("id", w.B);
                            u.WriteAttributeString("created", w.bhp.ToString());
                            u.WriteEndElement();
                        }

                        u.WriteEndElement();
                    }
                    s = t.ToString();
                }
            }
            catch (Exception x)
            {
                // Failures reply with code 1 and the exception message. A Win32Exception with
                // native code 2 is replied without logging; every other exception is also logged.
                if (!((x is Win32Exception) && (((Win32Exception)x).NativeErrorCode == 2)))
                    LogException(x);
                s = x.Message;
                p.A(1, s);
                return;
            }

            p.A(0, s);
        }

        /// <summary>
        /// Returns fs kind of mutexes and docker kind of mutexes
        /// </summary>
        protected override IEnumerable<VolumeRef> BuildPolicies(ClusterManager p, ClusterManager.VirtualHost r, ClusterManager.Resource s)
        {
            // Returns at most one dck entry, taken from the container's bsg value, plus one fs
            // entry for each distinct text found before the first ':' of a -v argument in bsi.
            ClusterManager.DockerContainer t = s as ClusterManager.DockerContainer;

            List<VolumeRef> u = new List<VolumeRef>();

            if (!string.IsNullOrEmpty(t.bsg))
                u.Add(new VolumeRef("dck", t.bsg)); // mutex on access and modification of images.

            foreach (Tuple<string, string, bool> x in t.bsi)
            {
                if (x.Item1 == "-v")
                {
                    string z = null;
                    // Splitting with a limit of 2 keeps any later colons in the second part.
                    // Example: /data:/var/lib:ro gives /data. An argument with no colon, or one
                    // that starts with ':', adds nothing.
                    string[] aa = x.Item2.Split(new char[] { ':' }, 2);
                    if (aa.Length > 1)
                        z = aa[0];
                    if (!string.IsNullOrEmpty(z))
                    {
                        VolumeRef ad = new VolumeRef("fs", z); // mutex on the fileshare file structure.
                        // List.Contains compares with VolumeRef's Equals, so repeated mounts of
                        // the same path are added once.
                        if (!u.Contains(ad))
                            u.Add(ad);
                    }
                }
            }

            return u;
        }

        ISet<string> IRuleSet.A()
        {
            return lockKinds;
        }

        void IRuleSet.A(IEnumerable<VolumeRef> p, IEnumerable<VolumeRef> r, bool s)
        {
            // Adds the a value of each entry in p to imageNames and removes the a value of each
            // entry in r, under syncLock. Removals run after additions, so a name that appears in
            // both lists ends up removed.
            lock (syncLock)
            {
                foreach (VolumeRef v in p)
                    imageNames.Add(v.a);
                foreach (VolumeRef x in r)
                    imageNames.Remove(x.a);
            }

            // When s is true the recheck is requested with no delay; otherwise it is requested
            // with 3000 ms.
            ScheduleRecheck(s ? 0 : 3000);
        }

        private void ScheduleRecheck(int p)
        {
            // The timer and delay are handed to NodeName().A only when NodeName().A(recheckTimer)
            // returns true.
            if (NodeName().A(recheckTimer))
                NodeName().A(recheckTimer, p);
        }

        private void OnRecheckTimer(object p)
        {
            try
            {
                RefreshImagePresence();
            }
            catch (Exception r)
            {
                LogException(r);
            }

            // Exceptions from the refresh are logged here, so the following call, which hands the
            // same timer back with recheckDelay, still runs and the periodic check continues.
            NodeName().A(recheckTimer, recheckDelay);
        }

        private void RefreshImagePresence()
        {
            // p collects every name, full id and 12-character id slice the engine lists. r
            // collects the presence messages, which are sent only after syncLock is released.
            HashSet<string> p = new HashSet<string>();
            List<Tuple<VolumeRef, bool, string>> r = new List<Tuple<VolumeRef, bool, string>>();

            lock (syncLock)
            {
                // When the feature is unlicensed or no names are tracked, the engine is not
                // queried, p stays empty and every tracked name counts as missing.
                if (isLicensed && (imageNames.Count > 0))
                {
                    // The lock taken by the enclosing lock statement is released while the engine
                    // is queried and re-entered in finally, so the statement's own exit stays
                    // balanced even if the query throws.
                    System.Threading.Monitor.Exit(syncLock);
                    try
                    {
                        try
                        {
                            foreach (DockerEngine.DockerImageInfo s in DockerEngine.A())
                            {
                                p.Add(s.A);
                                p.Add(s.B);
                                p.Add(s.B.Substring(7, 12));
                            }
                        }
                        catch (Exception u)
                        {
                            if (!((u is Win32Exception) && (((Win32Exception)u).NativeErrorCode == 2)))
                                LogException(u);
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Enter(syncLock);
                    }
                }

                HashSet<string> v = new HashSet<string>();
                foreach (string w in imageNames)
                {
                    string[] x = w.Split('@');
                    // A name is missing when neither the name itself nor, for a name@id value, its
                    // id part is in p. Example: web@abc123def456 counts as present if any listed
                    // id has abc123def456 starting at index 7.
                    if (!p.Contains(w) && ((x.Length <= 1) || !p.Contains(x[1])))
                        v.Add(w);
                }

                // After the names that are still missing are removed, missingImages holds the
                // names that were missing on the last pass and are found now; these are reported
                // as present. Each name missing now is reported as missing again on every pass.
                missingImages.ExceptWith(v);
                foreach (string y in missingImages)
                    r.Add(new Tuple<VolumeRef, bool, string>(new VolumeRef("dck", y), true, "Image is present"));

                foreach (string z in v)
                {
                    string aa;
                    if (!isLicensed)
                        aa = "Docker feature not licensed";
                    else
                        aa = string.Format("Missing container image: {0}", z);

                    r.Add(new Tuple<VolumeRef, bool, string>(new VolumeRef("dck", z), false, aa));
                }

                // The new missing set replaces the old one and becomes the baseline for the next
                // pass.
                missingImages = v;
            }

            // Messages are set outside syncLock in the order they were built: recovered names
            // first, then missing names.
            foreach (var ab in r)
                MountTrackerExtensions.SetMountMessage(this, ab.Item1, ab.Item2, ab.Item3);
        }

        public void HandleResourceUpdate(ClusterManager p, ClusterManager.VirtualHost r, HashSet<VolumeRef> s)
        {
        }

        [CommandModule.Hook(ActionBinding.A)]
        void UpdateLicense()
        {
            // RefreshImagePresence reads isLicensed. When it is false, the engine query is skipped
            // and each tracked name is reported with the not-licensed message.
            isLicensed = CanUse("DCK");
        }
    }
}
