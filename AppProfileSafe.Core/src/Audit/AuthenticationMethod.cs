namespace AppProfileSafe.Core.Audit
{
    /// <summary>
    /// Represents the authentication method used to verify user identity.
    /// </summary>
    public enum AuthenticationMethod
    {
        /// <summary>
        /// Windows integrated authentication (NTLM/Kerberos). User is authenticated via Active Directory.
        /// </summary>
        Windows,

        /// <summary>
        /// Local password authentication.
        /// </summary>
        Local,

        /// <summary>
        /// Authentication method not recorded or not recognised.
        /// </summary>
        Unknown
    }
}
