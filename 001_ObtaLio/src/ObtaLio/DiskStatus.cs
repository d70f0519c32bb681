/*
 * Disk states; Unknown is zero, so a default value reads as Unknown.
 */
namespace ObtaLio
{
	public enum DiskStatus
	{
		Unknown,
		None,
		Disabled,
		Active,
		Passive,
		Readonly,
		Missing
	}
}
