using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.DryRun
{
    /// <summary>
    /// Writes a DiffReport to a CSV file (UTF-8 with BOM, ISO 8601 UTC timestamp).
    /// </summary>
    public static class DiffCsvWriter
    {
        private const string Header = "App,Type,Path,OldValue,NewValue,Action";

        /// <summary>
        /// Writes the report to the given file path. Creates parent directories if needed.
        /// </summary>
        /// <param name="report">The diff report to write.</param>
        /// <param name="filePath">Target file path (.csv).</param>
        /// <returns>True if successful; false on error.</returns>
        public static bool Write(DiffReport report, string filePath, bool restrictAcl = false)
        {
            // For a bare file name this yields an empty string, so nothing is created and the path
            // resolves against the current directory.
            string? dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The hash below is taken over this text without the BOM, so CsvHash never covers the
            // BOM bytes.
            string csvContent = BuildCsvContent(report);
            // UTF-8 with BOM for Excel compatibility
            string contentWithBom = "\uFEFF" + csvContent;

            if (restrictAcl)
            {
                if (!FileAclHelper.WriteAllTextRestricted(filePath, contentWithBom, null))
                {
                    // CsvFilePath and CsvHash keep their previous values when the restricted write
                    // fails.
                    return false;
                }
            }
            else
            {
                AtomicFileWriter.WriteAllText(filePath, contentWithBom);
            }

            report.CsvFilePath = filePath;
            report.CsvHash = ComputeHash(csvContent);
            return true;
        }

        /// <summary>
        /// Writes the report to a string (no file).
        /// </summary>
        public static string WriteToString(DiffReport report)
        {
            return BuildCsvContent(report);
        }

        /// <summary>
        /// Computes the SHA-256 hash of the CSV file content (for verification).
        /// </summary>
        public static string? ComputeFileHash(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            // ReadAllText consumes the BOM, so this hash matches the CsvHash stored by Write for
            // an unmodified file.
            string content = File.ReadAllText(filePath, new UTF8Encoding(true));
            return ComputeHash(content);
        }

        /// <summary>
        /// Generates a file name for the diff report based on its kind.
        /// </summary>
        public static string GenerateFileName(DiffReportKind kind)
        {
            // Colons are left out because Windows file names cannot contain them. With one-second
            // resolution, two reports of the same kind in one second get the same name.
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHHmmssZ", CultureInfo.InvariantCulture);
            return $"{kind}_{timestamp}.csv";
        }

        private static string BuildCsvContent(DiffReport report)
        {
            var sb = new StringBuilder();
            // AppendLine uses Environment.NewLine, so the line endings, and therefore the hash,
            // depend on the platform.
            sb.AppendLine(Header);
            foreach (var item in report.Items)
            {
                sb.AppendLine(CsvHelper.BuildRowExcelSafe(
                    item.App,
                    item.Type.ToString(),
                    item.Path,
                    item.OldValue,
                    item.NewValue,
                    item.Action.ToString()));
            }

            return sb.ToString();
        }

        private static string ComputeHash(string content)
        {
            using var sha = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            byte[] hash = sha.ComputeHash(bytes);
            // Yields 64 lowercase hex characters.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
