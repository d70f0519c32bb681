namespace DxCmd.Commands.Policy
{
	/// <summary>
	/// A policy command; the documentation's example template gives these no placeholder example.
	/// </summary>
	internal class PolicySubcommand : DxCommand
	{
		internal PolicySubcommand(string name, string description) : base(name, description)
		{
		}
	}
}
