/*
 * Writers expose a Format name and save any ReportEnvelope to a path.
 */
namespace AppProfileSafe.Core.Reporting;

/// <summary>Format-agnostic writer for ReportEnvelope.</summary>
public interface IReportWriter
{
    string Format { get; }
    void Write<T>(ReportEnvelope<T> report, string outputPath);
}
