using System;
using System.IO;
using AppProfileSafe.Core.Services;

namespace AppProfileSafe.CLI;

/// <summary>
/// Reports progress information to the console output.
/// </summary>
/// <remarks>Use this class in console applications or batch operations to receive progress updates via the
/// console's standard output stream. Progress information includes application names, operation types, and success or
/// error status. Console output can be suppressed through the constructor's silent flag. This class is suitable for
/// scenarios where visual feedback or logging of long-running operations is required in a command-line environment.
/// </remarks>
public sealed class ConsoleProgressReporter : IProgressCallback
{
    private readonly bool _isSilent;
    private readonly TextWriter? _output;

    // ***********************************
    // * Constants for output formatting *
    // ***********************************
    private static readonly string[] ProgressLineFields = new[] { "App", "Type", "Source", "Destination", "Result" };
    private const string ProgressLineSeparator = "|";

    // ***********************
    // * Constructors        *
    // ***********************
    public ConsoleProgressReporter(bool isSilent) : this(isSilent, null)
    {
    }

    /// <summary>
    /// With a null writer, output goes to the console's current standard output, looked up on every
    /// write.
    /// </summary>
    internal ConsoleProgressReporter(bool isSilent, TextWriter? output)
    {
        _isSilent = isSilent;
        _output = output;
    }

    // ***********************
    // * Private Properties *
    // ***********************
    private TextWriter Writer => _output ?? Console.Out;

    // ***********************
    // * Report Methods *
    // ***********************
    public void ReportOperation(string appName, string operation, bool success)
    {
        // Each report method returns at once when silent, so nothing is written.
        if (_isSilent)
        {
            return;
        }

        string status = success ? "Success" : "Error";
        const string type = "Operation";
        // Lines are pipe-separated; fields are not escaped, so a name or path holding "|" adds
        // extra columns to the line.
        Writer.WriteLine($"{type}|{appName}|{operation}|{status}");
    }

    public void ReportRegistryOperation(string appName, string registryPath, bool success)
    {
        if (_isSilent)
        {
            return;
        }

        string status = success ? "Success" : "Error";
        const string type = "Registry";
        Writer.WriteLine($"{type}|{appName}|{registryPath}|{status}");
    }

    public void ReportFileOperation(string appName, string message, bool success)
    {
        if (_isSilent)
        {
            return;
        }

        string status = success ? "Success" : "Error";
        const string type = "File";
        Writer.WriteLine($"{type}|{appName}|{message}|{status}");
    }

    public void ReportDetailedProgress(string app, string type, string source, string destination, string result)
    {
        if (_isSilent)
        {
            return;
        }

        Writer.WriteLine(FormatProgressLine(app, type, source, destination, result));
    }

    internal static string FormatProgressLine(string app, string type, string source, string destination, string result)
    {
        // Fields join in fixed order app, type, source, destination, result; for example ("A",
        // "File", "x", "y", "Success") gives "A|File|x|y|Success".
        return string.Join(ProgressLineSeparator, app, type, source, destination, result);
    }
}
