using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// Writes files through a temporary file beside the target, so a failed write never leaves a
/// half-written target behind.
/// </summary>
public static class AtomicFileWriter
{
    /// <summary>
    /// Saves the document to a temporary file, lets the caller validate it, then replaces the
    /// target. On any exception the old target is untouched and the temporary file is removed.
    /// </summary>
    public static void SaveXDocument(XDocument doc, string path, Action<string> validateTempFile)
    {
        string tempPath = CreateTempPath(path);
        try
        {
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, NewLineHandling = NewLineHandling.Entitize };
            using (var writer = XmlWriter.Create(tempPath, settings))
            {
                doc.Save(writer);
            }

            validateTempFile(tempPath);
            SafeMove(tempPath, path);
        }
        finally
        {
            TryDelete(tempPath);
        }
    }

    /// <summary>Writes UTF-8 text (no extra BOM) atomically.</summary>
    public static void WriteAllText(string path, string content)
    {
        string tempPath = CreateTempPath(path);
        try
        {
            File.WriteAllText(tempPath, content, new UTF8Encoding(false));
            SafeMove(tempPath, path);
        }
        finally
        {
            TryDelete(tempPath);
        }
    }

    /// <summary>Moves a file over the destination, replacing it where it exists.</summary>
    public static void SafeMove(string source, string destination)
    {
        string? dir = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        File.Move(source, destination, overwrite: true);
    }

    private static string CreateTempPath(string path)
    {
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        return Path.GetFullPath(path) + ".tmp." + Guid.NewGuid().ToString("N")[..8];
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
