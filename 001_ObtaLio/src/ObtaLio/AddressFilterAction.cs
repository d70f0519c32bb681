/*
 * Two actions for an address filter: Accept or Deny.
 */
using System.Reflection;

namespace ObtaLio
{
	public enum AddressFilterAction
	{
		[Obfuscation(Feature="renaming", Exclude=true)]
		Accept,
		[Obfuscation(Feature="renaming", Exclude=true)]
		Deny
	}
}
