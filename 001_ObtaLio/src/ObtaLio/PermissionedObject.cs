/*
 * Contract for objects exposing a settable AclRecord through Acl.
 */
namespace ObtaLio
{
	public interface PermissionedObject
	{

		AclRecord Acl { get; set; }
	}
}
