using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// Secure-by-default XML loading/parsing for local XML files and schemas.
///
/// This repository should not parse untrusted XML with <c>XDocument.Load(path)</c>/<c>XDocument.Parse(xml)</c>
/// because those APIs do not necessarily have the hardened defaults we want (DTD processing disabled,
/// external XML resolvers blocked, and optional schema validation).
/// </summary>
public static class SafeXmlLoader
{
    /// <summary>
    /// Creates <see cref="XmlReaderSettings"/> with hardened defaults:
    /// DTDs are prohibited and external resolvers are blocked (prevents XXE / network access).
    /// </summary>
    private static XmlReaderSettings CreateSafeSettings()
    {
        // Every public entry point starts from these settings, so changing them changes all loads
        // in this class.
        return new XmlReaderSettings
        {
            // Require strict processing; we don't allow DTD (would enable XXE/entity expansion).
            DtdProcessing = DtdProcessing.Prohibit,

            // Disable external resource resolution (no file/network fetches during parsing).
            XmlResolver = null,
        };
    }

    /// <summary>
    /// Loads an XML file as <see cref="XDocument"/> using hardened settings.
    /// </summary>
    public static XDocument Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("XML path is required.", nameof(path));
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("XML file not found: " + path, path);
        }

        XmlReaderSettings settings = CreateSafeSettings();
        using XmlReader reader = XmlReader.Create(path, settings);
        // LoadOptions.None drops insignificant whitespace and line info, so reported positions
        // come only from reader exceptions.
        return XDocument.Load(reader, LoadOptions.None);
    }

    /// <summary>
    /// Loads an XML file and validates it against the provided schemas.
    /// Errors and warnings go to <paramref name="onValidationError"/> when given; otherwise they are
    /// collected and thrown together as an <see cref="XmlSchemaValidationException"/>.
    /// </summary>
    public static XDocument LoadAndValidate(string path, XmlSchemaSet schemas, ValidationEventHandler? onValidationError = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("XML path is required.", nameof(path));
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("XML file not found: " + path, path);
        }

        XmlReaderSettings settings = CreateSafeSettings();
        // Validation runs on the same hardened reader, so schema checks add nothing that would
        // reintroduce DTDs or resolvers.
        settings.ValidationType = ValidationType.Schema;
        settings.Schemas = schemas;
        // Warnings are reported as well as errors. With the default handler, a warning alone also
        // makes the load throw.
        settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;

        if (onValidationError is not null)
        {
            settings.ValidationEventHandler += onValidationError;
        }
        else
        {
            // Default behavior: capture errors and throw a consolidated exception at the end.
            var errors = new List<string>();
            // Events are collected instead of thrown so that one exception can list every problem
            // in the file.
            settings.ValidationEventHandler += (_, e) =>
            {
                string prefix = e.Severity == XmlSeverityType.Error ? "ERROR" : "WARN";
                errors.Add(prefix + ": " + e.Message);
            };

            using XmlReader reader = XmlReader.Create(path, settings);
            XDocument doc = XDocument.Load(reader, LoadOptions.None);
            // The document is fully loaded before the error check, so a file with schema errors
            // still costs a full parse before it is rejected.
            if (errors.Count > 0)
            {
                throw new XmlSchemaValidationException($"XML validation failed for '{path}':{Environment.NewLine}{string.Join(Environment.NewLine, errors)}");
            }

            return doc;
        }

        // Using callback style: load and let the caller's handler deal with validation events.
        using (XmlReader reader = XmlReader.Create(path, settings))
        {
            // Here the caller's handler decides the outcome; the document is returned even if that
            // handler recorded errors.
            return XDocument.Load(reader, LoadOptions.None);
        }
    }

    /// <summary>
    /// Parses an XML string as <see cref="XDocument"/> using hardened settings.
    /// </summary>
    public static XDocument Parse(string xmlContent)
    {
        // Whitespace-only content is rejected here, before the reader would fail on a missing root
        // element.
        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            throw new ArgumentException("XML content is required.", nameof(xmlContent));
        }

        XmlReaderSettings settings = CreateSafeSettings();
        using var textReader = new StringReader(xmlContent);
        using XmlReader reader = XmlReader.Create(textReader, settings);
        return XDocument.Load(reader, LoadOptions.None);
    }

    /// <summary>
    /// Reads an <see cref="XmlSchema"/> from a file using hardened settings (DTD prohibited, no resolver).
    /// </summary>
    public static XmlSchema ReadSchema(string schemaPath)
    {
        if (string.IsNullOrWhiteSpace(schemaPath))
        {
            throw new ArgumentException("Schema path is required.", nameof(schemaPath));
        }

        if (!File.Exists(schemaPath))
        {
            throw new FileNotFoundException("Schema file not found: " + schemaPath, schemaPath);
        }

        XmlReaderSettings settings = CreateSafeSettings();
        using FileStream stream = File.OpenRead(schemaPath);
        using XmlReader reader = XmlReader.Create(stream, settings);

        // No handler is passed, so schema syntax problems surface as exceptions from
        // XmlSchema.Read.
        return XmlSchema.Read(reader, validationEventHandler: null)
            ?? throw new XmlSchemaException("Failed to read schema: " + schemaPath);
    }

    /// <summary>
    /// Creates an <see cref="XmlReader"/> configured for a given file path using hardened settings.
    /// Useful when you want to keep control over how you read nodes/events.
    /// </summary>
    public static XmlReader CreateSafeReader(string path, Action<XmlReaderSettings>? additionalSettings = null)
    {
        XmlReaderSettings settings = CreateSafeSettings();

        // Allow callers to layer on additional settings,
        // but keep the security defaults stable.
        additionalSettings?.Invoke(settings);
        // These are set again after the callback, so a caller cannot turn DTDs or resolvers back
        // on.
        settings.DtdProcessing = DtdProcessing.Prohibit;
        settings.XmlResolver = null;

        // The caller owns the returned reader and must dispose it.
        return XmlReader.Create(path, settings);
    }

    /// <summary>
    /// Creates an <see cref="XmlReader"/> configured from a string using hardened settings.
    /// </summary>
    public static XmlReader CreateSafeReaderFromString(string xmlContent, Action<XmlReaderSettings>? additionalSettings = null)
    {
        XmlReaderSettings settings = CreateSafeSettings();
        additionalSettings?.Invoke(settings);
        settings.DtdProcessing = DtdProcessing.Prohibit;
        settings.XmlResolver = null;

        // The StringReader is not disposed here; its lifetime follows the returned XmlReader.
        var textReader = new StringReader(xmlContent);
        return XmlReader.Create(textReader, settings);
    }
}
