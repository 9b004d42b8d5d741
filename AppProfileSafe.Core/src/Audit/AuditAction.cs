namespace AppProfileSafe.Core.Audit
{
    /// <summary>
    /// Represents specific actions that can be audited in the AppProfileSafe application.
    /// Each action corresponds to a distinct operation that should be tracked in the audit log.
    /// </summary>
    public enum AuditAction
    {
        /// <summary>
        /// Export operation started.
        /// </summary>
        ExportStarted,

        /// <summary>
        /// Export operation completed successfully without errors.
        /// </summary>
        ExportCompleted,

        /// <summary>
        /// Export operation completed with some errors or warnings.
        /// </summary>
        ExportCompletedWithErrors,

        /// <summary>
        /// Export operation failed completely and could not be completed.
        /// </summary>
        ExportFailed,

        /// <summary>
        /// Import operation started.
        /// </summary>
        ImportStarted,

        /// <summary>
        /// Import operation completed successfully without errors.
        /// </summary>
        ImportCompleted,

        /// <summary>
        /// Import operation completed with some errors or warnings.
        /// </summary>
        ImportCompletedWithErrors,

        /// <summary>
        /// Import operation failed completely and could not be completed.
        /// </summary>
        ImportFailed,

        /// <summary>
        /// Registry-to-filesystem mapping configuration was changed.
        /// </summary>
        MappingConfigurationChanged,

        /// <summary>
        /// Application settings were changed.
        /// </summary>
        SettingsChanged,

        /// <summary>
        /// Application definition file validation failed (schema or Pattern/EffectivePath constraints).
        /// </summary>
        AppSchemaValidationFailed,

        /// <summary>
        /// Unauthorized access attempt.
        /// </summary>
        UnauthorizedAccess,

        /// <summary>
        /// Audit log integrity check failed (tamper detected).
        /// </summary>
        IntegrityCheckFailed,

        /// <summary>
        /// Personal data export requested (GDPR Art. 20).
        /// </summary>
        PersonalDataExported,

        /// <summary>
        /// Personal data import requested (GDPR Art. 20).
        /// </summary>
        PersonalDataImported,

        /// <summary>
        /// Dry-run executed.
        /// </summary>
        DryRunExecuted,

        /// <summary>
        /// Simulated mapping executed.
        /// </summary>
        SimulateMappingExecuted,

        /// <summary>
        /// Audit log file was rotated after exceeding the configured size threshold.
        /// </summary>
        LogRotation,

        /// <summary>
        /// Audit log file was removed due to retention policy.
        /// </summary>
        LogArchived,

        /// <summary>
        /// Dry-run failed after validation.
        /// </summary>
        DryRunFailed
    }
}
