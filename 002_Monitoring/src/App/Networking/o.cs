namespace App.Networking
{
	/// <summary>
	/// The program's entry contract: a(args) runs it and returns the exit code. Platform.Services.
	/// DaemonHost implements it as Execute.
	/// </summary>
	public interface o
	{
		int a(string[] args);
	}
}
