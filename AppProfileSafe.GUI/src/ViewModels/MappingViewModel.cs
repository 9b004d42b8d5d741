using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Input;
using AppProfileSafe.Core.Mapping;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// The mapping editor: registry and file rules of one mapping file in the mappings folder, saved
/// and loaded through a mapping service of its own (so editing leaves the active mapping alone),
/// activated through the mapping state, and tried on a sample path.
/// </summary>
public sealed class MappingViewModel : ViewModelBase
{
    private readonly IAppPaths _appPaths;
    private readonly IMappingStateService _mappingState;
    private readonly MappingService _editor;
    private string _fileName;
    private string _testInput = string.Empty;
    private string _testRegistryResult = string.Empty;
    private string _testFileResult = string.Empty;
    private string _statusMessage = string.Empty;
    private bool _hasUnsavedChanges;

    public MappingViewModel(IServiceProvider services)
    {
        _appPaths = services.GetRequiredService<IAppPaths>();
        _mappingState = services.GetRequiredService<IMappingStateService>();
        _editor = new MappingService(services.GetRequiredService<ILogger>(), _appPaths);
        RegistryRules.CollectionChanged += OnRulesChanged;
        FileRules.CollectionChanged += OnRulesChanged;

        LoadCommand = new RelayCommand(_ => Load());
        SaveCommand = new RelayCommand(_ => Save());
        ActivateCommand = new RelayCommand(_ => Activate());
        AddRuleCommand = new RelayCommand(p => ((ObservableCollection<MappingRuleViewModel>)p!).Add(new MappingRuleViewModel()));
        RemoveRuleCommand = new RelayCommand(p =>
        {
            var rule = (MappingRuleViewModel)p!;
            if (!RegistryRules.Remove(rule))
                FileRules.Remove(rule);
        });
        TestCommand = new RelayCommand(_ => Test());

        RefreshMappingFiles();
        // The active mapping is opened for editing.
        _fileName = _mappingState.CurrentMappingFilePath ?? string.Empty;
        if (_fileName.Length > 0)
            Load();
    }

    public static PatternType[] PatternTypes { get; } = Enum.GetValues<PatternType>();

    /// <summary>Names of the mapping files in the mappings folder.</summary>
    public ObservableCollection<string> MappingFiles { get; } = new();

    /// <summary>File name in the mappings folder, or a full path.</summary>
    public string FileName
    {
        get => _fileName;
        set => SetProperty(ref _fileName, value);
    }

    public ObservableCollection<MappingRuleViewModel> RegistryRules { get; } = new();

    public ObservableCollection<MappingRuleViewModel> FileRules { get; } = new();

    public string ActiveMapping => _mappingState.GetMappingFileName() ?? "(none)";

    public string TestInput
    {
        get => _testInput;
        set => SetProperty(ref _testInput, value);
    }

    public string TestRegistryResult
    {
        get => _testRegistryResult;
        private set => SetProperty(ref _testRegistryResult, value);
    }

    public string TestFileResult
    {
        get => _testFileResult;
        private set => SetProperty(ref _testFileResult, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>True while rules were edited and not saved.</summary>
    public bool RequiresCloseConfirmation => _hasUnsavedChanges;

    public ICommand LoadCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ActivateCommand { get; }
    /// <summary>Adds an empty rule to the rule list given as parameter.</summary>
    public ICommand AddRuleCommand { get; }
    /// <summary>Removes the rule given as parameter.</summary>
    public ICommand RemoveRuleCommand { get; }
    public ICommand TestCommand { get; }

    /// <summary>The file the name stands for; a name without extension gets ".xml".</summary>
    private string MappingFilePath
    {
        get
        {
            string path = Path.Combine(_appPaths.MappingsFolder, FileName.Trim());
            return Path.HasExtension(path) ? path : path + ".xml";
        }
    }

    private void Load()
    {
        string path = MappingFilePath;
        if (!File.Exists(path))
        {
            StatusMessage = "File not found: " + path;
            return;
        }

        _editor.LoadMappings(path);
        if (!_editor.MappingsLoaded)
        {
            StatusMessage = "The mapping file is not valid; see the application log.";
            return;
        }

        RegistryRules.Clear();
        FileRules.Clear();
        foreach (MappingRule rule in _editor.RegistryMappings)
            RegistryRules.Add(new MappingRuleViewModel(rule));
        foreach (MappingRule rule in _editor.FileMappings)
            FileRules.Add(new MappingRuleViewModel(rule));
        _hasUnsavedChanges = false;
        StatusMessage = "Loaded " + path;
    }

    /// <summary>Saves the rules; when the file is the active mapping, it is loaded again for use.</summary>
    private void Save()
    {
        if (string.IsNullOrWhiteSpace(FileName))
        {
            StatusMessage = "Enter a file name.";
            return;
        }
        if (!TryApplyRules())
            return;

        string path = MappingFilePath;
        try
        {
            _editor.SaveMappings(path);
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
            return;
        }

        _hasUnsavedChanges = false;
        RefreshMappingFiles();
        if (string.Equals(path, _mappingState.CurrentMappingFilePath, StringComparison.OrdinalIgnoreCase))
            _mappingState.SetMappingFilePath(path);
        StatusMessage = "Saved " + path;
    }

    /// <summary>Makes the saved file the mapping used by imports, now and in later sessions.</summary>
    private void Activate()
    {
        string path = MappingFilePath;
        if (!File.Exists(path))
        {
            StatusMessage = "Save the mapping file before activating it.";
            return;
        }

        _mappingState.SetMappingFilePath(path);
        MappingPreferences.SetSelectedMappingFile(path);
        OnPropertyChanged(nameof(ActiveMapping));
        StatusMessage = "Active mapping: " + path;
    }

    private void Test()
    {
        if (!TryApplyRules())
            return;

        try
        {
            TestRegistryResult = _editor.ApplyRegistryMappings(TestInput);
            TestFileResult = _editor.ApplyFileMappings(TestInput);
        }
        catch (Exception ex)
        {
            StatusMessage = "Test failed: " + ex.Message;
        }
    }

    /// <summary>Checks the regex patterns, then hands the rules to the editing mapping service.</summary>
    private bool TryApplyRules()
    {
        foreach (MappingRuleViewModel rule in RegistryRules.Concat(FileRules).Where(r => r.Type == PatternType.Regex))
        {
            try
            {
                _ = new Regex(rule.Pattern);
            }
            catch (ArgumentException ex)
            {
                StatusMessage = $"Invalid regular expression '{rule.Pattern}': {ex.Message}";
                return false;
            }
        }

        _editor.SetRegistryMappings(RegistryRules.Select(r => r.ToRule()).ToList());
        _editor.SetFileMappings(FileRules.Select(r => r.ToRule()).ToList());
        return true;
    }

    private void RefreshMappingFiles()
    {
        MappingFiles.Clear();
        if (!Directory.Exists(_appPaths.MappingsFolder))
            return;
        foreach (string file in Directory.GetFiles(_appPaths.MappingsFolder, "*.xml").Order(StringComparer.OrdinalIgnoreCase))
            MappingFiles.Add(Path.GetFileName(file));
    }

    private void OnRulesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (MappingRuleViewModel rule in e.NewItems?.OfType<MappingRuleViewModel>() ?? [])
            rule.PropertyChanged += (_, _) => _hasUnsavedChanges = true;
        _hasUnsavedChanges = true;
    }
}
