/*
 * Manages a named file share for a virtual host. The share's path, remark, user limit, cache mode,
 * writable flag and access grants are read from and written to the share's XML config. Options
 * arrive as "/key:value" strings through ApplyOptions and grants only accumulate, never being
 * removed. UpdateShare loads the config, applies new options, and then ApplyUpdate writes them
 * back through the EditShare callback; in vhost mode it also checks that every granted account
 * name resolves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Xml;
using D;
using Kerberos.Interop;
using Platform.Services;

namespace ClusterManagement;

public class FileShareInstance : VhostWorkerBase
{
	private string sharePath = string.Empty;

	private List<string> options = new List<string>();

	private string remark = string.Empty;

	/// <summary>
	/// True unless a /users option or a config without allowmaximum="true" limits the share.
	/// </summary>
	private bool unlimited = true;

	private string maxUsers = "0";

	private string cacheMode = "manual";

	private bool writable = false;

	private bool updatePending = false;

	/// <summary>
	/// Entries look like "account,RIGHT", with the right upper-cased; duplicates are never added.
	/// </summary>
	private List<string> grants = new List<string>();

	public FileShareInstance()
		: base("VFS", "fileshare", ComponentType.vFileShare, alwaysSupported: true, alwaysControllerNode: false)
	{
		targetnode = "share";
	}

	public override string Name
	{
		get { return base.Name; }
		// Setting the name also resets the remark to it, so a /remark option or config comment
		// must come after the name is set.
		set
		{
			base.Name = value;
			remark = value;
		}
	}
	
	public string SharePath()
	{
		return sharePath;
	}

	public void SetSharePath(string value)
	{
		sharePath = value;
	}

	public List<string> ShareOptions()
	{
		return options;
	}

	/// <summary>
	/// Options are matched by prefix, ignoring case; the value is the text after the first colon.
	/// For example, "/users:10" sets a limit of 10 users, and "/grant:everyone,full" stores
	/// "everyone,FULL" and makes the share writable.
	/// </summary>
	public void ApplyOptions(List<string> value)
	{
		options = value;
		foreach (string item in value)
		{
			if (item.ToLower().StartsWith("/unlimited"))
			{
				unlimited = true;
				continue;
			}
			if (item.ToLower().StartsWith("/users"))
			{
				unlimited = false;
				maxUsers = item.Split(':')[1];
				continue;
			}
			if (item.ToLower().StartsWith("/remark"))
			{
				remark = item.Split(':')[1];
				continue;
			}
			if (item.ToLower().StartsWith("/cache"))
			{
				cacheMode = item.Split(':')[1];
				continue;
			}
			if (item.ToLower().StartsWith("/grant"))
			{
				string text = item.Split(':')[1];
				string[] array = text.Split(',');
				// Only the right is upper-cased; the account part keeps its case for the duplicate
				// check.
				array[1] = array[1].ToUpper();
				text = string.Join(",", array);
				if (!grants.Contains(text))
				{
					grants.Add(text);
				}
				// Only an everyone grant changes writable, and only exactly "everyone,FULL" sets
				// it to true; any other everyone right clears it.
				if (text.StartsWith("everyone"))
				{
					writable = text.Equals("everyone,FULL", StringComparison.OrdinalIgnoreCase);
				}
				continue;
			}
		}
	}

	public bool IsUpdateInProgress()
	{
		return updatePending;
	}

	/// <summary>
	/// The incoming name must have the form NAME=PATH. For example, "DOCS=/srv/docs" gives name
	/// DOCS and path /srv/docs; without exactly one '=' the command is rejected.
	/// </summary>
	protected override void ApplyParameters(IList<string> args, IList<byte[]> state)
	{
		string[] array = Name.Split('=');
		if (array.Length != 2)
		{
			throw new CommandException("Invalid share name, use NAME=PATH");
		}
		Name = array[0];
		SetSharePath(array[1]);
		if (args.Count > 0)
		{
			ApplyOptions(new List<string>(args));
		}
	}

	protected override void StartInstance()
	{
		psinfo();
		removePendingDeleteFs(remove: true);
		moveTargetFile(frompending: true);
		if (!prep("VFS", 0))
		{
			return;
		}
		if (!vhostMode)
		{
			if (sharePath.Length > 2 && !Directory.Exists(sharePath))
			{
				Directory.CreateDirectory(sharePath);
			}
			permissions();
			HealthMonitorAdd(null);
		}
	}

	protected override void ReadConfig(XmlElement parms)
	{
		base.ReadConfig(parms);
		if (parms.HasAttribute("path"))
		{
			sharePath = parms.GetAttribute("path");
		}
		if (parms.HasAttribute("comment"))
		{
			remark = parms.GetAttribute("comment");
		}
		// A missing attribute means limited, and values are compared ignoring case, so the "True"
		// written by WriteConfig reads back as true.
		unlimited = parms.HasAttribute("allowmaximum") && parms.GetAttribute("allowmaximum").Equals("true", StringComparison.OrdinalIgnoreCase);
		if (parms.HasAttribute("maximumallowed"))
		{
			maxUsers = parms.GetAttribute("maximumallowed");
		}
		if (parms.HasAttribute("cache"))
			cacheMode = parms.GetAttribute("cache");
		writable = parms.HasAttribute("writable") && parms.GetAttribute("writable").Equals("true", StringComparison.OrdinalIgnoreCase);
		// A writable share always carries the everyone,FULL grant. Grants from the config are
		// merged into the existing list instead of replacing it.
		if (writable && !grants.Contains("everyone,FULL"))
		{
			grants.Add("everyone,FULL");
		}
		XmlNodeList xmlNodeList = parms.SelectNodes("grants/grant");
		foreach (XmlNode item in xmlNodeList)
		{
			if (!grants.Contains(item.InnerText))
			{
				grants.Add(item.InnerText);
			}
		}
	}

	/// <summary>
	/// Sets the name only if the element has none; an existing name that differs, ignoring case,
	/// aborts the write. The other attributes are always rewritten.
	/// </summary>
	protected override void WriteConfig(XmlElement out_xml)
	{
		if (!out_xml.HasAttribute("name") || string.IsNullOrEmpty(out_xml.GetAttribute("name")))
		{
			out_xml.SetAttribute("name", Name.ToUpper());
		}
		else if (!out_xml.GetAttribute("name").Equals(Name, StringComparison.OrdinalIgnoreCase))
		{
			throw new Exception($"Share name mismatch: controller={Name}, config={out_xml.GetAttribute("name")}");
		}
		if (!string.IsNullOrEmpty(sharePath))
		{
			out_xml.SetAttribute("path", sharePath);
		}
		out_xml.SetAttribute("comment", remark);
		// bool.ToString writes "True" or "False", which ReadConfig accepts because it ignores
		// case.
		out_xml.SetAttribute("allowmaximum", unlimited.ToString());
		out_xml.SetAttribute("maximumallowed", maxUsers);
		out_xml.SetAttribute("cache", cacheMode);
		out_xml.SetAttribute("writable", writable.ToString());
		if (grants.Count > 0)
		{
			// Any existing grants element is removed and a fresh one is built from the in-memory
			// list, so the config holds each grant once.
			XmlNodeList xmlNodeList = out_xml.SelectNodes("grants");
			foreach (XmlNode item in xmlNodeList)
			{
				out_xml.RemoveChild(item);
			}
			XmlElement xmlElement = out_xml.OwnerDocument.CreateElement("grants");
			{
				foreach (string item2 in grants)
				{
					XmlElement xmlElement2 = out_xml.OwnerDocument.CreateElement("grant");
					xmlElement2.InnerText = item2;
					xmlElement.AppendChild(xmlElement2);
				}
			}
			out_xml.AppendChild(xmlElement);
		}
	}

	private void permissions()
	{
	}

	protected override void StopInstance()
	{
	}

	[Command("update-share")]
	internal void UpdateShare(IList<string> parameters)
	{
		// Parameters are vhost name, share name, then optional "/key:value" options from index 2
		// on.
		CheckParamLimits(parameters, 2);
		SetVhostName(parameters[0]);
		Name = parameters[1];
		Load();
		if (parameters.Count > 2)
		{
			List<string> list = new List<string>();
			{
				for (int i = 2; i < parameters.Count; i++)
				{
					list.Add(parameters[i]);
				}
				ApplyOptions(list);
			}
		}
		ApplyUpdate();
		LogStatus(GetStatus(), string.Format("UpdateShare completed with status {0}", GetStatus()));
	}

	/// <summary>
	/// Writes the share config first, on every node. Only the node running the share goes on; in
	/// vhost mode it validates grants instead of applying them.
	/// </summary>
	public void ApplyUpdate()
	{
		updatePending = false;
		LogD(4406, "[{0}] *****Starting update share for [{1}]*****", Name, Name);
		Node(ConfigOperations.Edit, new EditCallback(EditShare), true);
		if (!isControllerNode)
		{
			LogD(4407, "[{0}] Current node does not participate in virtual host.  File share is not updated.", Name);
			return;
		}
		if (vhostMode)
		{
			List<string> list = new List<string>();
			// Each grant account is checked by translating it to a security identifier. All
			// failures are gathered so one exception names every unresolved account.
			foreach (string grant in options.Where(item => item.ToLower().StartsWith("/grant")).Select(item => item.Split(':')[1]))
			{
				string[] array = grant.Split(',');
				string text = array[0];
				try
				{
					NTAccount nTAccount = new NTAccount(text);
					nTAccount.Translate(typeof(SecurityIdentifier));
				}
				catch (Exception ex)
				{
					list.Add($"\"{text}\": {ErrorFormatter.Format(ex)}");
				}
			}
			if (list.Count > 0)
			{
				throw new Exception($"Failed to resolve user/group account(s), please verify that the name(s) are valid: {string.Join(", ", list)}");
			}
			return;
		}
		psUpdate();
		LogD(4408, "[{0}] File share update complete", Name);
	}

	private void psUpdate()
	{
	}

	protected override void StartContainer()
	{
		if (!vhostMode)
		{
			psinfo();
			if (!supported("VFS"))
			{
				return;
			}
			if (sharePath.Length > 2 && !Directory.Exists(sharePath))
			{
				Directory.CreateDirectory(sharePath);
			}
			permissions();
			HealthMonitorAdd(null);
		}
	}

	protected override void StopContainer()
	{
	}

	public override void OnSuspend(bool enabled)
	{
	}

	public override void OnResume(bool enabled)
	{
	}

	private void psinfo()
	{
		throw new CommandException(4414, string.Format("[{0}] File share is not supported on {1}", Name, HostUtilities.DataRoot()));
	}

	/// <summary>
	/// Runs only when enabled and prep succeeds. Errors set status 1 and are logged, and the
	/// closing log line is written in every case.
	/// </summary>
	public override void OnNodeAdded(bool enabled)
	{
		if (!enabled || !prep("VFS", 0))
		{
			return;
		}
		removePendingDeleteFs(remove: true);
		moveTargetFile(frompending: true);
		try
		{
			LogD(4409, "[{0}] Preparing file share on node added to vhost", Name);
			psinfo();
			if (!vhostMode)
			{
				permissions();
			}
		}
		catch (Exception e)
		{
			Log(e);
			vstatus = 1;
			LogStatus(1, e.Message);
		}
		finally
		{
			LogD(4410, "[{0}] File share prepared for use on new node", Name);
		}
	}

	/// <summary>
	/// Serialises the current share settings into the edited element before passing it on to
	/// base.Arg.
	/// </summary>
	private void EditShare(XmlElement pars)
	{
		WriteConfig(pars);
		base.Arg(pars);
	}
}
