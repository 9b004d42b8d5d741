/*
 * Prints the CLI's usage text in one write to standard output: a version line, the call forms of
 * each mode, every option with its meaning, the licence note and the exit codes.
 */
using System;

namespace AppProfileSafe.CLI;

/// <summary>
/// Usage text of the CLI.
/// </summary>
public static class CliHelp
{
    /// <summary>Writes the usage text to standard output.</summary>
    public static void Print()
    {
        // The raw interpolated literal is dedented by the indentation of its closing quotes, so
        // the printed text starts at column 0, and its only interpolation is the version from
        // CliRunner.GetProductVersion. The option names here have to match those CliArgumentParser
        // recognises, and the exit codes are plain text, so both have to be kept in step with the
        // code by hand. The yyyy-MM-dd format for --reportFrom and --reportTo appears only here,
        // because the parser stores those values as unparsed strings. Print does not check
        // SilentMode, so suppressing help in silent runs is left to the caller.
        Console.WriteLine($"""
            AppProfileSafe.CLI {CliRunner.GetProductVersion()}
            Backs up and restores application settings (registry, files, folders).

            Usage:
              AppProfileSafe.CLI --export --manifestFile <path.xml> --apps <a,b> [--strictAppSchemaValidation]
              AppProfileSafe.CLI --import --manifestFile <path.xml> --apps <a,b|all> [--mappingFile <path.xml>]
                                 [--simulate] [--noRestorePoint] [--ignoreRestorePointLimit]
              AppProfileSafe.CLI --verify --manifestFile <path.xml> [--apps <a,b>]
              AppProfileSafe.CLI --generateComplianceReport [--reportFrom <yyyy-MM-dd>] [--reportTo <yyyy-MM-dd>]
              AppProfileSafe.CLI --preflight --manifestFile <path.xml> [--reportPath <path.json>]
              AppProfileSafe.CLI --provision-audit-key
              AppProfileSafe.CLI --help | --version

            Modes:
              --export                     Export the applications' settings into a backup described by the manifest.
              --import                     Restore the applications from a backup ("all" = every manifest entry).
              --verify                     Check a backup against its manifest (all entries without --apps).
              --generateComplianceReport   Write an HTML compliance report of the audit log (default: previous month).

            Options:
              --manifestFile <path.xml>    Backup manifest file (export target, import/verify source).
              --apps <a,b|all>             Application definitions (names, comma-separated).
              --mappingFile <path.xml>     Import: path mapping rules.
              --simulate                   Import: dry run, writes a DryRun CSV and changes nothing.
              --noRestorePoint             Import: do not create a system restore point.
              --ignoreRestorePointLimit    Import: continue when no restore point can be created.
              --strictAppSchemaValidation  Export: abort when an application definition fails schema validation.
              --preflight                  Run the preflight checks, alone or before export/import.
              --reportFrom / --reportTo    Compliance report period (ISO dates, inclusive).
              --reportPath <path.json>     File for the run report (or the standalone preflight report).
              --userSettingsFile <path>    User settings overriding the settings file's paths.
              --unc-user <user>            UNC share user (with --unc-password).
              --unc-password <password>    UNC share password (visible to other processes; prefer --unc-credential-store).
              --unc-credential-store       Use the Windows Credential Manager entry for the share.
              --silentMode                 No console output.
              --provision-audit-key        Create the machine's audit HMAC key (run elevated).
              --help, -h                   Show this help.
              --version                    Show the version.

            Every mode and --preflight need an Enterprise licence.
            Exit codes: 0 success, 1 invalid parameters, 2 system error, 3 licence error, 4 SIEM test failed,
                        5 audit trail violations, 6 items failed, 7 backup integrity failure.
            """);
    }
}
