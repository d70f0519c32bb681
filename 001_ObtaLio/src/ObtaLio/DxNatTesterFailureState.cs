/*
 * Reasons a NAT test can fail; None is zero, the default.
 */
namespace ObtaLio
{
	public enum DxNatTesterFailureState
	{
		None,
		DnsUnavailable,
		NatAgentUnavailable,
		Unknown
	}
}
