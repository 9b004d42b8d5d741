using System;
using AppProfileSafe.Core.Services;

namespace AppProfileSafe.CLI;

public sealed class ConsoleProgressReporter : IProgressCallback
{
    private readonly bool _isSilent;

    public ConsoleProgressReporter(bool isSilent)
    {
        _isSilent = isSilent;
    }

    public void ReportOperation(string appName, string operation, bool success)
    {
        // Silent mode suppresses all output here, errors included.
        if (_isSilent)
            return;

        var result = success ? "Success" : "Error";
        // Fields are joined with '|' without escaping, so a pipe inside appName or operation adds
        // extra fields for anyone splitting the line.
        Console.WriteLine($"Operation|{appName}|{operation}|{result}");
    }

    public void ReportRegistryOperation(string appName, string registryPath, bool success)
    {
        if (_isSilent)
            return;

        var result = success ? "Success" : "Error";
        Console.WriteLine($"Registry|{appName}|{registryPath}|{result}");
    }

    public void ReportFileOperation(string appName, string message, bool success)
    {
        if (_isSilent)
            return;

        var result = success ? "Success" : "Error";
        Console.WriteLine($"File|{appName}|{message}|{result}");
    }

    public void ReportDetailedProgress(string app, string type, string source, string destination, string result)
    {
        if (_isSilent)
            return;

        // Unlike the other reports, this line has no category prefix and prints the caller's
        // result text as given. Its first field is the app name, so readers can't tell it from the
        // fixed four-field lines by the first field alone.
        Console.WriteLine($"{app}|{type}|{source}|{destination}|{result}");
    }
}
