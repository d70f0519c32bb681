/*
 * NAT types a tester reports, starting at 1 so zero is unnamed.
 */
namespace ObtaLio
{
	public enum DxNatTesterNatType
	{
		Failed = 1,
		Unknown,
		NoNat,
		UnknownNat,
		PermissiveNat,
		SymmetricNat
	}
}
