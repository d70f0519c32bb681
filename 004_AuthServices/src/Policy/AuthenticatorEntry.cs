namespace Policy
{
    /// <summary>
    /// An object protected by an access list (001 PermissionedObject, 002 Monitoring.N).
    /// </summary>
    public interface AuthenticatorEntry
    {
        AccessList Acl { get; set; }

        AccessList A() => Acl;

        void A(AccessList value) => Acl = value;
    }
}
