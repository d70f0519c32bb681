/*
 * Privilege values that combine as bits; Write is 14 (2+4+8), All and Full are 15.
 */
namespace ObtaLio
{
	public enum AclPrivilege
	{
		None = 0,
		Read = 1,
		ReadSensitive = 2,
		Control = 4,
		Edit = 8,
		All = 15,
		Write = 14,
		Full = 15
	}
}
