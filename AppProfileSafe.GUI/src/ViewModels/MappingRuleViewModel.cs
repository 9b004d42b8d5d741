/*
 * Holds one mapping rule as editable, bindable state for the mapping editor. A new row starts
 * enabled, of String type, with an empty pattern and replacement; a loaded row copies an existing
 * rule. ToRule turns the current values back into a rule for saving or testing.
 */
using AppProfileSafe.Core.Models;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// An editable row for one mapping rule.
/// </summary>
public sealed class MappingRuleViewModel : ViewModelBase
{
    private bool _enabled = true;
    private PatternType _type = PatternType.String;
    private string _pattern = string.Empty;
    private string _replacement = string.Empty;

    public MappingRuleViewModel()
    {
    }

    /// <summary>
    /// Writes the backing fields directly, so building a row raises no change notifications.
    /// </summary>
    public MappingRuleViewModel(MappingRule rule)
    {
        _enabled = rule.Enabled;
        _type = rule.Type;
        _pattern = rule.Pattern;
        _replacement = rule.Replacement;
    }

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }

    public PatternType Type
    {
        get => _type;
        set => SetProperty(ref _type, value);
    }

    public string Pattern
    {
        get => _pattern;
        set => SetProperty(ref _pattern, value);
    }

    public string Replacement
    {
        get => _replacement;
        set => SetProperty(ref _replacement, value);
    }

    /// <summary>
    /// Builds a new rule on each call, so later edits to the row leave an earlier result unchanged.
    /// </summary>
    public MappingRule ToRule() => new()
    {
        Enabled = Enabled,
        Type = Type,
        Pattern = Pattern,
        Replacement = Replacement
    };
}
