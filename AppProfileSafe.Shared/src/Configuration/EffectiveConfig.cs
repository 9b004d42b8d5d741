using System;
using System.Collections.Generic;

namespace AppProfileSafe.Shared.Configuration;

/// <summary>
/// Represents a configuration value with its origin source.
/// </summary>
/// <typeparam name="T">The type of the configured value.</typeparam>
public class ResolvedValue<T>
{
    /// <summary>
    /// Value of the setting, possibly null when no source provided it.
    /// </summary>
    public T? Value { get; set; }
    public ConfigSource Source { get; set; }
    /// <summary>
    /// Source key the value was read under, when known.
    /// </summary>
    public string? RawKey { get; set; }
}

/// <summary>
/// Aggregate snapshot of all resolved configuration values with source tracking.
/// </summary>
public class EffectiveConfig
{
    public List<ResolvedConfigEntry> Entries { get; set; } = [];
    /// <summary>
    /// Set at construction in UTC, not when entries are added.
    /// </summary>
    public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A single resolved configuration entry with key, effective value, source, and default.
/// </summary>
public class ResolvedConfigEntry
{
    public string Key { get; set; } = null!;
    public string? EffectiveValue { get; set; }
    public ConfigSource Source { get; set; }

    /// <summary>
    /// Built-in default value from ConfigDefaults.All, or null if none.
    /// </summary>
    public string? DefaultValue { get; set; }

    /// <summary>
    /// True when Source is not Default — meaning a custom config overrode the built-in.
    /// </summary>
    public bool IsOverridden => Source != ConfigSource.Default;
}
