using AppProfileSafe.GUI.ViewModels;

namespace AppProfileSafe.GUI.Models;

/// <summary>
/// One row of the definition editor: a path of one kind and the result of its last check.
/// </summary>
public sealed class DefinitionEntryModel : ViewModelBase
{
    private DefinitionEntryType _type;
    private string _path = string.Empty;
    private string? _validationMessage;

    public DefinitionEntryType Type
    {
        get => _type;
        set
        {
            if (SetProperty(ref _type, value))
                OnPropertyChanged(nameof(IsRegistryType));
        }
    }

    public bool IsRegistryType => Type is DefinitionEntryType.RegistryKey or DefinitionEntryType.RegistryValue;

    public string Path
    {
        get => _path;
        set => SetProperty(ref _path, value);
    }

    /// <summary>Problem found by the last path check; null when none was found.</summary>
    public string? ValidationMessage
    {
        get => _validationMessage;
        set => SetProperty(ref _validationMessage, value);
    }
}
