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
        /// Minor security events (e.g. unauthorized access attempt).
        /// </summary>
        Warning,

        /// <summary>
        /// Significant events that could indicate manipulation (e.g. schema validation failed).
        /// </summary>
        Error,

        /// <summary>
        /// Critical security events (e.g. integrity check failed = potential data tampering).
        /// </summary>
        Critical
    }
}
