namespace AppProfileSafe.Core.Events
{
    /// <summary>
    /// Type of redaction applied to a field before leaving the machine.
    /// </summary>
    public enum RedactionType
    {
        /// <summary>
        /// Field is not included in the event at all.
        /// </summary>
        Suppress,

        /// <summary>
        /// Field is replaced by a salted SHA-256 hash.
        /// </summary>
        Hash,

        /// <summary>
        /// Field is partially masked (e.g. email local part, IP last octet).
        /// </summary>
        PartialMask
    }
}
