/*
 * Holds two ordered lists of text-rewrite rules, one for registry text and one for file paths. It
 * loads them from and saves them to an XML mappings file, and applies them to strings.
 * LoadMappings fails softly: it empties both lists first, then on any problem it logs and returns
 * with MappingsLoaded false. SaveMappings throws instead. When rules are applied, each enabled
 * rule with a non-blank pattern runs a Regex.Replace over the output of the previous rule.
 * String-type rules match literally, and `%VAR%` in a replacement is expanded from the
 * environment.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Utils;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Mapping;

public sealed class MappingService : IMappingService
{
    /// <summary>
    /// This namespace is used both for the root check in LoadMappings and for every element
    /// SaveMappings writes.
    /// </summary>
    private static readonly XNamespace MappingsNs = "urn:appprofilesafe:mappings:v1";

    private readonly ILogger? _logger;
    private readonly IAppPaths _appPaths;

    /// <summary>
    /// Only a complete LoadMappings(path) sets this to true. The Set methods leave it unchanged.
    /// </summary>
    public bool MappingsLoaded { get; private set; }

    /// <summary>
    /// The list instance never changes. Loading and the Set methods refill it in place, so
    /// references held by callers stay current.
    /// </summary>
    public List<MappingRule> RegistryMappings { get; } = [];

    public List<MappingRule> FileMappings { get; } = [];

    /// <summary>
    /// Constructor for contexts where logging is not needed (e.g., unit tests).
    /// </summary>
    /// <param name="appPaths">Application paths abstraction.</param>
    public MappingService(IAppPaths appPaths)
    {
        _logger = null;
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
    }

    /// <summary>
    /// Constructor with logging support.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="appPaths">Application paths abstraction.</param>
    public MappingService(ILogger logger, IAppPaths appPaths)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
    }

    /// <summary>
    /// Sets registry mapping rules directly.
    /// </summary>
    public void SetRegistryMappings(List<MappingRule> registryMappings)
    {
        // The list is cleared before it is refilled, so passing RegistryMappings itself leaves it
        // empty. A null argument throws after the clear.
        RegistryMappings.Clear();
        RegistryMappings.AddRange(registryMappings);
    }

    /// <summary>
    /// Sets file mapping rules directly.
    /// </summary>
    public void SetFileMappings(List<MappingRule> fileMappings)
    {
        FileMappings.Clear();
        FileMappings.AddRange(fileMappings);
    }

    /// <summary>
    /// Loads mapping rules from a specific file path (deterministic, fail-safe).
    /// </summary>
    public void LoadMappings(string mappingFilePath)
    {
        // Clear existing mappings
        RegistryMappings.Clear();
        FileMappings.Clear();
        // Resetting before any check means a failed load leaves no rules at all, rather than the
        // previous set.
        MappingsLoaded = false;

        if (string.IsNullOrWhiteSpace(mappingFilePath))
        {
            _logger?.LogWarning("MappingService", "No mapping file path provided.");
            return;
        }

        if (!File.Exists(mappingFilePath))
        {
            _logger?.LogWarning("MappingService", $"Mappings file not found: {mappingFilePath}");
            return;
        }

        // A schema failure is logged and the method returns, so callers see only MappingsLoaded
        // staying false.
        try
        {
            XmlValidator.ValidateFileAgainstFirstAvailableSchema(
                _appPaths.SchemaFolder,
                mappingFilePath,
                SchemaConstants.MappingsSchema,
                SchemaConstants.MappingsSchemaLegacy);
        }
        catch (Exception ex)
        {
            _logger?.LogError("MappingService", $"Mappings validation failed: {ex.Message}");
            return;
        }

        XDocument doc;
        try
        {
            doc = SafeXmlLoader.Load(mappingFilePath);
        }
        catch (Exception ex)
        {
            _logger?.LogError("MappingService", $"Failed to parse mappings: {ex.Message}");
            return;
        }

        var root = doc.Root;
        if (root == null || root.Name != MappingsNs + "Mappings")
        {
            _logger?.LogError("MappingService", "Invalid mappings root element.");
            return;
        }

        // Parse RegistryMappings
        var regMapsEl = root.Element(MappingsNs + "RegistryMappings");
        // A missing section leaves its list empty. ParseRule drops rules whose pattern is blank.
        if (regMapsEl != null)
        {
            foreach (var ruleEl in regMapsEl.Elements(MappingsNs + "Rule"))
            {
                var rule = ParseRule(ruleEl);
                if (rule != null)
                {
                    RegistryMappings.Add(rule);
                }
            }
        }

        // Parse FileMappings
        var fileMapsEl = root.Element(MappingsNs + "FileMappings");
        if (fileMapsEl != null)
        {
            foreach (var ruleEl in fileMapsEl.Elements(MappingsNs + "Rule"))
            {
                var rule = ParseRule(ruleEl);
                if (rule != null)
                {
                    FileMappings.Add(rule);
                }
            }
        }

        // This line is reached only when validation, loading and the root check have all passed.
        MappingsLoaded = true;
        _logger?.LogInfo("MappingService", $"Loaded {RegistryMappings.Count} registry and {FileMappings.Count} file mappings.");
    }

    /// <summary>
    /// Clears all loaded mapping rules.
    /// </summary>
    public void LoadMappings()
    {
        // This overload only resets the service. MappingStateService calls it when the mapping
        // selection is cleared.
        RegistryMappings.Clear();
        FileMappings.Clear();
        MappingsLoaded = false;
    }

    /// <summary>
    /// Throws on a blank path. Every rule in memory is written, including disabled ones, with
    /// Enabled written as "true" or "false" and Type as the enum name.
    /// </summary>
    public void SaveMappings(string mappingFilePath)
    {
        if (string.IsNullOrWhiteSpace(mappingFilePath))
        {
            throw new ArgumentException("Mapping file path required.", nameof(mappingFilePath));
        }

        // Ensure directory exists
        var directory = Path.GetDirectoryName(mappingFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", "yes"),
            new XElement(MappingsNs + "Mappings",
                new XAttribute("SchemaVersion", "1.0"),
                new XElement(MappingsNs + "RegistryMappings",
                    RegistryMappings.Select(CreateRuleElement)),
                new XElement(MappingsNs + "FileMappings",
                    FileMappings.Select(CreateRuleElement))));

        // The target file is replaced first and validated afterwards. A validation exception
        // propagates after the new file is already on disk.
        doc.Save(mappingFilePath);

        XmlValidator.ValidateFileAgainstFirstAvailableSchema(
            _appPaths.SchemaFolder,
            mappingFilePath,
            SchemaConstants.MappingsSchema,
            SchemaConstants.MappingsSchemaLegacy);
    }

    public string ApplyRegistryMappings(string input)
    {
        return ApplyMappings(input, RegistryMappings);
    }

    public string ApplyFileMappings(string input)
    {
        return ApplyMappings(input, FileMappings);
    }

    private static string ApplyMappings(string input, List<MappingRule> rules)
    {
        var result = input ?? string.Empty;

        foreach (var rule in rules)
        {
            if (!rule.Enabled || string.IsNullOrWhiteSpace(rule.Pattern))
            {
                continue;
            }

            // An exception skips only the current rule, and the result built so far is kept for
            // the next rule.
            try
            {
                // String rules escape the pattern and, below, the "$" of the replacement, so both
                // are taken literally.
                var pattern = rule.Type == PatternType.String
                    ? Regex.Escape(rule.Pattern)
                    : rule.Pattern;

                // Expansion happens before the `$` doubling, so a `$` coming from an environment
                // value stays literal in String rules. In Regex rules, `$1` and similar sequences
                // are group references.
                var replacement = ExpandEnvironmentVariables(rule.Replacement ?? string.Empty);
                if (rule.Type == PatternType.String)
                    replacement = replacement.Replace("$", "$$");

                result = Regex.Replace(result, pattern, replacement, RegexOptions.None);
            }
            catch
            {
                // Invalid regex or replacement, skip rule
            }
        }

        return result;
    }

    /// <summary>
    /// Expands environment variables in a string (e.g., %USERNAME% -> actual username).
    /// </summary>
    private static string ExpandEnvironmentVariables(string input)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        // Match %VAR_NAME% pattern
        return Regex.Replace(input, @"%([^%]+)%", match =>
        {
            // The `[^%]+` pattern needs at least one character, so `%%` is not matched. For
            // example, `%NOPE%\x` keeps its text when NOPE is not set.
            var varName = match.Groups[1].Value;
            var value = Environment.GetEnvironmentVariable(varName);
            return value ?? match.Value; // Keep original if not found
        });
    }

    /// <summary>
    /// Pattern and replacement are both trimmed, so leading or trailing spaces in a replacement are
    /// lost. A blank pattern returns null, and the rule is dropped.
    /// </summary>
    private static MappingRule? ParseRule(XElement ruleEl)
    {
        var pattern = ruleEl.Element(MappingsNs + "Pattern")?.Value?.Trim() ?? string.Empty;
        var replacement = ruleEl.Element(MappingsNs + "Replacement")?.Value?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(pattern))
        {
            return null;
        }

        // For example, `" 0 "` is trimmed and mapped to "false", so the rule is disabled. `"yes"`
        // fails to parse, so the rule stays enabled.
        var enabledAttr = ruleEl.Attribute("Enabled");
        var enabled = true;
        // A missing or unparseable Enabled attribute counts as enabled. The schema's boolean also
        // allows "0" and "1".
        if (enabledAttr != null && bool.TryParse(enabledAttr.Value.Trim() switch { "0" => "false", "1" => "true", var v => v }, out var isEnabled))
        {
            enabled = isEnabled;
        }

        // Type is parsed ignoring case. A missing or unparseable value falls back to String.
        var typeAttr = ruleEl.Attribute("Type");
        var type = PatternType.String;
        if (typeAttr != null && Enum.TryParse<PatternType>(typeAttr.Value, ignoreCase: true, out var patternType))
        {
            type = patternType;
        }

        return new MappingRule
        {
            Enabled = enabled,
            Type = type,
            Pattern = pattern,
            Replacement = replacement
        };
    }

    /// <summary>
    /// The output is the same shape ParseRule reads, so a saved rule reloads with the same Enabled
    /// and Type.
    /// </summary>
    private XElement CreateRuleElement(MappingRule rule)
    {
        return new XElement(
            MappingsNs + "Rule",
            new XAttribute("Enabled", rule.Enabled),
            new XAttribute("Type", rule.Type.ToString()),
            new XElement(MappingsNs + "Pattern", rule.Pattern ?? string.Empty),
            new XElement(MappingsNs + "Replacement", rule.Replacement ?? string.Empty));
    }
}
