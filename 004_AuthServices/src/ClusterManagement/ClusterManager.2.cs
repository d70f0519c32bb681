/*
 * Applies text commands to a ClusterManager's virtual hosts, their nodes and resources, its
 * tunnels and its address filters. ExecuteCommand switches on the command string, reads positional
 * arguments, finds VirtualHost objects through manager.A and changes them in place. It returns
 * true when a command was taken and false for unknown commands, short argument arrays and most
 * failed lookups. Most names are uppercased before lookup. The remove, start, stop and rehost
 * commands for shares, services, Docker containers, AgsService and PostgreSQL resources call four
 * shared helpers that differ only in the UnitState value passed in. Several commands change state
 * only while a vhost's e() entry reports EventKind.B.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Cluster;
using Policy;

namespace ClusterManagement
{
    public partial class ClusterManager : AuthenticatorEntry
    {
        /// <summary>
        /// Dispatches on the case-sensitive command string, and the return value tells whether the
        /// command was applied. Each case checks args.Length for its required positions before
        /// reading them. An unknown command falls out of the switch and returns false. Objects
        /// reached through manager.A and manager.E() are changed in place, so by the time true is
        /// returned the manager already holds the new state.
        /// </summary>
        public static bool ExecuteCommand(string command, string[] args, ClusterManager manager)
        {
            switch (command)
            {
                case "vhost-start-node":
                    // Needs a vhost name in args[0] and a node name in args[1]. Both are
                    // uppercased before lookup, so 'web1' and 'WEB1' reach the same entry.
                    if (args.Length > 1)
                    {
                        var name = args[0].ToUpper();
                        var nodeName = args[1].ToUpper();
                        // Proceeds only when the vhost exists, the node is found in it, and either
                        // no e() entry is set or that entry reports EventKind.B. Otherwise the
                        // case returns false without changing anything.
                        if (manager.A(name, out VirtualHost vhost) && vhost.A(nodeName, out HostEntry node) && (vhost.e() == null || vhost.e().a() == EventKind.B))
                        {
                            // The entry currently returned by e() is moved to EventKind.a before
                            // vhost.A(node) runs, so this call goes through the earlier entry and
                            // not the node being started.
                            if(vhost.e()!=null) vhost.e().A(EventKind.a);
                            vhost.A(node);
                            node.A(EventKind.B);
                            vhost.A(EventKind.a);
                            // Cascades to the vhost's c() items. Only items whose Item.B() is
                            // EventKind.a or EventKind.B are set to EventKind.B; items in any
                            // other state, such as EventKind.b, keep it.
                            foreach (var instance in vhost.c().Values)
                            {
                                if (((Item)instance).B() == EventKind.a || ((Item)instance).B() == EventKind.B)
                                    instance.A(EventKind.B);
                            }
                            return true;
                        }
                    }
                    return false;

                case "vhost-stop-node":
                    // args[0] is the vhost name. An optional args[2] equal to 'disabled', in any
                    // letter case, adds an EventKind.b step after EventKind.a.
                    if (args.Length > 1)
                    {
                        var vhostName = args[0].ToUpper();
                        var disable = false;
                        if (args.Length > 2 && args[2].Equals("disabled", StringComparison.OrdinalIgnoreCase))
                            disable = true;
                        // Unlike stop-node, there is no check for c() items still in EventKind.B.
                        // Only the same null-or-EventKind.B test on e() that vhost-start-node uses
                        // gates the change.
                        if (manager.A(vhostName, out VirtualHost vhost) && (vhost.e() == null || vhost.e().a() == EventKind.B))
                        {
                            // The HostEntry cast picks the HostEntry overload of A for the null
                            // argument.
                            vhost.A((HostEntry)null);
                            vhost.A(EventKind.a);
                            if (disable) vhost.A(EventKind.b);
                            // Items in EventKind.a or EventKind.B are moved to EventKind.a,
                            // mirroring the cascade in vhost-start-node.
                            foreach (var instance in vhost.c().Values)
                            {
                                if (((Item)instance).B() == EventKind.a || ((Item)instance).B() == EventKind.B)
                                    instance.A(EventKind.a);
                            }
                            return true;
                        }
                    }
                    return false;

                case "cluster-enable-node":
                case "enable-node":
                    if (args.Length > 0)
                    {
                        // Searches every entry of manager.E() and changes only nodes of that name
                        // whose a() is EventKind.b, moving them to EventKind.a. The case returns
                        // true even when no vhost holds the node.
                        var nodeName = args[0].ToUpper();
                        foreach (var avail in manager.E())
                        {
                            if (avail.a(nodeName, out HostEntry item) && item.a() == EventKind.b)
                                item.A(EventKind.a);
                        }
                        return true;
                    }
                    return false;

                case "cluster-disable-node":
                case "disable-node":
                    if (args.Length > 0)
                    {
                        var nodeName = args[0].ToUpper();
                        foreach (var avail in manager.E())
                        {
                            // When the node is the one returned by avail.e(), that reference is
                            // cleared first, and then the node is moved to EventKind.b. Matching
                            // nodes in other vhosts are set to EventKind.b without touching their
                            // e().
                            if (avail.a(nodeName, out HostEntry item))
                            {
                                if (avail.e() == item)
                                    avail.A((HostEntry)null);
                                item.A(EventKind.b);
                            }
                        }
                        return true;
                    }
                    return false;

                case "cluster-add-vhost":
                case "add-vhost":
                    // Expects the vhost name, VirtualIp text and HostEntry text in args[0] to
                    // args[2]; args[3] and args[4] are optional. An empty parsed node list rejects
                    // the command before any vhost is created.
                    if (args.Length > 2)
                    {
                        string vhostName = args[0].ToUpper();
                        List<HostEntry> nodes = HostEntry.A(args[2]);
                        if (nodes.Count > 0)
                        {
                            // An existing vhost of that name is reused and reconfigured rather
                            // than rejected, so this case both adds and redefines.
                            if (!manager.A(vhostName, out VirtualHost vhost))
                            {
                                vhost = new VirtualHost(vhostName);
                                manager.a(vhost);
                            }
                            // The VirtualIp list is replaced, not merged. The node set is then
                            // rebuilt through g() followed by one a() call per parsed node, in
                            // parse order.
                            vhost.B().Clear();
                            vhost.B().AddRange(VirtualIp.A(args[1]));
                            vhost.g();
                            foreach (HostEntry node in nodes)
                            {
                                vhost.a(node);
                            }
                            // Defaults are set before the optional arguments so the later calls
                            // win. A(false) is overridden only when args[3] equals 'autofailback',
                            // ignoring case.
                            vhost.A(false);
                            if (args.Length > 3)
                                vhost.A(args[3].ToString().Equals("autofailback", StringComparison.OrdinalIgnoreCase));
                            // A(0) is the default for the int setting, and args[4] overrides it
                            // only when int.TryParse succeeds. For example, '30' gives A(30),
                            // while 'abc' leaves 0.
                            vhost.A(0);
                            vhost.A(EventKind.b);
                            if (args.Length > 4)
                            {
                                int val;
                                if (int.TryParse(args[4], out val))
                                    vhost.A(val);
                            }
                            return true;
                        }
                    }
                    return false;

                case "cluster-remove-vhost":
                case "remove-vhost":
                    if (args.Length > 0)
                    {
                        var vhostName = args[0].ToUpper();
                        if (manager.A(vhostName, out VirtualHost vhost))
                        {
                            // The vhost is first removed from the manager by its Item.a() name.
                            // Then, for each c() item, every ResourceFilter in manager.F() whose
                            // d() equals that item's B() gets A(false).
                            manager.d(((Item)vhost).a());
                            foreach (var item in vhost.c().Values)
                            {
                                foreach (ResourceFilter s in manager.F())
                                    if (s.d() == item.B())
                                        s.A(false);
                            }
                        }
                        // Returns true once args[0] is present, whether or not a vhost of that
                        // name existed.
                        return true;
                    }
                    return false;

                case "rename-vhost":
                    if (args.Length > 1)
                    {
                        var oldName = args[0].ToUpper();
                        var vhostName = args[1].ToUpper();
                        // Requires the old name to exist and the new name to be free. If either
                        // test fails nothing changes, yet the case still returns true.
                        if (manager.A(oldName, out VirtualHost vhost) && !manager.A(vhostName, out VirtualHost existingVhost))
                        {
                            // The vhost is removed under its old name, renamed through Item.A and
                            // added back, so the manager holds it under the new name only.
                            manager.d(((Item)vhost).a());
                            ((Item)vhost).A(vhostName);
                            manager.a(vhost);
                            foreach (var avail in vhost.G())
                            {
                                // The node list is copied before avail.g() is called, so the loop
                                // re-adds nodes from the list as it stood beforehand. The b() name
                                // of the e() entry is remembered before g() for the same reason.
                                List<HostEntry> nodes = new List<HostEntry>(avail.d());
                                var holdingNode = avail.e()!=null?avail.e().b():null;
                                avail.g();
                                for (int i = 0; i < nodes.Count; i++)
                                {
                                    var node = nodes[i];
                                    var holding = node.b() == holdingNode;
                                    // Only entries whose B() is ObjectKind.B and whose A() equals
                                    // the old vhost name are swapped for a new HostEntry under the
                                    // new name, which carries over the a() value. All other nodes
                                    // are re-added unchanged.
                                    if (node.B() == ObjectKind.B && node.A() == oldName)
                                    {
                                        var renamed = new HostEntry(vhostName, ObjectKind.B);
                                        renamed.A(node.a());
                                        node = renamed;
                                    }
                                    avail.a(node);
                                    // The entry whose b() matched the remembered name is passed to
                                    // avail.A again. If that node was replaced, the renamed object
                                    // is the one passed.
                                    if (holding) avail.A(node);
                                }
                            }
                        }
                        return true;
                    }
                    return false;

                case "update-vhost":
                    if (args.Length > 1)
                    {
                        var vhostName = args[0].ToUpper();
                        if (manager.A(vhostName, out VirtualHost vhost))
                        {
                            List<HostEntry> nodes = HostEntry.A(args[1]);
                            // args[1] must name exactly as many nodes as vhost.d() holds, and each
                            // name must be found in the vhost. For example, when d() holds two
                            // nodes, a list of three fails here.
                            if (nodes.Count != vhost.d().Count)
                                return false;
                            bool validNodes = true;
                            var newNodes = new List<HostEntry>();
                            foreach (var node in nodes)
                            {
                                if (!vhost.A(node.b(), out HostEntry foundNode))
                                {
                                    validNodes = false;
                                    break;
                                }
                                // The instance already in the vhost is kept instead of the freshly
                                // parsed one, so the rebuilt list holds the existing node objects
                                // in the order given by args[1].
                                newNodes.Add(foundNode); 
                            }
                            if (!validNodes)
                                return false;
                            // Validation finishes before g() runs, so a rejected list leaves the
                            // vhost untouched.
                            vhost.g();
                            foreach (var node in newNodes)
                                vhost.a(node);
                            return true;
                        }
                    }
                    return false;

                case "update-vhost-vips":
                    if (args.Length > 1)
                    {
                        var vhostName = args[0].ToUpper();
                        if (manager.A(vhostName, out VirtualHost vhost))
                        {
                            var vips = VirtualIp.A(args[1]);
                            // An empty parsed list returns false before the existing B() list is
                            // cleared, so a failed update keeps the old VirtualIp entries.
                            if (vips.Count == 0)
                                return false;
                            vhost.B().Clear();
                            vhost.B().AddRange(vips);
                            return true;
                        }
                    }
                    return false;

                case "add-node":
                    if (args.Length > 1)
                    {
                        var vhostName = args[0].ToUpper();
                        if (manager.A(vhostName, out VirtualHost avail))
                        {
                            // Nodes whose b() name already exists in the vhost are skipped, so
                            // repeating add-node with the same list adds nothing the second time.
                            foreach (var node in HostEntry.A(args[1]))
                                if (!avail.A(node.b(), out HostEntry _))
                                    avail.a(node);
                            return true;
                        }
                    }
                    return false;

                case "remove-node":
                    if (args.Length > 1)
                    {
                        var vhostName = args[0].ToUpper();
                        if (manager.A(vhostName, out VirtualHost avail))
                        {
                            // Each parsed node is passed to avail.B. The case returns true once
                            // the vhost is found, whether or not any node matched.
                            foreach (var node in HostEntry.A(args[1]))
                                avail.B(node);
                            return true;
                        }
                    }
                    return false;

                case "start-node":
                    if (args.Length > 1)
                    {
                        var vhostName = args[0].ToUpper();
                        var nodeName = args[1].ToUpper();
                        // Besides finding the vhost and node, start-node requires three things:
                        // e() is null or in EventKind.B, the node's a() is not EventKind.b, and
                        // e() is null or already this node. A different current e() entry makes it
                        // return false.
                        if (manager.A(vhostName, out VirtualHost avail) && avail.A(nodeName, out HostEntry node) && 
                            (avail.e() == null || avail.e().a() == EventKind.B) &&
                            node.a() != EventKind.b &&
                            (avail.e() == null || avail.e() == node))
                        {
                            avail.A(node);
                            node.A(EventKind.B);
                            avail.A(EventKind.a);
                            return true;
                        }
                    }
                    return false;

                case "stop-node":
                    if (args.Length > 0)
                    {
                        var vhostName = args[0].ToUpper();
                        // A vhost can be stopped only when its e() is set and in EventKind.B.
                        if (manager.A(vhostName, out VirtualHost avail) && avail.e() != null && avail.e().a() == EventKind.B)
                        {
                            var hasRunningInstance = false;
                            // Any c() item still in EventKind.B blocks the stop, and the case
                            // returns false. The loop breaks at the first such item.
                            foreach (Resource item in avail.c().Values)
                                if (((Item)item).B() == EventKind.B)
                                {
                                    hasRunningInstance = true;
                                    break;
                                }
                            if (!hasRunningInstance)
                            {
                                // The e() entry is moved to EventKind.a before the vhost reference
                                // is cleared. An optional args[1] of 'disabled' then adds
                                // EventKind.b on the vhost.
                                avail.e().A(EventKind.a);
                                avail.A((HostEntry)null);
                                if (args.Length > 1 && args[1].Equals("disabled", StringComparison.OrdinalIgnoreCase))
                                    avail.A(EventKind.b);
                                return true;
                            }
                        }
                    }
                    return false;

                case "freeze-vhost":
                    if (args.Length > 0)
                    {
                        var vhostName = args[0].ToUpper();
                        if (!manager.A(vhostName, out VirtualHost avail))
                            return false;
                        // Only an e() entry in EventKind.B becomes EventKind.C. A missing vhost
                        // returns false, but a vhost in any other state returns true unchanged.
                        if (avail.e() != null && avail.e().a() == EventKind.B)
                            avail.e().A(EventKind.C);
                        return true;
                    }
                    return false;

                case "unfreeze-vhost":
                    if (args.Length > 0)
                    {
                        var vhostName = args[0].ToUpper();
                        if (!manager.A(vhostName, out VirtualHost avail))
                            return false;
                        // Reverses freeze-vhost: EventKind.C goes back to EventKind.B, and other
                        // states are left as they are.
                        if (avail.e() != null && avail.e().a() == EventKind.C)
                            avail.e().A(EventKind.B);
                        return true;
                    }
                    return false;

                case "freeze-node":
                    if (args.Length > 0)
                    {
                        var nodeName = args[0].ToUpper();
                        foreach (VirtualHost avail in manager.E())
                        {
                            // Checks every vhost in manager.E(). Only e() entries with B() equal
                            // to ObjectKind.a, A() equal to the node name and state EventKind.B
                            // are frozen, and the case returns true even when nothing matches.
                            if (avail.e() != null && avail.e().B() == ObjectKind.a && avail.e().A() == nodeName && avail.e().a() == EventKind.B)
                                avail.e().A(EventKind.C);
                        }
                        return true;
                    }
                    return false;

                case "unfreeze-node":
                    if (args.Length > 0)
                    {
                        var nodeName = args[0].ToUpper();
                        foreach (VirtualHost avail in manager.E())
                        {
                            // Mirrors freeze-node, moving matching e() entries from EventKind.C
                            // back to EventKind.B.
                            if (avail.e() != null && avail.e().B() == ObjectKind.a && avail.e().A() == nodeName && avail.e().a() == EventKind.C)
                                avail.e().A(EventKind.B);
                        }
                        return true;
                    }
                    return false;

                case "add-instance":
                    if (args.Length > 1)
                    {
                        // ArgumentParser.A splits args[0] into the vhost and instance names, and
                        // both are uppercased for lookup. The instance must not already exist
                        // under UnitState.b, and args[1] must pass ArgumentParser.A to give
                        // number.
                        if (ArgumentParser.A(args[0], out string vhostName, out string instanceName) && manager.A(vhostName.ToUpper(), out VirtualHost avail) && 
                            !avail.A(UnitState.b, instanceName.ToUpper(), out Resource _) && ArgumentParser.A(args[1], out int number))
                        {
                            ServiceInstance instance = new ServiceInstance(instanceName.ToUpper(), vhostName.ToUpper());
                            instance.A(EventKind.B);
                            // The values from args[2] and args[3], and number itself, are applied
                            // only when at least four arguments are given, so with just two
                            // arguments the parsed number is not stored. args[4] and args[5] go
                            // through manager.B only when six or more arguments are present.
                            if (args.Length > 3)
                            {
                                instance.a(args[2]);
                                instance.B(args[3]);
                                instance.A(number);
                                if (args.Length > 5)
                                    instance.A(manager.B(args[4], args[5]));
                            }
                            // The Resource cast picks that overload of vhost.A.
                            avail.A((Resource)instance);
                            return true;
                        }
                    }
                    return false;

                case "remove-instance":
                    if (args.Length > 0)
                    {
                        // Uses the same ArgumentParser.A split as add-instance. The instance must
                        // exist under UnitState.b to be removed through vhost.a.
                        if (ArgumentParser.A(args[0], out string srv, out string inst) && manager.A(srv.ToUpper(), out VirtualHost vhost) && vhost.A(UnitState.b, inst.ToUpper(), out Resource val))
                        {
                            vhost.a(val);
                            return true;
                        }
                    }
                    return false;

                case "start-instance":
                    if (args.Length > 0)
                    {
                        if (ArgumentParser.A(args[0], out string srv, out string inst) && manager.A(srv.ToUpper(), out VirtualHost vhost) && vhost.A(UnitState.b, inst.ToUpper(), out Resource val))
                        {
                            // The instance is started only while the vhost's e() is in
                            // EventKind.B, yet the case returns true either way once the instance
                            // is found.
                            if(vhost.e()!=null && vhost.e().a() == EventKind.B)
                                val.A(EventKind.B);
                            return true;
                        }
                    }
                    return false;

                case "stop-instance":
                    if (args.Length > 0)
                    {
                        if (ArgumentParser.A(args[0], out string srv, out string inst) && manager.A(srv.ToUpper(), out VirtualHost vhost) && vhost.A(UnitState.b, inst.ToUpper(), out Resource val))
                        {
                            // Stopping always sets EventKind.a first. An optional args[1] of
                            // 'disabled' then sets EventKind.b.
                            val.A(EventKind.a);
                            if (args.Length > 1 && args[1].Equals("disabled", StringComparison.OrdinalIgnoreCase))
                                val.A(EventKind.b);
                            return true;
                        }
                    }
                    return false;

                case "rehost-instance":
                    // Instances share the rehost helper, with UnitState.b as the kind.
                    return RehostResource(args, UnitState.b, manager);

                case "relocate-systemdatabases":
                    if (args.Length > 3)
                    {
                        // Unlike the other instance commands, the names from args[0] are not
                        // uppercased before lookup, and the ServiceInstance overload of vhost.A is
                        // used. args[1] and args[2] are then passed to a() and B().
                        if (ArgumentParser.A(args[0], out string srv, out string inst) && manager.A(srv, out VirtualHost vhost) && vhost.A(inst, out ServiceInstance serviceInstance))
                        {
                            serviceInstance.a(args[1]);
                            serviceInstance.B(args[2]);
                            return true;
                        }
                    }
                    return false;

                case "add-share":
                    if (args.Length > 1)
                    {
                        var vhostName = args[0].ToUpper();
                        // args[1] must hold exactly one '=': for 'DATA=D:\SHARE', kw is ['DATA',
                        // 'D:\SHARE']. The whole text is uppercased before the split, so the
                        // stored path is uppercase too.
                        var kw = args[1].ToUpper().Split('=');
                        if (kw.Length == 2)
                        {
                            var name = kw[0];
                            var path = kw[1];
                            // The share is created only when the vhost exists and has no
                            // FileShare2 of that name; otherwise the case returns false.
                            if (manager.A(vhostName, out VirtualHost vhost) && !vhost.A(name, out FileShare2 share))
                            {
                                share = new FileShare2(vhostName, name);
                                // Defaults are set before options are read: state EventKind.B, the
                                // path, 0, an empty a() and a B() of 'manual'. Options from
                                // args[2] onward may then override them.
                                share.A(EventKind.B);
                                share.A(path);
                                share.A(0);
                                share.a("");
                                share.B("manual");
                                var perms = new List<string>();
                                // Options are matched by case-insensitive prefix and applied in
                                // argument order. So with '/users:5' followed by '/unlimited',
                                // A(true) is the last bool call.
                                for (int j = 2; j < args.Length; j++)
                                {
                                    var val = args[j];
                                    if (val.ToLower().StartsWith("/unlimited"))
                                        share.A(true);
                                    else if (val.ToLower().StartsWith("/users"))
                                    {
                                        // For '/users:5', the text after the first colon parses to
                                        // 5, which gives A(false) and then A(5). A non-numeric
                                        // count is ignored.
                                        if (int.TryParse(val.Split(':')[1], out var usr))
                                        {
                                            share.A(false);
                                            share.A(usr);
                                        }
                                    }
                                    else if (val.ToLower().StartsWith("/remark"))
                                        share.a(val.Split(':')[1]);
                                    else if (val.ToLower().StartsWith("/cache"))
                                        share.B(val.Split(':')[1]);
                                    else if (val.ToLower().StartsWith("/grant"))
                                    {
                                        // A '/grant:everyone,full' value becomes 'everyone,FULL':
                                        // the second comma field is uppercased and the first is
                                        // kept. Duplicate grants are stored only once.
                                        var s = val.Split(':')[1];
                                        var ss = s.Split(',');
                                        ss[1] = ss[1].ToUpper();
                                        s = string.Join(",", ss);
                                        if (!perms.Contains(s))
                                            perms.Add(s);
                                        // For grants starting with 'everyone', a() gets true only
                                        // when the grant equals 'everyone,FULL' ignoring case. A
                                        // later everyone grant at another level sets it back to
                                        // false.
                                        if(s.StartsWith("everyone"))
                                            share.a(s.Equals("everyone,FULL", StringComparison.OrdinalIgnoreCase));
                                    }
                                }
                                // The collected grants are stored once, after all options are
                                // read, and then the share is added to the vhost through the
                                // Resource overload.
                                share.A(perms.ToArray());
                                vhost.A((Resource)share);
                                return true;
                            }
                        }
                    }
                    return false;

                case "remove-share":
                    return RemoveResource(args, UnitState.C, manager);

                case "start-share":
                    return StartResource(args, UnitState.C, manager);

                case "stop-share":
                    return StopResource(args, UnitState.C, manager);

                case "add-service":
                    if (args.Length > 1)
                    {
                        // args[0] names the vhost and args[1] the service. The service must not
                        // already exist under UnitState.B.
                        var vhostVip = args[0].ToUpper();
                        var vhostName = args[1].ToUpper();
                        if (manager.A(vhostVip, out VirtualHost vhost) && !vhost.A(UnitState.B, vhostName, out Resource service))
                        {
                            Service svc = new Service(vhostName, vhostVip);
                            svc.A(EventKind.B);
                            // Optional args[2] to args[5] are applied only when present and
                            // non-empty. args[3] goes through ArgumentParser.c, and svc.A(true) is
                            // called only when that returns true.
                            if (args.Length > 2 && !string.IsNullOrEmpty(args[2]))
                                ((Resource)svc).a(args[2]);
                            if (args.Length > 3 && ArgumentParser.c(args[3]))
                                svc.A(true);
                            if (args.Length > 4 && !string.IsNullOrEmpty(args[4]))
                                svc.A(args[4]);
                            if (args.Length > 5 && !string.IsNullOrEmpty(args[5]))
                                svc.a(args[5]);
                            vhost.A((Resource)svc);
                            return true;
                        }
                    }
                    return false;

                case "remove-service":
                    return RemoveResource(args, UnitState.B, manager);

                case "start-service":
                    return StartResource(args, UnitState.B, manager);

                case "stop-service":
                    return StopResource(args, UnitState.B, manager);

                case "rehost-service":
                    return RehostResource(args, UnitState.B, manager);

                case "add-docker":
                    if (args.Length > 1)
                    {
                        var vhostVip = args[0].ToUpper();
                        var vhostName = args[1].ToUpper();
                        if (manager.A(vhostVip, out VirtualHost vhost) && !vhost.A(vhostName, out DockerContainer vhostKey))
                        {
                            vhostKey = new DockerContainer(vhostName, vhostVip);
                            vhostKey.A(EventKind.B);
                            for (int i = 2; i < args.Length; i++)
                            {
                                var val = args[i];

                                // Each option from args[2] onward has the form key|value or
                                // key|value|flag, with key and value URL-decoded. For example,
                                // '-p|8080%3A80' gives key '-p' and value '8080:80'.
                                var opt = val.Split('|');
                                var key = WebUtility.UrlDecode(opt[0]);
                                var val2 = WebUtility.UrlDecode(opt[1]);
                                var instance = false;
                                if (opt.Length > 2)
                                    instance = ArgumentParser.c(opt[2]);

                                // -image and -os fill bsg and bsh, and --name is dropped. Any
                                // other key is appended to bsi with its value and flag (false
                                // unless a third field passes ArgumentParser.c), so repeated keys
                                // are all kept.
                                switch (key)
                                {
                                    case "-image":
                                        vhostKey.bsg = val2;
                                        break;

                                    case "-os":
                                        vhostKey.bsh = val2;
                                        break;

                                    case "--name":
                                        break;

                                    default:
                                        vhostKey.bsi.Add(new Tuple<string, string, bool>(key, val2, instance));
                                        break;
                                }
                            }
                            vhost.A((Resource)vhostKey);
                            return true;
                        }
                    }
                    return false;

                case "remove-docker":
                    return RemoveResource(args, UnitState.c, manager);

                case "start-docker":
                    return StartResource(args, UnitState.c, manager);

                case "stop-docker":
                    return StopResource(args, UnitState.c, manager);

                case "rehost-docker":
                    return RehostResource(args, UnitState.c, manager);

                case "add-ags":
                case "add-ags-node":
                    // Both aliases take the vhost name, the resource name, and node arguments
                    // starting at args[2]. nodesStart decides how many of those node arguments are
                    // read.
                    if (args.Length > 2)
                    {
                        var vhostVip = args[0].ToUpper();
                        var vhostName = args[1].ToUpper();
                        AgsService vhostKey = null;
                        if (manager.A(vhostVip, out VirtualHost vhost))
                        {
                            var nodesStart = -1;
                            var newKey = false;
                            switch (command)
                            {
                                case "add-ags":
                                    // add-ags builds a new AgsService only when none exists, and
                                    // expects one node argument per vhost.d() entry. For example,
                                    // with three nodes but only four arguments (two node slots),
                                    // it returns false before the resource is added. An existing
                                    // AgsService leaves nodesStart at -1, so no node is read and
                                    // the case returns true.
                                    if (!vhost.A(vhostName, out vhostKey))
                                    {
                                        vhostKey = new AgsService(vhostName, vhostVip);
                                        vhostKey.A(EventKind.B);
                                        nodesStart = vhost.d().Count;
                                        if (nodesStart > args.Length - 2)
                                            return false;
                                        vhost.A((Resource)vhostKey);
                                    }
                                    break;
                                case "add-ags-node":
                                    // add-ags-node works on an existing UnitState.D resource and
                                    // reads every argument from args[2] on as a node. If no such
                                    // resource exists, vhostKey stays null and the case returns
                                    // false.
                                    if (vhost.A(UnitState.D, vhostName, out Resource key))
                                    {
                                        vhostKey = key as AgsService;
                                        nodesStart = args.Length - 2;
                                        newKey = true;
                                    }
                                    break;
                            }
                            for (int i = 0; i < nodesStart; i++)
                            {
                                // An unparsable node argument stops the command with false. Nodes
                                // handled before it stay applied.
                                if (!AgsNode.A(args[2 + i], manager, out AgsNode node))
                                    return false;
                                var replaced = false;
                                // A node whose bsj.b() name matches an entry in a() replaces that
                                // entry in place. Otherwise it is appended and all same-named
                                // entries are removed from B(), with j-- keeping the index on the
                                // element that shifted into place.
                                for (int j = 0; j < vhostKey.a().Count; j++)
                                {
                                    if (vhostKey.a()[j].bsj.b() == node.bsj.b())
                                    {
                                        vhostKey.a()[j] = node;
                                        replaced = true;
                                        break;
                                    }
                                }
                                if (!replaced)
                                {
                                    vhostKey.a().Add(node);
                                    for (int j = 0; j < vhostKey.B().Count; j++)
                                        if (vhostKey.B()[j].bsj.b() == node.bsj.b())
                                            vhostKey.B().RemoveAt(j--);
                                }
                                // Only on the add-ags-node path is the node's bsj also added to
                                // the vhost, and only when the vhost does not yet hold an entry of
                                // that name.
                                if (newKey && !vhost.A(node.bsj.b(), out HostEntry _))
                                    vhost.a(node.bsj);
                            }
                            if (vhostKey != null)
                                return true;
                        }
                    }
                    return false;

                case "remove-ags":
                    return RemoveResource(args, UnitState.D, manager);

                case "start-ags":
                    return StartResource(args, UnitState.D, manager);

                case "stop-ags":
                    return StopResource(args, UnitState.D, manager);

                case "set-ags-nodeparam":
                    if (args.Length > 2)
                    {
                        var vhostVip = args[0].ToUpper();
                        var vhostName = args[1].ToUpper();
                        if (manager.A(vhostVip, out VirtualHost vhost) && vhost.A(vhostName, out AgsService vhostKey))
                        {
                            // Every argument from args[2] on is read as a node and merged into a()
                            // by bsj.b() name, either replacing a match or appending. Unlike
                            // add-ags, B() and the vhost's node list are not touched.
                            var nodesStart = args.Length - 2;
                            for (int i = 0; i < nodesStart; i++)
                            {
                                if (!AgsNode.A(args[2 + i], manager, out AgsNode node))
                                    return false;
                                var replaced = false;
                                for (int j = 0; j < vhostKey.a().Count; j++)
                                {
                                    if (vhostKey.a()[j].bsj.b() == node.bsj.b())
                                    {
                                        vhostKey.a()[j] = node;
                                        replaced = true;
                                        break;
                                    }
                                }
                                if (!replaced)
                                    vhostKey.a().Add(node);
                            }
                            return true;
                        }
                    }
                    return false;

                case "set-ags-node-availability-mode":
                    if (args.Length > 3)
                    {
                        var vhostVip = args[0].ToUpper();
                        var vhostName = args[1].ToUpper();
                        if (manager.A(vhostVip, out VirtualHost vhost) && vhost.A(vhostName, out AgsService vhostKey))
                        {
                            AgsNode tnode = null;
                            // The node name in args[2] is uppercased and matched against bsj.b()
                            // of each a() entry. The first match takes args[3] as given, with no
                            // case change, and an unknown node returns false.
                            var node = args[2].ToUpper();
                            foreach (var nod in vhostKey.a())
                                if (nod.bsj.b() == node)
                                {
                                    tnode = nod;
                                    break;
                                }
                            if (tnode == null)
                                return false;
                            tnode.B = args[3];
                            return true;
                        }
                    }
                    return false;

                case "add-pgsql-shared":
                    // Needs seven arguments: the vhost, the name, the btb and btc values, two
                    // inputs to manager.Connector.A, and args[6] for ArgumentParser.a. An existing
                    // resource of that name returns false.
                    if (args.Length > 6)
                    {
                        var vhostVip = args[0].ToUpper();
                        var vhostName = args[1].ToUpper();
                        PgsqlSharedDatabase key = null;
                        if (manager.A(vhostVip, out VirtualHost vhost))
                        {
                            if (vhost.A(vhostName, out key))
                                return false;
                            key = new PgsqlSharedDatabase(vhostName, vhostVip);
                            key.A(EventKind.B);
                            key.btb = args[2];
                            key.btc = args[3];
                            key.btd = manager.Connector.A(args[4], args[5], false);
                            ArgumentParser.a(args[6], out key.bte);
                            vhost.A((Resource)key);
                            return true;
                        }
                    }
                    return false;

                case "remove-pgsql-shared":
                    return RemoveResource(args, UnitState.E, manager);

                case "start-pgsql-shared":
                    return StartResource(args, UnitState.E, manager);

                case "stop-pgsql-shared":
                    return StopResource(args, UnitState.E, manager);

                case "rehost-pgsql-shared":
                    return RehostResource(args, UnitState.E, manager);
                    
                case "add-pgsql-replication":
                    if (args.Length > 8)
                    {
                        var vhostVip = args[0].ToUpper();
                        var vhostName = args[1].ToUpper();
                        PgsqlReplication key = null;
                        int priorityPrimary = -1;
                        int priorityReplica = -1;
                        // Requires eight fixed arguments plus one per vhost.d() node. With two
                        // nodes, args must have at least ten entries, read as args[8] and args[9].
                        // An empty args[6] or args[7] leaves that priority at -1; a non-empty one
                        // must parse.
                        if (manager.A(vhostVip, out VirtualHost vhost) &&
                            args.Length >= (8 + vhost.d().Count)&&
                            (string.IsNullOrEmpty(args[6]) || ArgumentParser.A(args[6], out priorityPrimary)) &&
                            (string.IsNullOrEmpty(args[7]) || ArgumentParser.a(args[7], out priorityReplica))) {
                            if (vhost.A(vhostName, out key))
                                return false;
                            key = new PgsqlReplication(vhostName, vhostVip);
                            key.A(EventKind.B);
                            key.bsx = manager.Connector.A(args[2], args[3], false);
                            key.bsy = manager.Connector.A(args[4], args[5], false);
                            key.bsz = priorityPrimary;
                            key.bta = priorityReplica;
                            // Node arguments are parsed in order and added to a(). A parse failure
                            // returns false before vhost.A adds the resource, so a half-built
                            // resource is never attached.
                            for (int i = 8; i < 8 + vhost.d().Count; i++)
                            {
                                if (!ReplicationNode.A(args[i], manager, out ReplicationNode node))
                                    return false;
                                key.a().Add(node);
                            }
                            vhost.A((Resource)key);
                            return true;
                        }
                    }
                    return false;

                case "remove-pgsql-replication":
                    return RemoveResource(args, UnitState.d, manager);

                case "start-pgsql-replication":
                    return StartResource(args, UnitState.d, manager);

                case "stop-pgsql-replication":
                    return StopResource(args, UnitState.d, manager);

                case "rehost-pgsql-replication":
                    return RehostResource(args, UnitState.d, manager);

                case "set-pgsql-replication-nodeparam":
                    if (args.Length > 2)
                    {
                        var vhostVip = args[0].ToUpper();
                        var vhostName = args[1].ToUpper();
                        PgsqlReplication key;
                        if (manager.A(vhostVip, out VirtualHost vhost) && vhost.A(vhostName, out key))
                        {
                            var newNodes = new List<ReplicationNode>();
                            var h = new HashSet<string>();//ensure destination are unique
                            // Each argument from args[2] on must parse, must not name a node the
                            // vhost already holds, and must not repeat a name within this call.
                            // Any failure returns false before key.B() is changed.
                            for (int i = 2; i < args.Length; i++)
                            {
                                if (!ReplicationNode.A(args[i], manager, out ReplicationNode node)||
                                    vhost.A(node.bst.b(), out HostEntry _)||
                                    !h.Add(node.bst.b()))
                                    return false;
                                newNodes.Add(node);
                            }
                            // Existing B() entries whose bst.b() name appears in the new set are
                            // replaced in place, and h.Remove lets each name replace only its
                            // first existing match. Names not matched are appended, so existing
                            // [R1, R2] with new [R2, R3] becomes [R1, new R2, R3].
                            for (int i = 0; i < key.B().Count; i++)
                            {
                                var node = key.B()[i];
                                if (!h.Remove(node.bst.b()))
                                    continue;
                                for (int j = 0; j < newNodes.Count; j++)
                                {
                                    if (newNodes[j].bst.b() == node.bst.b())
                                    {
                                        key.B()[i] = newNodes[j];
                                        newNodes.RemoveAt(j);
                                        break;
                                    }
                                }
                            }
                            key.B().AddRange(newNodes);
                            return true;
                        }
                    }
                    return false;

                case "add-tunnel":
                case "update-tunnel":
                    // Both commands require args[0] to name an existing vhost. Tunnel lookups use
                    // args[0] as given, without uppercasing.
                    if (args.Length > 0 && !string.IsNullOrEmpty(args[0]))
                    {
                        if (!manager.A(args[0], out VirtualHost _))
                            return false;
                        Tunnel t;
                        bool enable;
                        if (command.EndsWith("add-tunnel"))
                        {
                            // add-tunnel needs at least five arguments, no existing tunnel under
                            // args[0], and non-empty values in args[2] to args[4].
                            if (!(args.Length >= 5 &&
                                !manager.A(args[0], out t) &&
                                !string.IsNullOrEmpty(args[2]) &&
                                !string.IsNullOrEmpty(args[3]) &&
                                !string.IsNullOrEmpty(args[4])))
                            {
                                return false;
                            }
                            t = new Tunnel();
                            t.bth = args[0];
                            // An optional args[5] must name an existing vhost, which is stored in
                            // bti. An unknown name returns false before manager.A(t) registers the
                            // tunnel.
                            if (args.Length >= 6 &&
                                !manager.A(args[5].ToUpper(), out t.bti)) {
                                return false;
                            }
                            enable = ArgumentParser.c(args[1]);
                            manager.A(t);
                        }
                        else
                        {
                            if (!manager.A(args[0], out t))
                            {
                                return false;
                            }
                            // update-tunnel keeps the current enabled state unless args[1] is
                            // non-empty. enable is false only when btj is EventKind.b.
                            enable = t.btj != EventKind.b;
                            if (!string.IsNullOrEmpty(args[1]))
                            {
                                enable = ArgumentParser.c(args[1]);
                            }
                        }
                        // After either branch, btj is set from enable through a cast to EventKind
                        // of 1 or 3.
                        t.btj = (EventKind)(enable ? 1 : 3);
                        // args[2] to args[4] overwrite their fields only when non-empty, so
                        // update-tunnel can change some fields and keep others. btk is stored
                        // uppercase.
                        if (args.Length > 2 && !string.IsNullOrEmpty(args[2]))
                            t.btk = args[2].ToUpper();
                        if (args.Length > 3 && !string.IsNullOrEmpty(args[3]))
                            t.B = args[3];
                        if (args.Length > 4 && !string.IsNullOrEmpty(args[4]))
                        {
                            // A non-empty args[4] replaces the whole btl list with its
                            // '|'-separated entries, skipping empty pieces such as the middle of
                            // 'a||b'. If TunnelEntry.A throws on an entry, the case returns false;
                            // the fields set above stay changed, and for add-tunnel the tunnel
                            // stays registered.
                            t.btl = new List<TunnelEntry>();
                            var ports = args[4].Split('|');
                            for (var i = 0; i < ports.Length; i++)
                            {
                                var port = ports[i];
                                if (!string.IsNullOrEmpty(port))
                                {
                                    try
                                    {
                                        t.btl.Add(TunnelEntry.A(port));
                                    }
                                    catch
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                        return true;
                    }
                    return false;

                case "remove-tunnel":
                    if (args.Length > 0)
                    {
                        // Passes on the result of manager.E(args[0]) as a bool.
                        if (!manager.E(args[0]))
                            return false;
                        return true;
                    }
                    return false;

                case "rename-vhost-tunnels":
                    if (args.Length > 1)
                    {
                        var oldName = args[0].ToUpper();
                        var newName = args[1].ToUpper();
                        // The vhost under the new name is looked up once. Every tunnel whose bti
                        // has an Item.a() equal to the old name is pointed at that object, and the
                        // case returns true whether or not anything matched.
                        manager.A(newName, out VirtualHost vhost);
                        foreach (var t in manager.H())
                        {
                            if (t.bti != null && ((Item)t.bti).a() == oldName)
                                t.bti = vhost;
                        }
                        return true;
                    }
                    return false;


                case "update-addressfilter":
                    if (args.Length > 0)
                    {
                        // XmlResolver is set to null before LoadXml so the parser does not resolve
                        // external resources the text refers to. Malformed XML returns false.
                        var xmldoc = new System.Xml.XmlDocument();
                        xmldoc.XmlResolver = null;
                        try
                        {
                            xmldoc.LoadXml(args[0]);
                        }
                        catch
                        {
                            return false;
                        }
                        // Only child elements named 'filter' are used. The first one that
                        // AddressFilter.A rejects ends the loop; filters before it have already
                        // been passed to manager.A, and the case still returns true.
                        foreach (var xmlNode in xmldoc.DocumentElement.ChildNodes)
                        {
                            var elem = xmlNode as System.Xml.XmlElement;
                            if (elem == null || elem.Name != "filter")
                                continue;
                            if (!AddressFilter.A(elem, out AddressFilter filter))
                                break;
                            manager.A(filter);
                        }
                        return true;
                    }
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Shared by the remove commands: args[0] is the vhost and args[1] the resource name, both
        /// uppercased. kind is the UnitState passed with the name to the vhost lookup.
        /// </summary>
        private static bool RemoveResource(string[] args, UnitState kind, ClusterManager manager)
        {
            if (args.Length > 1)
            {
                var vhostName = args[0].ToUpper();
                var subName = args[1].ToUpper();
                Resource instance;
                if (manager.A(vhostName, out VirtualHost vhost) && vhost.A(kind, subName, out instance))
                {
                    vhost.a(instance);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts the resource only while the vhost's e() is in EventKind.B. Once the resource is
        /// found, it returns true even if nothing changed.
        /// </summary>
        private static bool StartResource(string[] args, UnitState kind, ClusterManager manager)
        {
            if (args.Length > 1)
            {
                var vhostName = args[0].ToUpper();
                var subName = args[1].ToUpper();
                Resource instance;
                if (manager.A(vhostName, out VirtualHost vhost) && vhost.A(kind, subName, out instance))
                {
                    if (vhost.e() != null && vhost.e().a() == EventKind.B)
                        instance.A(EventKind.B);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Always sets EventKind.a, then also EventKind.b when args[2] is 'disabled' in any case.
        /// There is no check on the vhost's e().
        /// </summary>
        private static bool StopResource(string[] args, UnitState kind, ClusterManager manager)
        {
            if (args.Length > 1)
            {
                var vhostName = args[0].ToUpper();
                var subName = args[1].ToUpper();
                if (manager.A(vhostName, out VirtualHost vhost) && vhost.A(kind, subName, out Resource instance))
                {
                    instance.A(EventKind.a);
                    if (args.Length > 2 && args[2].Equals("disabled", StringComparison.OrdinalIgnoreCase))
                        instance.A(EventKind.b);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves a resource between vhosts. args[1] supplies the target name and args[0] the source
        /// name; because both parses write subName, the value from args[0] is the one used. Both
        /// vhosts must have e() in EventKind.B.
        /// </summary>
        private static bool RehostResource(string[] args, UnitState kind, ClusterManager manager)
        {
            if (args.Length > 1)
            {
                if (ArgumentParser.A(args[1], out string targetName, out string subName) &&
                    ArgumentParser.A(args[0], out string sourceName, out subName) &&
                    manager.A(sourceName.ToUpper(), out VirtualHost sourceVhost) &&
                    manager.A(targetName.ToUpper(), out VirtualHost targetVhost) &&
                    sourceVhost.A(kind, subName, out Resource instance) && 
                    sourceVhost.e() != null && sourceVhost.e().a() == EventKind.B &&
                    targetVhost.e() != null && targetVhost.e().a() == EventKind.B)
                {
                    // The resource gets the target name as written, not uppercased. It then leaves
                    // the source through a() before joining the target through A().
                    instance.A(targetName);
                    sourceVhost.a(instance);
                    targetVhost.A(instance);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Indexes Slots by the enum's integer value. The &amp;&amp; short-circuit keeps A() from
        /// being called on an empty slot, so a slot counts as assigned only when both the slot and
        /// its A() result are non-null.
        /// </summary>
        private bool IsSlotAssigned(Slot slot)
        {
            return this.Slots[(int)slot] != null && this.Slots[(int)slot].A() != null;
        }
    }
}
