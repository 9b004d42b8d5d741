/*
 * Turns the redaction XML file into policies keyed by sink id and environment variable overrides
 * keyed by name, both compared case-insensitively. Load checks that the file exists and validates
 * it against a schema only when one is found. It then checks the root element and walks variables
 * and policies, handing each Field element to ReadField. Problems go into one shared list, and a
 * single exception at the end reports all of them, so callers get either complete results or an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.Schema;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Redaction;

/// <summary>
/// Loads redaction.xml (<c>urn:appprofilesafe:redaction:v1</c>):
/// <code>
/// &lt;RedactionConfiguration xmlns="urn:appprofilesafe:redaction:v1" SchemaVersion="1.0.0"&gt;
///   &lt;EnvironmentVariables&gt;&lt;Variable name="USERPROFILE"&gt;C:\Users\jdoe&lt;/Variable&gt;&lt;/EnvironmentVariables&gt;
///   &lt;Policies&gt;
///     &lt;Policy sinkId="webhook-primary" salt="..."&gt;
///       &lt;Field name="TargetPath" type="PartialMask" visibleChars="4" maskChar="*" /&gt;
///       &lt;Field name="Context.UserName" type="Hash" /&gt;
///     &lt;/Policy&gt;
///   &lt;/Policies&gt;
/// &lt;/RedactionConfiguration&gt;
/// </code>
/// Fail-closed: a missing, unreadable or invalid file throws, so the dispatcher that needs the
/// redaction engine cannot be built and the start stops instead of sending unredacted events.
/// The schema is optional; without it the loader's own checks apply.
/// </summary>
public static class RedactionConfigLoader
{
    /// <summary>
    /// Both the root element and every child element must be in this namespace, or they are not
    /// found.
    /// </summary>
    private const string Namespace = "urn:appprofilesafe:redaction:v1";
    private const string RootName = "RedactionConfiguration";
    /// <summary>
    /// Matched case-insensitively, so "context.UserName" is also read as a context field.
    /// </summary>
    private const string ContextPrefix = "Context.";

    /// <summary>
    /// Returns the policies by sink id and the environment variable values that override the
    /// process values when paths are shortened to <c>%NAME%</c>.
    /// </summary>
    public static (Dictionary<string, RedactionPolicy> Policies, Dictionary<string, string> EnvVarOverrides) Load(
        string redactionConfigPath, string schemaPath, ILogger logger)
    {
        // A blank path counts as missing; the exception's FileName carries the path as given.
        if (string.IsNullOrWhiteSpace(redactionConfigPath) || !File.Exists(redactionConfigPath))
        {
            throw new FileNotFoundException("redaction.xml was not found (required for fail-closed redaction).", redactionConfigPath);
        }

        XDocument doc;
        // A schema path that is blank or does not exist is not an error; the file is then loaded
        // without validation.
        if (!string.IsNullOrEmpty(schemaPath) && File.Exists(schemaPath))
        {
            var schemas = new XmlSchemaSet();
            // A null target namespace makes the set use the schema's own targetNamespace.
            schemas.Add(null, schemaPath);
            doc = SafeXmlLoader.LoadAndValidate(redactionConfigPath, schemas);
        }
        else
        {
            doc = SafeXmlLoader.Load(redactionConfigPath);
        }

        XNamespace ns = Namespace;
        var errors = new List<string>();
        var policies = new Dictionary<string, RedactionPolicy>(StringComparer.OrdinalIgnoreCase);
        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var root = doc.Root;
        // Unlike the checks below, a wrong root stops loading at once, because nothing else can be
        // read without it.
        if (root is null || root.Name != ns + RootName)
        {
            throw new InvalidOperationException($"redaction.xml: root element must be {RootName} in namespace {Namespace}.");
        }

        // A repeated variable name keeps its last value, and values are trimmed, so "
        // C:\Users\jdoe " becomes "C:\Users\jdoe".
        foreach (var variable in root.Elements(ns + "EnvironmentVariables").Elements(ns + "Variable"))
        {
            var name = variable.Attribute("name")?.Value.Trim();
            if (string.IsNullOrEmpty(name))
                errors.Add("Variable without name");
            else
                overrides[name] = variable.Value.Trim();
        }

        foreach (var policyElement in root.Elements(ns + "Policies").Elements(ns + "Policy"))
        {
            var policy = new RedactionPolicy
            {
                SinkId = policyElement.Attribute("sinkId")?.Value.Trim() ?? string.Empty,
                Salt = policyElement.Attribute("salt")?.Value
            };
            // With the case-insensitive comparer, "Webhook" after "webhook" is a duplicate: the
            // first policy stays and the second is reported and its fields are skipped.
            if (policy.SinkId.Length == 0 || !policies.TryAdd(policy.SinkId, policy))
            {
                errors.Add($"Policy sinkId '{policy.SinkId}' missing or duplicate");
                continue;
            }

            foreach (var fieldElement in policyElement.Elements(ns + "Field"))
            {
                // Fields are added even when ReadField reported errors; the throw below keeps them
                // from being returned.
                policy.Fields.Add(ReadField(fieldElement, policy, errors));
            }
        }

        if (errors.Count > 0)
        {
            throw new InvalidOperationException("redaction.xml is invalid: " + string.Join("; ", errors));
        }

        logger.LogInfo(nameof(RedactionConfigLoader),
            $"Redaction config loaded: {policies.Count} policies, {overrides.Count} environment variable overrides.");
        return (policies, overrides);
    }

    private static RedactionRuleConfig ReadField(XElement element, RedactionPolicy policy, List<string> errors)
    {
        // Messages use the untrimmed name, as written in the file.
        var where = $"Policy '{policy.SinkId}' Field '{element.Attribute("name")?.Value}'";
        // Each field carries the policy's salt, so a Hash rule gets it from the field config
        // alone.
        var config = new RedactionRuleConfig { Field = element.Attribute("name")?.Value.Trim() ?? string.Empty, Salt = policy.Salt };

        // A name without the context prefix is not checked here; one with it must name a public
        // instance string property of EventContext, ignoring case.
        if (config.Field.Length == 0)
            errors.Add($"{where}: name missing");
        else if (config.Field.StartsWith(ContextPrefix, StringComparison.OrdinalIgnoreCase) &&
                 typeof(EventContext).GetProperty(config.Field.Substring(ContextPrefix.Length),
                     BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.PropertyType != typeof(string))
            errors.Add($"{where}: no such context field");

        // Enum.TryParse also takes numbers, hence the IsDefined check.
        if (!Enum.TryParse<RedactionType>(element.Attribute("type")?.Value, true, out var type) || !Enum.IsDefined(type))
            errors.Add($"{where}: type must be Suppress, Hash or PartialMask");
        else if (type == RedactionType.Hash && string.IsNullOrEmpty(policy.Salt))
            errors.Add($"{where}: Hash needs a salt on the Policy");
        // Set even when parsing failed; the recorded error then makes Load throw.
        config.Type = type;

        // Without the attribute, the config's default visible count stays.
        var visible = element.Attribute("visibleChars")?.Value;
        if (visible is not null)
        {
            // NumberStyles.None rejects signs and whitespace, so "-1" and " 4" are errors while
            // "4" gives 4; values beyond int range also fail.
            if (int.TryParse(visible, NumberStyles.None, CultureInfo.InvariantCulture, out var count))
                config.VisibleChars = count;
            else
                errors.Add($"{where}: visibleChars must be a number >= 0");
        }

        // Must be exactly one UTF-16 character; "" and "**" are errors.
        var maskChar = element.Attribute("maskChar")?.Value;
        if (maskChar is not null)
        {
            if (maskChar.Length == 1)
                config.MaskChar = maskChar[0];
            else
                errors.Add($"{where}: maskChar must be one character");
        }

        // Returned even with errors, as Load decides about them after all fields are read.
        return config;
    }
}
