/*
 * Validates XML against an XSD file picked from a schema folder, either failing with an exception
 * or returning a list of messages. The two file-based methods check their arguments and file
 * existence, then hand the chosen paths to ValidateInternal. ValidateInternal throws when
 * validation reports anything. The string-based method repeats the same schema lookup and
 * validation inline but turns every problem into a list entry. In all three, the schema is
 * compiled first and a validating reader is then read to the end, because validation events only
 * fire while the document is being read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace AppProfileSafe.Core.Utils
{
    public static class XmlValidator
    {
        /// <summary>
        /// Blank arguments throw ArgumentException, and a missing XML or schema file throws
        /// FileNotFoundException, all before any parsing.
        /// </summary>
        public static void ValidateFileAgainstSchema(string schemaFolder, string xmlPath, string schemaFileName)
        {
            if (string.IsNullOrWhiteSpace(schemaFolder)) throw new ArgumentException("Schema folder is required.", nameof(schemaFolder));
            if (string.IsNullOrWhiteSpace(xmlPath))      throw new ArgumentException("XML path is required.", nameof(xmlPath));
            if (string.IsNullOrWhiteSpace(schemaFileName)) throw new ArgumentException("Schema filename is required.", nameof(schemaFileName));
            if (!File.Exists(xmlPath)) throw new FileNotFoundException($"XML not found: {xmlPath}");

            var schemaPath = Path.Combine(schemaFolder, schemaFileName);
            if (!File.Exists(schemaPath)) throw new FileNotFoundException($"Schema not found: {schemaPath}");

            ValidateInternal(xmlPath, schemaPath);
        }

        public static void ValidateFileAgainstFirstAvailableSchema(string schemaFolder, string xmlPath, params string[] schemaFileNames)
        {
            if (string.IsNullOrWhiteSpace(schemaFolder)) throw new ArgumentException("Schema folder is required.", nameof(schemaFolder));
            if (string.IsNullOrWhiteSpace(xmlPath))      throw new ArgumentException("XML path is required.", nameof(xmlPath));
            if (schemaFileNames == null || schemaFileNames.Length == 0) throw new ArgumentException("At least one schema filename is required.", nameof(schemaFileNames));
            if (!File.Exists(xmlPath)) throw new FileNotFoundException($"XML not found: {xmlPath}");

            // Candidates are tried in the order given, and blank names are skipped. Only the first
            // existing schema is used: with ["a.xsd", "b.xsd"] and only b.xsd present, validation
            // runs against b.xsd.
            foreach (var name in schemaFileNames)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                var schemaPath = Path.Combine(schemaFolder, name);
                if (File.Exists(schemaPath)) { ValidateInternal(xmlPath, schemaPath); return; }
            }

            // Reached only when no candidate exists; the message lists every name as passed,
            // blanks included.
            throw new FileNotFoundException(
                $"No schema file found in schema folder '{schemaFolder}'. Candidates: {string.Join(", ", schemaFileNames)}"
            );
        }

        /// <summary>
        /// Validates an XML string (content) against a schema.
        /// Returns list of validation errors (empty if valid).
        /// </summary>
        public static List<string> ValidateXmlStringAgainstSchema(string schemaFolder, string xmlContent, params string[] schemaFileNames)
        {
            // Unlike the file-based methods, every problem here, from argument checks through
            // parse failures, becomes a list entry instead of an exception.
            var errors = new List<string>();
            
            if (string.IsNullOrWhiteSpace(schemaFolder))
            {
                errors.Add("Schema folder is required.");
                return errors;
            }
            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                errors.Add("XML content is empty.");
                return errors;
            }
            if (schemaFileNames == null || schemaFileNames.Length == 0)
            {
                errors.Add("No schema file name provided.");
                return errors;
            }

            // Find schema file
            string? schemaPath = null;
            foreach (var name in schemaFileNames)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                var path = Path.Combine(schemaFolder, name);
                if (File.Exists(path)) { schemaPath = path; break; }
            }

            if (schemaPath == null)
            {
                errors.Add($"No schema file found. Candidates: {string.Join(", ", schemaFileNames)}");
                return errors;
            }

            // Validate
            try
            {
                var schema = Shared.Utils.SafeXmlLoader.ReadSchema(schemaPath);
                var schemas = new XmlSchemaSet();
                schemas.Add(schema);
                // Compiling before reading surfaces schema errors before the XML is touched; here
                // they land in the general catch.
                schemas.Compile();

                using var reader = Shared.Utils.SafeXmlLoader.CreateSafeReaderFromString(xmlContent, s =>
                {
                    s.ValidationType = ValidationType.Schema;
                    s.Schemas = schemas;
                    s.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                    // Warnings are collected as well as errors, prefixed "WARN" and "ERROR" so
                    // callers can tell them apart.
                    s.ValidationEventHandler += (_, e) =>
                    {
                        var level = e.Severity == XmlSeverityType.Error ? "ERROR" : "WARN";
                        errors.Add($"{level}: {e.Message}");
                    };
                });

                // Touch the stream to trigger validation
                while (reader.Read()) { }
            }
            catch (XmlException xmlEx)
            {
                // Malformed XML stops the read at this point; entries already collected stay in
                // the list alongside this message.
                errors.Add($"XML parse error: {xmlEx.Message}");
            }
            catch (Exception ex)
            {
                // XmlSchemaException does not derive from XmlException, so a bad schema is
                // reported here as a validation error.
                errors.Add($"Validation error: {ex.Message}");
            }

            return errors;
        }

        private static void ValidateInternal(string xmlPath, string schemaPath)
        {
            var schema = Shared.Utils.SafeXmlLoader.ReadSchema(schemaPath);
            var schemas = new XmlSchemaSet();
            schemas.Add(schema);
            schemas.Compile();

            var errors = new List<string>();
            using var reader = Shared.Utils.SafeXmlLoader.CreateSafeReader(xmlPath, s =>
            {
                s.ValidationType = ValidationType.Schema;
                s.Schemas = schemas;
                s.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                // Warnings go into the same list as errors, so a document with a single warning
                // and no errors still makes this method throw.
                s.ValidationEventHandler += (_, e) =>
                {
                    var level = e.Severity == XmlSeverityType.Error ? "ERROR" : "WARN";
                    errors.Add($"{level}: {e.Message}");
                };
            });

            // Malformed XML makes Read throw XmlException directly, which escapes uncollected
            // rather than being listed.
            while (reader.Read()) { } // triggers validation

            if (errors.Count > 0)
            {
                // All collected messages are joined one per line after a header naming the XML
                // path and the schema file name.
                throw new InvalidOperationException(
                    $"XML validation failed for '{xmlPath}' against schema '{Path.GetFileName(schemaPath)}':{Environment.NewLine}" +
                    string.Join(Environment.NewLine, errors)
                );
            }
        }
    }
}
