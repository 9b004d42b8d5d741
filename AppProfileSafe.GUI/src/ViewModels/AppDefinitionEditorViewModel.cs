using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using AppProfileSafe.Core.Definition;
using AppProfileSafe.GUI.Models;
using AppProfileSafe.Shared.Models;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// Editor of one application definition: its paths by type, or the raw XML of a definition that
/// failed validation. Dialogs (pickers, name prompts) are asked of the window through events.
/// </summary>
public sealed class AppDefinitionEditorViewModel : ViewModelBase
{
    /// <summary>Heads the importer accepts, long and short.</summary>
    private static readonly HashSet<string> RegistryHives = new(StringComparer.OrdinalIgnoreCase)
    {
        "HKEY_CURRENT_USER", "HKCU", "HKEY_LOCAL_MACHINE", "HKLM", "HKEY_CLASSES_ROOT", "HKCR",
        "HKEY_USERS", "HKU", "HKEY_CURRENT_CONFIG", "HKCC"
    };

    private readonly IDefinitionService _definitionService;
    private readonly string? _definitionFilePath;
    private readonly List<string> _createdNewNames = new();
    private bool _isRawMode;
    private string _rawXml = string.Empty;
    private string? _validationError;
    private string _statusMessage = string.Empty;
    private bool _hasUnsavedChanges;

    /// <summary>Edits a definition that loaded.</summary>
    public AppDefinitionEditorViewModel(IDefinitionService definitionService, IAppPaths appPaths, AppDefinition definition)
        : this(definitionService, appPaths, definition.EntryName)
    {
        LoadEntries(definition);
        HasUnsavedChanges = false;
    }

    /// <summary>Edits the raw XML of a definition that failed validation.</summary>
    public AppDefinitionEditorViewModel(IDefinitionService definitionService, IAppPaths appPaths, string entryName,
        string definitionFilePath, string validationError, bool hasLegacyNamespace)
        : this(definitionService, appPaths, entryName)
    {
        _definitionFilePath = definitionFilePath;
        _rawXml = File.ReadAllText(definitionFilePath);
        _validationError = validationError;
        HasLegacyNamespace = hasLegacyNamespace;
        _isRawMode = true;
    }

    private AppDefinitionEditorViewModel(IDefinitionService definitionService, IAppPaths appPaths, string entryName)
    {
        _definitionService = definitionService ?? throw new ArgumentNullException(nameof(definitionService));
        AppPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
        EntryName = entryName;
        Entries.CollectionChanged += OnEntriesChanged;

        AddEntryCommand = new RelayCommand(p => AddEntry((DefinitionEntryType)p!));
        RemoveEntryCommand = new RelayCommand(p => Entries.Remove((DefinitionEntryModel)p!));
        SaveCommand = new RelayCommand(_ => Save());
        SaveAsNewCommand = new RelayCommand(_ => SaveUnderNewName(SaveAsNewNameRequested));
        SaveAsCopyCommand = new RelayCommand(_ => SaveUnderNewName(SaveAsCopyNameRequested));
        SwitchToStructuredCommand = new RelayCommand(_ => SwitchToStructured());
        ImportRegFileCommand = new RelayCommand(_ => ImportRegFile());
        ValidateEntryPathCommand = new RelayCommand(p => ValidateEntry((DefinitionEntryModel)p!));
    }

    public event Action<DefinitionEntryModel>? BrowseRegistryRequested;
    public event Action<DefinitionEntryModel>? BrowseFileSystemRequested;
    public event Func<string?>? SaveAsNewNameRequested;
    public event Func<string?>? SaveAsCopyNameRequested;
    public event Action? SwitchedToStructuredMode;
    /// <summary>Asks for the .reg file to import; null when cancelled.</summary>
    public event Func<string?>? ImportRegFileRequested;

    public IAppPaths AppPaths { get; }

    public string EntryName { get; }

    public ObservableCollection<DefinitionEntryModel> Entries { get; } = new();

    /// <summary>True while the definition is shown as raw XML because it failed validation.</summary>
    public bool IsRawMode
    {
        get => _isRawMode;
        private set => SetProperty(ref _isRawMode, value);
    }

    public string RawXml
    {
        get => _rawXml;
        set
        {
            if (SetProperty(ref _rawXml, value))
                HasUnsavedChanges = true;
        }
    }

    public string? ValidationError
    {
        get => _validationError;
        private set => SetProperty(ref _validationError, value);
    }

