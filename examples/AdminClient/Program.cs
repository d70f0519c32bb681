// Example admin client: sends one command with its arguments to a clusterd instance, prints the
// reply and exits with its status. The instance is the command-line tool's active connection
// (Active.Target and Active.DxlPort of its config.json; by default localhost:7980). The instance's
// monitor hands the command to the coordinator of group "app".
// With "-u user:password" first it is a remote client of the instance's client port (Active.DxlPort
// set to it, clientPort of the instance): it answers the instance's request-pap with the user and
// password, attaches (prints the session's grant) and then sends the command, if one is given.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Monitoring;
using Policy;

static class AdminClient
{
	static int Main(string[] args)
	{
		string[] login = args.Length > 1 && args[0] == "-u" ? args[1].Split(':', 2) : null;
		if (login != null) args = args.Skip(2).ToArray();
		if (args.Length == 0 && login == null)
		{
			Console.Error.WriteLine("usage: AdminClient [-u user:password] command [argument...]");
			return 2;
		}
		DxCmd.DxCmdConfig active = DxCmd.DxCmdConfigFile.ReadConfig().Active;
		IPAddress address = Dns.GetHostAddresses(active.Target).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
		CommandMessage request = new CommandMessage();
		request.A(args.FirstOrDefault() ?? "");
		request.A(Guid.NewGuid());
		request.d().AddRange(args.Skip(1));
		ClusterCommand command = new ClusterCommand(request);
		ClusterCommand attach = null;
		using (Udp.DisposableResource client = Udp.DisposableResource.Connect(new IPEndPoint(address, active.DxlPort)))
		{
			client.A(new ProtocolHost.jw((reply, host) =>
			{
				if (login != null && !reply.B())
				{
					// The instance's requests: request-pap is answered with the user and password,
					// success (logged in) with attach, failure ends the run.
					CommandMessage answer = new CommandMessage(LogLevel.B);
					answer.A(Guid.NewGuid());
					switch (reply.d().FirstOrDefault())
					{
						case "request-pap":
							answer.d().AddRange(new[] { "response-pap", login[0], login.Length > 1 ? login[1] : "" });
							client.A(answer);
							break;
						case "success":
							answer.A("attach");
							attach = new ClusterCommand(answer);
							client.A(answer);
							break;
						case "failure":
							command.Fail(1, reply.d().Skip(1).DefaultIfEmpty("Login failed").First());
							break;
					}
					return;
				}
				if (attach != null && reply.G() == attach.ann.G())
				{
					Console.WriteLine(string.Join(" ", reply.d()));
					if (reply.D() != 0 || args.Length == 0) command.a(reply);
					else client.A(request);
					return;
				}
				if (!reply.IsFinal()) Console.WriteLine(string.Join(" ", reply.d()));
				command.a(reply);
			}));
			client.A(new ProtocolHost.jy(host => command.Fail(1, "The connection closed")));
			client.A();
			if (login == null) client.A(request);
			command.Wait(-1);
		}
		if (attach != null && command.ant.G() == attach.ann.G()) return command.ant.D();
		foreach (string line in command.ant.d()) Console.WriteLine(line);
		return command.ant.D();
	}
}
