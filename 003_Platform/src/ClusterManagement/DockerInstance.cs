/*
 * Runs one named Docker container as a cluster-managed instance, using the docker and chcon
 * command-line tools. Its settings come from the instance XML: ReadConfig packs every param
 * element into an encoded string list, and parseDockerParams derives published ports and
 * bind-mount paths from that list. Every start path takes the same steps: remove from the health
 * monitor, stop and remove any container with this name, open the firewall, prepare mount
 * directories, run the container, and add it back to the health monitor. SetImage first writes the
 * new image into the config and then restarts the container the same way. Stop paths do the
 * reverse and close the firewall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using c;
using D;
using Kerberos.Interop;
using Platform.Services;

namespace ClusterManagement
{
    public class DockerInstance : VhostWorkerBase
    {
        /// <summary>
        /// Recomputed by the Name setter as DataRoot combined with the instance name; used only in
        /// log messages.
        /// </summary>
        private string vdiskDir = null;   // VDISK directory
        /// <summary>
        /// Filled from the "image" attribute and replaced by newImage in EditImage; it is the last
        /// argument of docker run and is checked by imageExists.
        /// </summary>
        private string image = null;   // image
        private string imageOs = null;   // image OS
        private string newImage = null;   // new image

        /// <summary>
        /// Name and value are URL-encoded, so a '|' inside either cannot break the split on '|';
        /// values marked encrypted stay encrypted here and are decrypted only where they are used.
        /// </summary>
        private List<string> dockerParams = new List<string>();                     // from XML as ["param|encryptedvalue|encrypted"]
        /// <summary>
        /// Rebuilt by parseDockerParams from -p/--publish entries; expose and unexpose only look at
        /// the first entry.
        /// </summary>
        private List<Tuple<IPEndPoint, string>> exposedPorts =
            new List<Tuple<IPEndPoint, string>>();                         // ports to expose
        /// <summary>
        /// Host-side part of each -v/--volume value, for example "/data/app" from "/data/app:/app".
        /// </summary>
        private List<string> mountPoints = new List<string>();                     // mount points

        /// <summary>
        /// May be replaced by the global property timeout.docker in ReadSettings.
        /// </summary>
        private int dockerTimeout = 5;  // default wait in seconds after starting docker
        public DockerInstance()
            : base("DCK", "docker", ComponentType.vDocker, true, false)
        { }

        public override string Name
        {
            get { return base.Name; }
            // Keeps vdiskDir in step with the name, so log lines show the right directory once a
            // command sets Name.
            set
            {
                base.Name = value;
                vdiskDir = Path.Combine(HostUtilities.DataRoot(), Name);
            }
        }

        public void SetParameters(List<string> pars)
        {
            dockerParams = pars;
        }

        public void SetPendingImage(string img)
        {
            newImage = img;
        }

        /// <summary>
        /// Replaces the raw list only; exposedPorts and mountPoints stay as last parsed, because
        /// only ReadConfig calls parseDockerParams.
        /// </summary>
        protected override void ApplyParameters(IList<string> parameters, IList<byte[]> state)
        {
            SetParameters(new List<string>(parameters));
        }

        public void Sync()
        {
            base.Refresh();
        }

        /// <summary>
        /// If prep refuses, nothing is done. Otherwise any failure is caught, so the instance is
        /// marked with status 99 instead of the exception propagating.
        /// </summary>
        protected override void StartInstance()
        {
            if (!prep("DCK", 0))
                return;
            try
            {
                Progress("Removing app from health monitor", 15, 300);
                HealthMonitorRemove(null);

                LogInfo($"*****Starting Docker virtualization for [{vdiskDir}]*****");

                // Removes any old container with this name first, because docker run --name fails
                // while a container of that name exists, even a stopped one.
                Down();

                if (!vhostMode)
                {
                    expose();

                    makeSELinuxfriendlyMountDirs();
                    Progress("Starting virtualized instance", 60, 0);
                    runCommand();
                    done();
                    // The container gets dockerTimeout seconds to fail, e.g. the default 5 gives a
                    // 5000 ms wait, before its state is checked.
                    Thread.Sleep(dockerTimeout * 1000);

                    // A container that exited during the wait counts as a failed start, and its
                    // docker logs output goes into the error message.
                    if (!getRunning())
                        throw new FormattedException("Docker container exited: {0}", getLog());


                    Progress("Starting health monitor", 15, 300);
                    HealthMonitorAdd(null);
                }
            }
            catch (Exception e)
            {
                Log(e);
                vstatus = 99;
                LogInfo("An error has occurred during virtualization. Docker instance will be marked as down.");
                LogStatus(99, e.Message);
            }
            finally
            {
                done();
                if(!vhostMode) LogInfo($"[{vdiskDir}] Virtualization completed.");
            }

        }

        public void Save()
        {
            base.Persist();
        }

        protected override void StopInstance()
        {
            if (vhostMode)
                return;
            
            LogInfo($"*****Starting Docker devirtualization for [{vdiskDir}]*****");
            Progress("Removing docker instance from health monitor", 15, 300);
            HealthMonitorRemove(null);

            vstatus = Down();
            unexpose();
        }


        /// <summary>
        /// Expects at least three parameters, in order: vhost name, instance name, image reference.
        /// </summary>
        [Command("set-docker-image")]
        internal void SetDockerImage(IList<string> parameters)
        {
            CheckParamLimits(parameters, 3);
            base.SetVhostName(parameters[0]);
            Name = parameters[1];
            SetPendingImage(parameters[2]);

            SetImage();
            LogStatus(GetStatus(), string.Format("SetDockerImage completed with status {0}", GetStatus()));
        }

        /// <summary>
        /// Other nodes only take the config edit. The node running the instance then replaces the
        /// container exactly as StartInstance does, but a failure here sets status 22.
        /// </summary>
        public void SetImage()
        {
            try
            {
                Progress("Updating DxVhost file", 15, 300);
                // EditImage both stores newImage in the config node and sets image, so the
                // runCommand call below already uses the new image.
                Node(ConfigOperations.Edit, new EditCallback(EditImage), true);       // update DxVhost

                LogD(4624, "[{0}] *****Starting Docker Set Image for [{1}] *****", Name, vdiskDir);
                // Non-controller nodes stop after the config edit; done() is called before the
                // early return, and the finally block calls it again.
                if (!isControllerNode)
                {
                    done();
                    LogD(4602, "[{0}] This node does not participate in the virtual host. No additional work needed.", Name);
                    return;
                }

                if (!prep("DCK", 0))
                    return;

                LogInfo($"*****Starting Docker Set Image for [{vdiskDir}]*****");
                Progress("Stopping health monitor", 15, 300);
                HealthMonitorRemove(null);

                Down();

                if (!vhostMode)
                {
                    expose();

                    makeSELinuxfriendlyMountDirs();
                    Progress("Starting docker instance", 60, 0);
                    runCommand();
                    done();
                    Thread.Sleep(dockerTimeout * 1000);

                    if (!getRunning())
                        throw new FormattedException("Docker container exited: {0}", getLog());


                    Progress("Starting health monitor", 15, 300);
                    HealthMonitorAdd(null);
                }
            }
            catch (Exception e)
            {
                Log(e);
                vstatus = 22;
                LogInfo("An error has occurred during set image.");
                LogStatus(22, e.Message);
            }
            finally
            {
                done();
                LogD(4625, "[{0}] [{1}] Set docker image completed.", Name, vdiskDir);
                if (!vhostMode)
                    LogInfo($"[{vdiskDir}] Set docker image completed.");
            }
        }

        public void StartBase()
        {
            base.Activate();
        }

        /// <summary>
        /// Unlike StartInstance, this path does not wait or check that the container stays up. An
        /// exception sets status 98, but the health monitor is still re-added if runCommand had
        /// already returned.
        /// </summary>
        protected override void StartContainer()
        {
            if (vhostMode)
                return;

            if (!supported("DCK"))
                return;

            bool hmon=false;
            string r;

            try
            {
                LogInfo($"*****StartDocker for [{vdiskDir}]*****");
                Progress("Stopping health monitor", 15, 300);
                HealthMonitorRemove(null);
                Down();
                expose();
                makeSELinuxfriendlyMountDirs();
                checkSetup();
                
                Progress("Starting service", 60, 300);
                runCommand();
                // Set only after docker run returned without throwing, so a failed start is not
                // put back under health monitoring.
                hmon = true;

                infostart();
            }
            catch (Exception e)
            {
                vstatus = 98;
                Log(e);
                LogStatus(98, e.Message);
            }
            if(hmon)
            {
                try
                {
                    // A failure here is only logged and does not change vstatus.
                    Progress("Starting health monitor", 15, 300);
                    HealthMonitorAdd(null);
                }
                catch (Exception e)
                {
                    Log(e);
                }
            }
            done();
            r = string.Format("StartDocker {0} - {1} completed.", vhostId, Name);
            LogInfo(r);
        }

        public void StopBase()
        {
            base.Deactivate();
        }

        /// <summary>
        /// The health monitor is removed and infostop runs before the container is stopped; then
        /// the firewall rule is closed and release is called.
        /// </summary>
        protected override void StopContainer()
        {
            if (vhostMode)
                return;
            LogInfo($"*****StopDocker for [{vdiskDir}]*****");
            Progress("Removing docker instance from health monitor", 15, 300);
            HealthMonitorRemove(null);
            infostop();

            Progress("Stopping docker instance", 15, 300);
            Down();
            unexpose();
            release();
        }

        public void HaltBase()
        {
            base.Halt();
        }

        public override void OnSuspend(bool enabled)
        {
            if (enabled) HealthMonitorRemove(null);
        }

        public override void OnResume(bool enabled)
        {
            if (enabled) HealthMonitorAdd(null);
        }

        /// <summary>
        /// Only verifies that the configured image exists on the newly added node; a missing image
        /// sets status 1.
        /// </summary>
        public override void OnNodeAdded(bool enabled)
        {
            if (!enabled || !prep("DCK", 0))
                return;
            try
            {
                Progress("Connecting to Service Control Manager", 15, 300);
                ServiceManagerConnection sc = new ServiceManagerConnection("docker", false);
                LogD(4619, "[{0}] *****Starting Docker Preparation for [{1}]*****", Name, vdiskDir);
                copySourceFile();
            }
            catch (Exception e)
            {
                Log(e);
                vstatus = 1;
                LogStatus(1, e.Message);
            }
            finally
            {
                done();
                LogD(4620, "[{0}] [{1}] Preparation completed.", Name, vdiskDir);
            }
        }

        private void copySourceFile()
        {
            if (!imageExists(image))
                throw new Exception(string.Format("Docker image {0} does not exist.", image));
        }

        /// <summary>
        /// Takes only -p/--publish and -v/--volume entries. A case that ends in continue inside the
        /// switch moves on to the next parameter, so only publish values reach the endpoint parsing
        /// below.
        /// </summary>
        private void parseDockerParams()
        {
            mountPoints.Clear();
            exposedPorts.Clear();
            foreach (var param in dockerParams)
            {
                string[] comp = param.Split('|');
                // Entries without a value part are ignored.
                if (comp.Length < 2) continue;

                string name = WebUtility.UrlDecode(comp[0]);
                string value = WebUtility.UrlDecode(comp[1]);

                // If decryption throws, the still-encoded value is used as is.
                if (comp.Length>2 && comp[2].Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        value = HostUtilities.Decrypt(value);
                    }
                    catch { }
                }

                string protocol="";
                string endpoint;
                string[] pubstr;

                switch (name)
                {
                    case "-p": // --publish
                    case "--publish":
                        // example: MyContainer -p 127.0.0.1:80:80
                        endpoint = value;
                        protocol = "tcp";
                        pubstr= value.Split('/');
                        // More than one '/' is not a recognised form, and the entry is skipped.
                        if (pubstr.Length > 2)
                            continue;
                        break;
                    case "-v": // --volume
                    case "--volume":
                        mountPoints.Add(value.Split(':')[0]);
                        continue;
                    default:
                        continue;
                }

                if (pubstr.Length > 1)
                {
                    protocol = pubstr[1].ToLower();
                    endpoint = pubstr[0];
                }

                int p = endpoint.LastIndexOf(':');
                if (p < 1)
                    continue;
                string ip = endpoint.Substring(0, p);
                string ips = endpoint.Substring(p + 1);

                int port;
                IPEndPoint endpt;

                // The container-side port must parse; only the host side is stored.
                if (!HostUtilities.TryParse(ips, out port))
                    continue;

                if (HostUtilities.TryParse(ip, out port))
                    exposedPorts.Add(new Tuple<IPEndPoint, string>(new IPEndPoint(IPAddress.Any, port), protocol));
                else if (HostUtilities.TryParse(ip, out endpt, 0) && endpt.Port != 0)
                    exposedPorts.Add(new Tuple<IPEndPoint, string>(endpt, protocol));
            }
        }

        /// <summary>
        /// Rebuilds dockerParams from the param child elements, then re-derives ports and mounts
        /// from it, so all three stay consistent after every config read.
        /// </summary>
        protected override void ReadConfig(XmlElement parms)
        {
            base.ReadConfig(parms);
            dockerParams.Clear();
            image = parms.GetAttribute("image");
            imageOs = parms.GetAttribute("os");

            // build the parameter list <param name="unencodedName" value="unencodedValue" />
            XmlNodeList xnl = parms.SelectNodes("param");
            foreach (XmlElement xn in xnl)
            {
                string name = xn.GetAttribute("name");
                string value = xn.GetAttribute("value");
                if (string.IsNullOrEmpty(name) || value == null)
                    continue;
                // The third part is the raw "encrypted" attribute, or empty when it is absent,
                // which the readers treat as not encrypted.
                dockerParams.Add(string.Join("|", WebUtility.UrlEncode(name), WebUtility.UrlEncode(value), xn.GetAttribute("encrypted")));
            }

            parseDockerParams();
        }

        protected override void ReadSettings()
        {
            base.ReadSettings();
            string s;

            // Overrides the wait after docker run with the global property value.
            if(globalProp("timeout.docker", out s))
                int.TryParse(s, out dockerTimeout);
        }

        /// <summary>
        /// Writes name and status, then one param element per stored entry. The "-image" and "-os"
        /// pseudo-parameters become attributes instead. Any exception for a single entry is caught
        /// below, so an invalid or conflicting entry is left out rather than stopping the write.
        /// </summary>
        protected override void WriteConfig(XmlElement out_xml)
        {
            out_xml.SetAttribute("name", Name.ToUpper());
            out_xml.SetAttribute("status", statusText != null ? statusText : "");
            foreach (var param in dockerParams)
            {
                try
                {
                    string[] comp = param.Split('|');
                    if (comp.Length < 2)
                        throw new FormattedException("Invalid parameters");

                    string name = WebUtility.UrlDecode(comp[0]);
                    string value = WebUtility.UrlDecode(comp[1]);
                    string encrypted = "false";
                    string unencrypted = value;
                    if (comp.Length > 2)
                    {
                        encrypted = comp[2];
                        // Only image and os are written decrypted; param elements keep the stored,
                        // possibly encrypted value.
                        if (comp[2].Equals("true", StringComparison.OrdinalIgnoreCase))
                            unencrypted = HostUtilities.Decrypt(value);
                    }

                    // disallow certain parameters
                    switch (name)
                    {
                        case "-image":
                            out_xml.SetAttribute("image", unencrypted);
                            continue;
                        case "-os":
                            out_xml.SetAttribute("os", unencrypted);
                            continue;
                        // A --name entry is never written out; it must match the upper-cased
                        // instance name or it is rejected.
                        case "--name":
                            if (value != Name.ToUpper())
                                throw new FormattedException("Container name is {0}, conflicting --name {1} parameter is not allowed",
                                    Name.ToUpper(), unencrypted);
                            continue;
                    }

                    XmlElement xe = out_xml.OwnerDocument.CreateElement("param");
                    xe.SetAttribute("name", name);
                    xe.SetAttribute("value", value);
                    xe.SetAttribute("encrypted", encrypted);
                    out_xml.AppendChild(xe);
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds "docker run --name &lt;Name&gt; &lt;params&gt; -d &lt;image&gt;". The image comes
        /// last because docker treats arguments after the image as the container command.
        /// </summary>
        private void runCommand()
        {
            LogInfo("Run docker:" + Name);
            string sourceFile = "docker";
            List<string> args = new List<string>();
            // Positions in args that hold decrypted secret values, so the debug log can mask them.
            HashSet<int> hidden = new HashSet<int>();
            args.Add("run");
            args.Add("--name");
            args.Add(Name);
            foreach (var param in dockerParams)
            {
                string[] comp = param.Split('|');
                if (comp.Length < 2) continue;

                string name = WebUtility.UrlDecode(comp[0]);
                string value = WebUtility.UrlDecode(comp[1]);

                bool secret = false;
                if (comp.Length > 2 && comp[2].Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    secret = true;
                    try
                    {
                        value = HostUtilities.Decrypt(value);
                    }
                    catch { }
                }

                // Empty names or values are left out, so a flag-only entry adds just its name.
                if (!string.IsNullOrEmpty(name))
                    args.Add(name);
                if (!string.IsNullOrEmpty(value))
                {
                    args.Add(value);
                    if (secret)
                        hidden.Add(args.Count - 1);
                }
            }
            args.Add("-d");
            // For an image value of the form a@b only b is passed, the same rule imageExists uses.
            string[] arr=image.Split('@');
            if (arr.Length > 1)
                args.Add(arr[1]);
            else
                args.Add(arr[0]);
            LogDebug("docker args: {0}", string.Join(" ", args.Select((arg, i) => hidden.Contains(i) ? "****" : arg)));
            // The process is started with each argument quoted by quoteArg; the debug line above
            // shows the unquoted list.
            RunProcess(sourceFile, string.Join(" ", args.Select(quoteArg)), -1);
        }

        /// <summary>
        /// Wraps arguments with spaces or tabs in double quotes and doubles their trailing
        /// backslashes. For example C:\My Dir\ becomes "C:\My Dir\\", so the closing quote is not
        /// read as escaped. Arguments that already contain a quote are returned unchanged.
        /// </summary>
        private static string quoteArg(string arg)
        {
            if (arg.IndexOfAny(new[] { ' ', '\t' }) < 0 || arg.Contains("\""))
                return arg;
            int n = arg.Length - arg.TrimEnd('\\').Length;
            return "\"" + arg + new string('\\', n) + "\"";
        }

        /// <summary>
        /// Saves the container log first, because "rm -f" deletes it, then stops and removes the
        /// container. The result is the exit code of rm, or -1 if an exception was logged.
        /// </summary>
        private int Down()
        {
            LogInfo("Stop docker:" + Name);
            int ret = -1;
            try
            {
                dumpLog();
                string sourceFile = "docker";
                string args = string.Format("stop {0}", Name);
                ret = ExternalProcess(sourceFile, args, -1);
                args = string.Format("rm -f {0}", Name);
                ret = ExternalProcess(sourceFile, args, -1);
            }
            catch(Exception  e)
            {
                Log(e);
            }
            return ret;
        }
        /// <summary>
        /// Runs "docker logs" with a 30 s limit and sends both output handlers to the same builder,
        /// so stdout and stderr lines are interleaved.
        /// </summary>
        private string getLog(int maxlines=-1)
        {
            StringBuilder logdat = new StringBuilder();
            HostUtilities.OutputLineHandler outs = (s) => { logdat.AppendLine(s); };
            string sourceFile = "docker";
            string args =
                  "logs " + Name;
            HostUtilities.Execute(sourceFile, args, 30000, outs, outs);
            if (maxlines > 0 && logdat.Length > maxlines)
                logdat.Length = maxlines;
            return logdat.ToString();
        }

        /// <summary>
        /// Saves the output of "docker logs" to a file named with the container name and timestamp,
        /// next to the ini file. Nothing is written if there was no output, and all errors are
        /// ignored.
        /// </summary>
        private void dumpLog()
        {
            LogInfo("Save docker:" + Name + " log");
            List<string> dat = new List<string>();
            HostUtilities.OutputLineHandler outs = (s) =>
            {
                dat.Add(s);
            };
            HostUtilities.AddOutputHandler(outs);
            try
            {
                string trgpath = Path.Combine(Path.GetDirectoryName(HostUtilities.IniFile), string.Format("docker_{0}_{1}.log", Name, DateTime.Now.ToString("yyyyMMddHHmmss")));
                string sourceFile = "docker";
                string args =
                      "logs " + Name;
                LogDebug("Docker " + args);
                HostUtilities.Execute(sourceFile, args, 30000, outs);
                if (dat.Count > 0)
                {
                    using (StreamWriter outf = new StreamWriter(trgpath, false))
                    {
                        foreach (string line in dat)
                        {
                            LogDebug(line);
                            outf.WriteLine(line);
                        }
                        outf.Flush();
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Unregisters the handler in every case, so it does not outlive this call.
                HostUtilities.RemoveOutputHandler(outs);
            }
        }
        /// <summary>
        /// Counts as running only when docker inspect exits with 0 and prints "true"
        /// (case-insensitive); any failure is logged and yields false.
        /// </summary>
        private bool getRunning()
        {
            LogInfo("Inspect docker:" + Name);
            bool running = false;
            try
            {
                List<string> runn = new List<string>();
                string sourceFile = "docker";
                string args =
                      "inspect --format \"{{.State.Running}}\" " + Name;
                LogDebug("Docker " + args);
                HostUtilities.OutputLineHandler outs = (s) =>
                {
                    runn.Add(s.ToLower());
                };
                int ec=HostUtilities.Execute(sourceFile, args, 30000, outs);
                if (ec != 0)
                    throw new Exception(string.Format("Docker inspect failed with status {0}", ec));
                running = runn.Contains("true");
            }
            catch (Exception e)
            {
                Log(e);
            }
            return running;
        }
        /// <summary>
        /// Lists local image IDs and looks for an exact match, so the configured image (or its part
        /// after '@', with single quotes removed) must be an image ID as docker images prints it.
        /// </summary>
        private bool imageExists(string imgid)
        {
            LogInfo("Get docker:" + Name + " image");
            bool found = false;
            try
            {
                List<string> runn = new List<string>();
                string sourceFile = "docker";
                string args =
                      "images --format \"{{.ID}}\"";
                HostUtilities.OutputLineHandler outs = (s) =>
                {
                    runn.Add(s);
                };
                int ec = HostUtilities.Execute(sourceFile, args, 30000, outs);
                if (ec != 0)
                    throw new Exception(string.Format("Docker images failed with status {0}", ec));
                string[] arr = imgid.Split('@');
                found = runn.Contains((arr.Length > 1 ? arr[1] : arr[0]).Replace("'",""));
            }
            catch (Exception e)
            {
                Log(e);
            }
            return found;
        }

        private void expose()
        {
            if(exposedPorts.Count>0 && exposedPorts[0].Item1.Address.Equals(IPAddress.Any))
                ControlFwUrl(true, exposedPorts[0].Item1.Port, Name);
        }

        private void unexpose()
        {
            if (exposedPorts.Count>0 && exposedPorts[0].Item1.Address.Equals(IPAddress.Any))
                ControlFwUrl(false, exposedPorts[0].Item1.Port, Name);
        }


        /// <summary>
        /// Handles only absolute paths: "/data/app/logs" splits to "", "data", "app", "logs". It
        /// creates missing parents /data and /data/app with owner 0:0, then the leaf. Relative
        /// paths and named volumes such as "myvol" are skipped.
        /// </summary>
        private void makeSELinuxfriendlyDir(string dirName)
        {
            string[] comp = dirName.Split('/');
            if (comp.Length < 2 || comp[0].Length>0)
                return;
            string dp = "";
            for(int j=1; j < comp.Length-1; j++)
            {
                string d=comp[j];
                dp = string.Format("{0}/{1}", dp, d);
                if (!Directory.Exists(dp))
                {
                    Directory.CreateDirectory(dp);
                    HostUtilities.chown(dp, 0, 0);
                    HostUtilities.chmod(dp, 449);
                }
            }
            if (!Directory.Exists(dirName))
                Directory.CreateDirectory(dirName);
            var ls = Directory.EnumerateFileSystemEntries(dirName);
            // Owner and mode of the leaf are changed only while it is empty, so a directory that
            // already holds data keeps its settings.
            if (!ls.Any())
            {
                HostUtilities.chown(dirName, 0, 0);
                HostUtilities.chmod(dirName, 511);
            }
        }

        /// <summary>
        /// Each distinct mount path is created if needed and recursively relabelled with the
        /// SELinux type svirt_sandbox_file_t, so the container can access it. A failure on one path
        /// is ignored and the next is tried.
        /// </summary>
        private void makeSELinuxfriendlyMountDirs()
        {
            foreach (var dir in mountPoints.Distinct())
            {
                try
                {
                    makeSELinuxfriendlyDir(dir);
                    string sourceFile = "chcon";
                    string args =
                           string.Format("-Rt svirt_sandbox_file_t {0}", dir.Replace("'", ""));
                    ExternalProcess(sourceFile, args, -1);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Edit callback for SetImage: puts newImage into the config element and into image, so the
        /// config and later runs use the same image.
        /// </summary>
        private void EditImage(XmlElement pars)
        {
            base.Arg(pars);
            pars.SetAttribute("image", newImage);
            image = newImage;
        }
    }
}