    /// <summary>The file uses an older app namespace; saving as new converts it and keeps the original.</summary>
    public bool HasLegacyNamespace { get; }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        private set => SetProperty(ref _hasUnsavedChanges, value);
    }

    /// <summary>True once the definition file was written in this editor.</summary>
    public bool SaveSucceeded { get; private set; }

    /// <summary>Names of the definitions saved under a new name.</summary>
    public IEnumerable<string> CreatedNewNames => _createdNewNames;

    /// <summary>Adds an entry of the type given as parameter.</summary>
    public ICommand AddEntryCommand { get; }
    public ICommand RemoveEntryCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SaveAsNewCommand { get; }
    public ICommand SaveAsCopyCommand { get; }
    public ICommand SwitchToStructuredCommand { get; }
    public ICommand ImportRegFileCommand { get; }
    /// <summary>Checks the path of the entry given as parameter.</summary>
    public ICommand ValidateEntryPathCommand { get; }

    public void ApplyRegistryBrowseResult(DefinitionEntryModel entry, string path, bool isValue)
    {
        entry.Type = isValue ? DefinitionEntryType.RegistryValue : DefinitionEntryType.RegistryKey;
        entry.Path = path;
        ValidateEntry(entry);
    }

    /// <summary>The first item goes into the entry; the others become new entries after it.</summary>
    public void AddMultipleRegistryEntries(DefinitionEntryModel entry, IReadOnlyList<RegistryBrowserItem> items)
    {
        if (items.Count == 0)
            return;

        ApplyRegistryBrowseResult(entry, items[0].Path, items[0].IsValue);
        int index = Entries.IndexOf(entry);
        foreach (RegistryBrowserItem item in items.Skip(1))
        {
            var added = new DefinitionEntryModel();
            ApplyRegistryBrowseResult(added, item.Path, item.IsValue);
            Entries.Insert(++index, added);
        }
    }

    public void ApplyFileSystemBrowseResult(DefinitionEntryModel entry, string path, bool isFolder)
    {
        entry.Type = isFolder ? DefinitionEntryType.Folder : DefinitionEntryType.File;
        entry.Path = path;
        ValidateEntry(entry);
    }

    /// <summary>Adds an empty entry and asks the window for a path to put in it.</summary>
    private void AddEntry(DefinitionEntryType type)
    {
        var entry = new DefinitionEntryModel { Type = type };
        Entries.Add(entry);
        if (entry.IsRegistryType)
            BrowseRegistryRequested?.Invoke(entry);
        else
            BrowseFileSystemRequested?.Invoke(entry);
    }

    private void ValidateEntry(DefinitionEntryModel entry)
    {
        entry.ValidationMessage = CheckPath(entry.Type, entry.Path.Trim());
    }

    /// <summary>
    /// Registry paths need a known hive and a key; file and folder paths must be absolute once
    /// environment variables are expanded. A path missing on this computer is reported too.
    /// </summary>
    private static string? CheckPath(DefinitionEntryType type, string path)
    {
        if (path.Length == 0)
            return "The path is empty.";

        if (type is DefinitionEntryType.RegistryKey or DefinitionEntryType.RegistryValue)
        {
            int separator = path.IndexOf('\\');
            if (separator <= 0 || !RegistryHives.Contains(path[..separator]))
                return @"The path needs a hive and a key, e.g. HKEY_CURRENT_USER\Software\App.";
            return null;
        }

        string expanded = Environment.ExpandEnvironmentVariables(path);
        if (expanded.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return "The path contains invalid characters.";
        if (!Path.IsPathFullyQualified(expanded))
            return "The path must be absolute; environment variables such as %APPDATA% may be used.";

        bool exists = type == DefinitionEntryType.Folder ? Directory.Exists(expanded) : File.Exists(expanded);
        return exists ? null : "Not found on this computer.";
    }

    private void Save()
    {
        try
        {
            if (!IsRawMode)
            {
                if (!ValidateAndSave(BuildDefinition(EntryName)))
                    return;
                StatusMessage = "Saved.";
            }
            else
            {
                SaveRawXml();
            }
            HasUnsavedChanges = false;
            SaveSucceeded = true;
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Writes the edited XML over the file, then loads it again: a definition that now loads is
    /// shown in the structured editor, otherwise the new error is shown.
    /// </summary>
    private void SaveRawXml()
    {
        XDocument.Parse(RawXml);
        File.WriteAllText(_definitionFilePath!, RawXml);
        try
        {
            AppDefinition definition = new DefinitionLoader(AppPaths).LoadDefinition(EntryName);
            LoadEntries(definition);
            ValidationError = null;
            IsRawMode = false;
            StatusMessage = "Saved; the definition is valid now.";
            SwitchedToStructuredMode?.Invoke();
        }
        catch (Exception ex)
        {
            ValidationError = ex.Message;
            StatusMessage = "Saved, but the definition is still invalid.";
        }
    }

    /// <summary>Saves the current content as another definition; the original file is kept.</summary>
    private void SaveUnderNewName(Func<string?>? askName)
    {
        string? name = askName?.Invoke();
        if (string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            AppDefinition definition = IsRawMode ? ParseRawXml(name) : BuildDefinition(name);
            if (!ValidateAndSave(definition))
                return;
            _createdNewNames.Add(name);
            StatusMessage = $"Saved as '{name}'.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
    }

    private bool ValidateAndSave(AppDefinition definition)
    {
        List<string> errors = _definitionService.ValidateDefinition(definition);
        if (errors.Count > 0)
        {
            StatusMessage = string.Join(Environment.NewLine, errors);
            return false;
        }
        _definitionService.SaveDefinition(definition);
        return true;
    }

    /// <summary>Reads the raw XML into the structured editor, whatever namespace it uses.</summary>
    private void SwitchToStructured()
    {
        try
        {
            LoadEntries(ParseRawXml(EntryName));
        }
        catch (XmlException ex)
        {
            StatusMessage = "The XML cannot be read: " + ex.Message;
            return;
        }
        IsRawMode = false;
        HasUnsavedChanges = true;
        SwitchedToStructuredMode?.Invoke();
    }

    /// <summary>Takes the RegKey, RegValue, Folder and File elements by local name.</summary>
    private AppDefinition ParseRawXml(string entryName)
    {
        var definition = new AppDefinition { EntryName = entryName };
        foreach (XElement element in XDocument.Parse(RawXml).Descendants())
        {
            string path = element.Value.Trim();
            List<string>? list = element.Name.LocalName switch
            {
                "RegKey" => definition.RegistryKeyPaths,
                "RegValue" => definition.RegistryValuePaths,
                "Folder" => definition.FolderPaths,
                "File" => definition.FilePaths,
                _ => null
            };
            if (list is not null && path.Length > 0)
                list.Add(path);
        }
        return definition;
    }

    /// <summary>Adds the keys ([HKEY_...]) and named values ("name"=...) of a .reg file not yet listed.</summary>
    private void ImportRegFile()
    {
        string? file = ImportRegFileRequested?.Invoke();
        if (string.IsNullOrEmpty(file))
            return;

        try
        {
            int added = 0;
            string? key = null;
            foreach (string rawLine in File.ReadLines(file))
            {
                string line = rawLine.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    // [-KEY] deletes a key; it and its lines are skipped.
                    key = line[1..^1];
                    if (key.StartsWith('-'))
                        key = null;
                    else
                        added += AddIfNotListed(DefinitionEntryType.RegistryKey, key);
                }
                else if (key is not null && line.StartsWith('"'))
                {
                    int end = line.IndexOf("\"=", StringComparison.Ordinal);
                    if (end > 0)
                        added += AddIfNotListed(DefinitionEntryType.RegistryValue,
                            key + "\\" + line[1..end].Replace("\\\"", "\"").Replace(@"\\", @"\"));
                }
            }
            StatusMessage = $"{added} entries imported from {Path.GetFileName(file)}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "The .reg file cannot be read: " + ex.Message;
        }
    }

    private int AddIfNotListed(DefinitionEntryType type, string path)
    {
        if (Entries.Any(e => e.Type == type && string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase)))
            return 0;
        Entries.Add(new DefinitionEntryModel { Type = type, Path = path });
        return 1;
    }

    private AppDefinition BuildDefinition(string entryName)
    {
        var definition = new AppDefinition { EntryName = entryName };
        foreach (DefinitionEntryModel entry in Entries)
        {
            List<string> list = entry.Type switch
            {
                DefinitionEntryType.RegistryKey => definition.RegistryKeyPaths,
                DefinitionEntryType.RegistryValue => definition.RegistryValuePaths,
                DefinitionEntryType.Folder => definition.FolderPaths,
                _ => definition.FilePaths
            };
            list.Add(entry.Path.Trim());
        }
        return definition;
    }

    private void LoadEntries(AppDefinition definition)
    {
        Entries.Clear();
        foreach (string path in definition.RegistryKeyPaths)
            Entries.Add(new DefinitionEntryModel { Type = DefinitionEntryType.RegistryKey, Path = path });
        foreach (string path in definition.RegistryValuePaths)
            Entries.Add(new DefinitionEntryModel { Type = DefinitionEntryType.RegistryValue, Path = path });
        foreach (string path in definition.FolderPaths)
            Entries.Add(new DefinitionEntryModel { Type = DefinitionEntryType.Folder, Path = path });
        foreach (string path in definition.FilePaths)
            Entries.Add(new DefinitionEntryModel { Type = DefinitionEntryType.File, Path = path });
    }

    /// <summary>Any added or removed entry, and any change of an entry's type or path, is unsaved.</summary>
    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (DefinitionEntryModel entry in e.NewItems?.OfType<DefinitionEntryModel>() ?? [])
            entry.PropertyChanged += OnEntryChanged;
        HasUnsavedChanges = true;
    }

    private void OnEntryChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DefinitionEntryModel.Path) or nameof(DefinitionEntryModel.Type))
            HasUnsavedChanges = true;
    }
}
