/*
 * Configuration state values; Unknown is zero, so a default value reads as Unknown.
 */
namespace ObtaLio
{
	public enum ConfStatus
	{
		Unknown,
		None,
		Active,
		Disabled,
		Frozen,
		Down
	}
}
