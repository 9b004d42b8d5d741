namespace AppProfileSafe.Core.Audit
{
    /// <summary>
    /// Severity of a SIEM event per security classification.
    /// </summary>
    public enum EventSeverity
    {
        /// <summary>
        /// Informational events (e.g. Export/Import started).
        /// </summary>
        Info,

        /// <summary>
        /// Minor events (e.g. application schema validation failed, or an operation completed with errors).
        /// </summary>
        Warning,

        /// <summary>
        /// Significant events (e.g. export or import failed).
        /// </summary>
        Error,

        /// <summary>
        /// Critical security events (e.g. integrity check failed = potential data tampering).
        /// </summary>
        Critical
    }
}
