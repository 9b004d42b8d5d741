using System;
using System.Collections.Generic;
using System.Linq;

namespace AppProfileSafe.CLI;

/// <summary>
/// Reads the command line into <see cref="CliOptions"/>. Accepts <c>--name value</c>,
/// <c>--name=value</c> and <c>--name:value</c>, names case-insensitive. Never throws for unknown
/// options: they are kept in <see cref="CliOptions.ProvidedParameters"/> for
/// CliRunner.ValidateOptions to report.
/// </summary>
public static class CliArgumentParser
{
    // Options that take a value; all other known options are switches.
    private static readonly string[] ValueOptions =
    {
        "--manifestFile", "--apps", "--mappingFile", "--unc-user", "--unc-password",
        "--reportPath", "--reportFrom", "--reportTo", "--userSettingsFile"
    };

    private static readonly string[] SwitchOptions =
    {
        "--help", "--version", "--export", "--import", "--verify", "--provision-audit-key",
        "--generateComplianceReport", "--preflight", "--silentMode", "--simulate", "--noRestorePoint",
        "--ignoreRestorePointLimit", "--strictAppSchemaValidation", "--unc-credential-store"
    };

    /// <summary>Parses the arguments.</summary>
    public static CliOptions Parse(string[] args)
    {
        var options = new CliOptions();
        if (args == null)
        {
            return options;
        }

        for (int i = 0; i < args.Length; i++)
        {
            string token = args[i];
            // The short help forms the error text points to.
            if (token is "-h" or "-?" or "/?")
            {
                token = "--help";
            }

            string name = token;
            string? inlineValue = null;
            int separator = token.StartsWith("--", StringComparison.Ordinal) ? token.IndexOfAny(new[] { '=', ':' }) : -1;
            if (separator > 0)
            {
                name = token[..separator];
                inlineValue = token[(separator + 1)..];
            }

            string? valueOption = ValueOptions.FirstOrDefault(o => o.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (valueOption != null)
            {
                options.ProvidedParameters.Add(valueOption);
                string? value = inlineValue;
                // "--name value": the next token is the value unless it is another option.
                if (value == null && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    value = args[++i];
                }
                SetValue(options, valueOption, value);
                continue;
            }

            string? switchOption = SwitchOptions.FirstOrDefault(o => o.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (switchOption != null)
            {
                options.ProvidedParameters.Add(switchOption);
                // "--silentMode=false" switches it off; any other inline value leaves it on.
                SetSwitch(options, switchOption, inlineValue == null || !bool.TryParse(inlineValue, out bool on) || on);
                continue;
            }

            // Unknown option or stray value: kept without an inline value, so no secret reaches
            // the log.
            options.ProvidedParameters.Add(name);
        }

        return options;
    }

    private static void SetValue(CliOptions options, string option, string? value)
    {
        switch (option)
        {
            case "--manifestFile": options.ManifestFile = value; break;
            case "--mappingFile": options.MappingFile = value; break;
            case "--unc-user": options.UncUser = value; break;
            case "--unc-password": options.UncPassword = value; break;
            case "--reportPath": options.ReportPath = value; break;
            case "--reportFrom": options.ReportFrom = value; break;
            case "--reportTo": options.ReportTo = value; break;
            case "--userSettingsFile": options.UserSettingsFile = value; break;
            case "--apps": SetApps(options, value); break;
        }
    }

    /// <summary>
    /// "--apps a,b" gives the names; "--apps all" an empty list with AppsAllRequested; a missing
    /// or empty value leaves Apps null.
    /// </summary>
    private static void SetApps(CliOptions options, string? value)
    {
        List<string> names = (value ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        if (names.Count == 1 && names[0].Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            options.AppsAllRequested = true;
            options.Apps = new List<string>();
        }
        else
        {
            options.AppsAllRequested = false;
            options.Apps = names.Count > 0 ? names : null;
        }
    }

    private static void SetSwitch(CliOptions options, string option, bool on)
    {
        switch (option)
        {
            case "--help": options.ShowHelp = on; break;
            case "--version": options.ShowVersion = on; break;
            case "--provision-audit-key": options.ProvisionAuditKey = on; break;
            case "--preflight": options.Preflight = on; break;
            case "--silentMode": options.SilentMode = on; break;
            case "--simulate": options.Simulate = on; break;
            case "--noRestorePoint": options.NoRestorePoint = on; break;
            case "--ignoreRestorePointLimit": options.IgnoreRestorePointLimit = on; break;
            case "--strictAppSchemaValidation": options.StrictAppSchemaValidation = on; break;
            case "--unc-credential-store": options.UncUseCredentialStore = on; break;
            case "--export": if (on) options.Mode = CliMode.Export; break;
            case "--import": if (on) options.Mode = CliMode.Import; break;
            case "--verify": if (on) options.Mode = CliMode.Verify; break;
            case "--generateComplianceReport": if (on) options.Mode = CliMode.ComplianceReport; break;
        }
    }
}
