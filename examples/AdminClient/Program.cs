// Example admin client: sends one command with its arguments to a clusterd instance, prints the
// reply and exits with its status. The instance is the command-line tool's active connection
// (Active.Target and Active.DxlPort of its config.json; by default localhost:7980). The instance's
// monitor hands the command to the coordinator of group "app".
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
		if (args.Length == 0)
		{
			Console.Error.WriteLine("usage: AdminClient command [argument...]");
			return 2;
		}
		DxCmd.DxCmdConfig active = DxCmd.DxCmdConfigFile.ReadConfig().Active;
		IPAddress address = Dns.GetHostAddresses(active.Target).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
		CommandMessage request = new CommandMessage();
		request.A(args[0]);
		request.A(Guid.NewGuid());
		request.d().AddRange(args.Skip(1));
		ClusterCommand command = new ClusterCommand(request);
		using (Udp.DisposableResource client = Udp.DisposableResource.Connect(new IPEndPoint(address, active.DxlPort)))
		{
			client.A(new ProtocolHost.jw((reply, host) =>
			{
				if (!reply.IsFinal()) Console.WriteLine(string.Join(" ", reply.d()));
				command.a(reply);
			}));
			client.A(new ProtocolHost.jy(host => command.Fail(1, "The connection closed")));
			client.A();
			client.A(request);
			command.Wait(-1);
		}
		foreach (string line in command.ant.d()) Console.WriteLine(line);
		return command.ant.D();
	}
}
