using System;
using System.Collections.Generic;
using System.IO;

namespace AppProfileSafe.Shared.Configuration;

/// <summary>
/// Validates that all required external configuration files exist before the application
/// proceeds with runtime logic.
///
/// Fail-closed: any missing configuration file causes an exception.
/// </summary>
public static class ConfigIntegrityValidator
{
    /// <summary>
    /// Checks that every configured file path points to an existing file.
    ///
    ///   - eventpipeline.xml (EventPipelineConfigPath) — always required
    ///   - siem.xml, webhook.xml — required to exist when a path is configured
    ///   - redaction.xml — always required (must be configured and exist)
    /// </summary>
    /// <param name="config">Runtime configuration service providing resolved paths.</param>
    /// <exception cref="ConfigIntegrityException">
    /// One or more required configuration files are missing or inaccessible.
    /// </exception>
    public static void Validate(IConfigService config, IEventPipelinePaths pipelinePaths)
    {
        // Every failure is collected before throwing, so one exception lists all missing files
        // instead of stopping at the first.
        var missing = new List<string>();

        // eventpipeline.xml is the foundation of the event pipeline — always required.
        if (!File.Exists(config.EventPipelineConfigPath))
        {
            missing.Add("eventpipeline.xml: " + config.EventPipelineConfigPath);
        }

        // siem.xml and webhook.xml are only checked when a path is configured.
        if (!string.IsNullOrEmpty(config.SiemConfigPath) && !File.Exists(config.SiemConfigPath))
        {
            missing.Add("siem.xml: " + config.SiemConfigPath);
        }

        // An empty or null webhook path skips the check, so leaving it unset is accepted while a
        // set but absent file is not.
        if (!string.IsNullOrEmpty(config.WebhookConfigPath) && !File.Exists(config.WebhookConfigPath))
        {
            missing.Add("webhook.xml: " + config.WebhookConfigPath);
        }

        // redaction.xml is required for fail-closed redaction.
        if (string.IsNullOrEmpty(config.RedactionConfigPath))
        {
            // Unlike siem and webhook, an unset redaction path counts as missing, so startup
            // always needs a redaction file.
            missing.Add("redaction.xml: (not configured — required for fail-closed redaction)");
        }
        else if (!File.Exists(config.RedactionConfigPath))
        {
            missing.Add("redaction.xml: " + config.RedactionConfigPath);
        }

        // Nothing is thrown when every check passes; callers treat a normal return as the files
        // being present.
        if (missing.Count > 0)
        {
            throw new ConfigIntegrityException(
                "Required configuration files are missing. Application startup aborted for security reasons.\n\n" +
                "Missing files:\n• " + string.Join("\n• ", missing));
        }
    }
}

/// <summary>
/// Thrown when one or more required configuration files are missing or inaccessible.
/// </summary>
public class ConfigIntegrityException : Exception
{
    /// <summary>
    /// Creates a new instance with the specified error message.
    /// </summary>
    /// <param name="message">Human-readable description of the missing files.</param>
    public ConfigIntegrityException(string message) : base(message) { }
}
