/*
 * Credential kinds; Unrecognized is zero, the value of a default instance.
 */
namespace ObtaLio
{
	public enum CredentialType
	{
		Unrecognized,
		Password,
		KerberosTgt
	}
}
