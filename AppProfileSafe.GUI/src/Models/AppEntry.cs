using AppProfileSafe.GUI.ViewModels;

namespace AppProfileSafe.GUI.Models;

/// <summary>
/// One application in a pick list: a definition for export or a manifest entry for import. It
/// notifies bindings, so an entry refreshed after an edit updates in place.
/// </summary>
public sealed class AppEntry : ViewModelBase
{
    private bool _isValid;
    private string? _validationError;
    private string? _description;
    private bool _isSelected;

    public AppEntry(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public bool IsValid
    {
        get => _isValid;
        set => SetProperty(ref _isValid, value);
    }

    /// <summary>Why the definition failed to load; null when it is valid.</summary>
    public string? ValidationError
    {
        get => _validationError;
        set => SetProperty(ref _validationError, value);
    }

    /// <summary>Short summary of what the entry holds.</summary>
    public string? Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
