/*
 * Turns a ProfileSafeEvent into a single SIEM message string. The format is chosen from the
 * trimmed, upper-cased MessageFormat name, and blank or unknown names fall back to CEF. CEF and
 * LEEF share a pipe-delimited header of vendor, product, version and a Category.Action signature,
 * followed by key=value pairs that iterator methods produce lazily. In both, settings custom
 * fields and then event extensions follow the fixed keys. Each format has its own escaping
 * routine, while shared helpers derive outcome, signature and name so every format reports them
 * the same way. The product version is resolved once and cached for the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Core.Siem;

namespace AppProfileSafe.Core.Events.Formatters
{
    /// <summary>
    /// Stateless formatter that turns a <see cref="ProfileSafeEvent"/> into a SIEM
    /// message. Selection between CEF, LEEF, JSON, CSV, syslog and plain text is
    /// driven by the supplied <see cref="FormatSettings"/>.
    /// </summary>
    public static class SiemMessageFormatter
    {
        /// <summary>Vendor identifier used in CEF/LEEF headers.</summary>
        public const string Vendor = "IT-Consulting Brabenia";

        /// <summary>Default product identifier used in CEF/LEEF headers.</summary>
        public const string DefaultProduct = "AppProfileSafe";

        /// <summary>
        /// Resolved once at type initialisation and reused for every CEF and LEEF header and every
        /// audit entry.
        /// </summary>
        internal static readonly string ProductVersion = ResolveProductVersion();

        /// <summary>
        /// Separates LEEF attributes. The literal x09 delimiter field in the LEEF header declares
        /// this same tab, so the two must change together.
        /// </summary>
        private const char LeefDelimiter = '\t';

        /// <summary>Formats the supplied event using the supplied settings.</summary>
        public static string Format(ProfileSafeEvent evt, FormatSettings format)
        {
            // A null event fails at once. Null settings are replaced by defaults because the CEF
            // and LEEF paths read format members without null checks.
            if (evt == null) throw new ArgumentNullException(nameof(evt));
            format = format ?? new FormatSettings();

            string normalized = NormalizeFormatName(format.MessageFormat);
            // Any unrecognised name, for example "XML", reaches the default branch and yields CEF,
            // the same as a blank name.
            switch (normalized)
            {
                case "JSON":
                    return FormatJson(evt);

                case "LEEF":
                    return FormatLeef(evt, format);

                case "CSV":
                    return FormatCsv(evt);

                // Syslog output is only the event Action, with no header, timestamp or fields.
                case "SYSLOG":
                    return FormatPlain(evt);

                case "CEF":
                default:
                    return FormatCef(evt, format);
            }
        }

        /// <summary>Returns the MIME content type for the supplied format settings.</summary>
        public static string ContentTypeFor(FormatSettings format)
        {
            // LEEF, CEF, SYSLOG and unknown names all map to text/plain. Null settings are
            // accepted here and count as CEF.
            switch (NormalizeFormatName(format?.MessageFormat))
            {
                case "JSON":
                    return "application/json";

                case "CSV":
                    return "text/csv";

                default:
                    return "text/plain";
            }
        }

        private static string NormalizeFormatName(string name)
        {
            // " json " becomes "JSON", so matching ignores case and surrounding whitespace.
            return string.IsNullOrWhiteSpace(name) ? "CEF" : name.Trim().ToUpperInvariant();
        }

        // ------------------------------------------------------------------
        // Formatters
        // ------------------------------------------------------------------

        private static string FormatCef(ProfileSafeEvent evt, FormatSettings format)
        {
            // Every text header field passes through EscapeCefHeader so a '|' inside a product or
            // category name cannot shift the header columns. The severity number comes from
            // EventSeverityMapper and is written with invariant digits.
            var sb = new StringBuilder(256);
            sb.Append("CEF:0")
                .Append('|')
                .Append(EscapeCefHeader(Vendor))
                .Append('|')
                .Append(EscapeCefHeader(ResolveProduct(format)))
                .Append('|')
                .Append(EscapeCefHeader(ProductVersion))
                .Append('|')
                .Append(EscapeCefHeader(SignatureId(evt)))
                .Append('|')
                .Append(EscapeCefHeader(EventName(evt)))
                .Append('|')
                .Append(EventSeverityMapper.ToCefSeverity(evt.Severity).ToString(CultureInfo.InvariantCulture))
                .Append('|');

            // Pairs are joined by single spaces with no leading or trailing separator, and this
            // flag suppresses the space before the first pair.
            bool first = true;
            foreach (var kv in CefExtensions(evt, format))
            {
                if (!first)
                {
                    sb.Append(' ');
                }
                // Only values are escaped. Keys are either the literal names below or have already
                // passed SanitizeKey, which leaves letters, digits and underscores.
                sb.Append(kv.Key).Append('=').Append(EscapeCefValue(kv.Value));
                first = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Order is fixed: mandatory keys, then optional keys only when their value is non-blank,
        /// then custom and extension pairs. Duplicate keys are emitted as they come, without
        /// merging.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> CefExtensions(ProfileSafeEvent evt, FormatSettings format)
        {
            yield return new KeyValuePair<string, string>("rt", ToEpochMilliseconds(evt.TimestampUtc));
            yield return new KeyValuePair<string, string>("externalId", evt.EventId.ToString());
            yield return new KeyValuePair<string, string>("dvchost", evt.Context.MachineName);
            yield return new KeyValuePair<string, string>("duser", evt.Context.UserName);

            if (!string.IsNullOrWhiteSpace(evt.Context.Domain))
            {
                yield return new KeyValuePair<string, string>("duserDomain", evt.Context.Domain);
            }

            if (!string.IsNullOrWhiteSpace(evt.Category))
            {
                yield return new KeyValuePair<string, string>("cat", evt.Category);
            }

            if (!string.IsNullOrWhiteSpace(evt.Action))
            {
                yield return new KeyValuePair<string, string>("act", evt.Action);
            }

            yield return new KeyValuePair<string, string>("outcome", Outcome(evt));

            yield return new KeyValuePair<string, string>("cs1Label", "OperationId");
            yield return new KeyValuePair<string, string>("cs1", evt.OperationId.ToString());

            yield return new KeyValuePair<string, string>("cs2Label", "Source");
            // A null Source still produces cs2 with an empty value, so the cs2Label/cs2 pair is
            // always complete.
            yield return new KeyValuePair<string, string>("cs2", evt.Source ?? string.Empty);

            // cs3Label is only sent together with cs3, so the label never appears without its
            // value.
            if (!string.IsNullOrWhiteSpace(evt.Context.Tenant))
            {
                yield return new KeyValuePair<string, string>("cs3Label", "Tenant");
                yield return new KeyValuePair<string, string>("cs3", evt.Context.Tenant);
            }

            if (!string.IsNullOrWhiteSpace(evt.ErrorCode))
            {
                yield return new KeyValuePair<string, string>("reason", evt.ErrorCode);
            }

            foreach (var pair in AdditionalPairs(evt, format))
            {
                yield return pair;
            }
        }

        private static string EscapeCefHeader(string value)
        {
            string text = value ?? string.Empty;
            // Backslashes are doubled before pipes are escaped, because reversing the order would
            // double the backslash just added for a pipe. For example, "a|b\c" becomes "a\|b\\c".
            return text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("|", "\\|", StringComparison.Ordinal);
        }

        private static string EscapeCefValue(string value)
        {
            string text = value ?? string.Empty;
            // "k=1\r\nx" becomes "k\=1\nx". CRLF is replaced before the lone LF and CR, so it
            // turns into one \n rather than two.
            return text
                .Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("=", "\\=", StringComparison.Ordinal)
                .Replace("\r\n", "\\n", StringComparison.Ordinal)
                .Replace("\n", "\\n", StringComparison.Ordinal)
                .Replace("\r", "\\n", StringComparison.Ordinal);
        }

        private static string FormatLeef(ProfileSafeEvent evt, FormatSettings format)
        {
            var sb = new StringBuilder(256);
            sb.Append("LEEF:2.0")
                .Append('|')
                .Append(EscapeCefHeader(Vendor))
                .Append('|')
                .Append(EscapeCefHeader(ResolveProduct(format)))
                .Append('|')
                .Append(EscapeCefHeader(ProductVersion))
                .Append('|')
                .Append(EscapeCefHeader(SignatureId(evt)))
                .Append('|')
                .Append("x09")
                .Append('|');

            bool first = true;
            // Attributes use the same key order as CEF, but LEEF key names, and they are separated
            // by the tab from LeefDelimiter instead of spaces.
            foreach (var kv in LeefAttributes(evt, format))
            {
                if (!first)
                {
                    sb.Append(LeefDelimiter);
                }
                sb.Append(kv.Key).Append('=').Append(EscapeLeefValue(kv.Value));
                first = false;
            }
            return sb.ToString();
        }

        private static IEnumerable<KeyValuePair<string, string>> LeefAttributes(ProfileSafeEvent evt, FormatSettings format)
        {
            // devTime is written with .NET format specifiers. devTimeFormat tells the receiver how
            // to parse it and spells the same pattern with SSS for milliseconds, so changing one
            // requires changing the other.
            yield return new KeyValuePair<string, string>("devTime", evt.TimestampUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
            yield return new KeyValuePair<string, string>("devTimeFormat", "yyyy-MM-dd'T'HH:mm:ss.SSS'Z'");
            // LEEF severity reuses the CEF numeric scale from EventSeverityMapper.
            yield return new KeyValuePair<string, string>("sev", EventSeverityMapper.ToCefSeverity(evt.Severity).ToString(CultureInfo.InvariantCulture));
            yield return new KeyValuePair<string, string>("eventId", evt.EventId.ToString());
            yield return new KeyValuePair<string, string>("identHostName", evt.Context.MachineName);
            yield return new KeyValuePair<string, string>("usrName", evt.Context.UserName);

            if (!string.IsNullOrWhiteSpace(evt.Context.Domain))
            {
                yield return new KeyValuePair<string, string>("domain", evt.Context.Domain);
            }

            if (!string.IsNullOrWhiteSpace(evt.Category))
            {
                yield return new KeyValuePair<string, string>("cat", evt.Category);
            }

            if (!string.IsNullOrWhiteSpace(evt.Action))
            {
                yield return new KeyValuePair<string, string>("action", evt.Action);
            }

            yield return new KeyValuePair<string, string>("outcome", Outcome(evt));
            yield return new KeyValuePair<string, string>("operationId", evt.OperationId.ToString());
            yield return new KeyValuePair<string, string>("source", evt.Source ?? string.Empty);

            if (!string.IsNullOrWhiteSpace(evt.Context.Tenant))
            {
                yield return new KeyValuePair<string, string>("tenant", evt.Context.Tenant);
            }

            if (!string.IsNullOrWhiteSpace(evt.ErrorCode))
            {
                yield return new KeyValuePair<string, string>("errorCode", evt.ErrorCode);
            }

            foreach (var pair in AdditionalPairs(evt, format))
            {
                yield return pair;
            }
        }

        private static string EscapeLeefValue(string value)
        {
            string text = value ?? string.Empty;
            // A tab or line break inside a value would split the attribute or the record, so each
            // becomes a space. For example, "a\tb\r\nc" becomes "a b c".
            return text
                .Replace("\t", " ", StringComparison.Ordinal)
                .Replace("\r\n", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal)
                .Replace("\r", " ", StringComparison.Ordinal);
        }

        private static string FormatJson(ProfileSafeEvent evt)
        {
            // No serializer options are passed, so property names and casing follow
            // System.Text.Json defaults for ProfileSafeEvent.
            return System.Text.Json.JsonSerializer.Serialize(evt);
        }

        private static string FormatCsv(ProfileSafeEvent evt)
        {
            // Eleven columns in a fixed order with no header row, so consumers rely on position.
            // Severity is written as the enum's name, and the timestamp uses the round-trip "o"
            // form.
            var fields = new[]
            {
                CsvField(evt.TimestampUtc.ToString("o", CultureInfo.InvariantCulture)),
                CsvField(evt.EventId.ToString()),
                CsvField(evt.Severity.ToString()),
                CsvField(evt.Source),
                CsvField(evt.Category),
                CsvField(evt.Action),
                CsvField(evt.Context.MachineName),
                CsvField(evt.Context.UserName),
                CsvField(Outcome(evt)),
                CsvField(evt.ErrorCode),
                CsvField(evt.OperationId.ToString())
            };
            return string.Join(",", fields);
        }

        private static string CsvField(string value)
        {
            string text = value ?? string.Empty;
            // Only fields containing a comma, quote, CR or LF are quoted, with inner quotes
            // doubled. For example, say "hi" becomes "say ""hi""", while plain text passes through
            // unchanged.
            if (text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0)
            {
                return text;
            }
            return "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }

        private static string FormatPlain(ProfileSafeEvent evt)
        {
            return evt.Action ?? string.Empty;
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        private static IEnumerable<KeyValuePair<string, string>> AdditionalPairs(ProfileSafeEvent evt, FormatSettings format)
        {
            // Settings custom fields are emitted before event extensions. Neither replaces the
            // fixed keys, so a custom key named like a fixed one appears twice.
            if (format.CustomFields != null)
            {
                foreach (var cf in format.CustomFields)
                {
                    string key = SanitizeKey(cf.Name);
                    if (key.Length == 0)
                    {
                        continue;
                    }
                    yield return new KeyValuePair<string, string>(key, cf.Value ?? string.Empty);
                }
            }

            if (evt.Extensions != null)
            {
                foreach (var kv in evt.Extensions)
                {
                    string key = SanitizeKey(kv.Key);
                    if (key.Length == 0)
                    {
                        continue;
                    }
                    yield return new KeyValuePair<string, string>(key, kv.Value ?? string.Empty);
                }
            }
        }

        private static string SanitizeKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }
            // Keeps only letters, digits and underscores. "my-key 1" becomes "mykey1", and a key
            // such as "---" becomes empty, which the callers skip.
            return new string(key.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        }

        private static string ResolveProduct(FormatSettings format)
        {
            // A non-blank ApplicationName is used exactly as given, untrimmed, and EscapeCefHeader
            // is applied by the caller.
            return string.IsNullOrWhiteSpace(format.ApplicationName) ? DefaultProduct : format.ApplicationName;
        }

        private static string SignatureId(ProfileSafeEvent evt)
        {
            // Category null and Action "Export" gives "Event.Export". EventName builds the same
            // pair with a space, "Event Export".
            string category = string.IsNullOrWhiteSpace(evt.Category) ? "Event" : evt.Category;
            string action = string.IsNullOrWhiteSpace(evt.Action) ? "Unknown" : evt.Action;
            return category + "." + action;
        }

        private static string EventName(ProfileSafeEvent evt)
        {
            string category = string.IsNullOrWhiteSpace(evt.Category) ? "Event" : evt.Category;
            string action = string.IsNullOrWhiteSpace(evt.Action) ? "Unknown" : evt.Action;
            return category + " " + action;
        }

        private static string Outcome(ProfileSafeEvent evt)
        {
            // Outcome depends only on ErrorCode: blank means Success, and any other text means
            // Failure.
            return string.IsNullOrWhiteSpace(evt.ErrorCode) ? "Success" : "Failure";
        }

        private static string ToEpochMilliseconds(DateTime timestampUtc)
        {
            // Local or Unspecified values are relabelled as UTC without conversion, so the clock
            // reading itself is treated as UTC. 1970-01-01 00:00:01.500 gives "1500".
            DateTime utc = timestampUtc.Kind == DateTimeKind.Utc ? timestampUtc : DateTime.SpecifyKind(timestampUtc, DateTimeKind.Utc);
            long ms = new DateTimeOffset(utc).ToUnixTimeMilliseconds();
            return ms.ToString(CultureInfo.InvariantCulture);
        }

        private static string ResolveProductVersion()
        {
            // Falls back to the assembly that defines this class when the process has no managed
            // entry assembly.
            var entry = Assembly.GetEntryAssembly() ?? typeof(SiemMessageFormatter).Assembly;
            string info = entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                // "1.4.2+9f3c" becomes "1.4.2". Because the check is plus > 0, a string that
                // starts with '+' is kept whole.
                int plus = info.IndexOf('+', StringComparison.Ordinal);
                return plus > 0 ? info.Substring(0, plus) : info;
            }
            var version = entry.GetName().Version;
            return version == null ? "0.0.0" : FormattableString.Invariant($"{version.Major}.{version.Minor}.{version.Build}");
        }
    }
}
