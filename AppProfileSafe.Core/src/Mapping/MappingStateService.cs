using AppProfileSafe.Shared.Logging;

namespace AppProfileSafe.Core.Mapping;

/// <summary>
/// Manages state for mapping file selection and provides mappings for the application session.
/// </summary>
public sealed class MappingStateService : IMappingStateService
{
    private readonly ILogger _logger;
    private readonly IMappingService _mappingService;

    private string? _currentMappingFilePath;

    public MappingStateService(ILogger logger, IMappingService mappingService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mappingService = mappingService ?? throw new ArgumentNullException(nameof(mappingService));
    }

    /// <summary>
    /// Event fired when the mapping file changes.
    /// </summary>
    public event EventHandler? MappingFileChanged;

    /// <summary>
    /// Gets the currently loaded mapping file path, or null if no mapping is loaded.
    /// </summary>
    public string? CurrentMappingFilePath => _currentMappingFilePath;

    /// <summary>
    /// Indicates if a mapping file is currently loaded and ready to use.
    /// </summary>
    public bool HasMappingFile => !string.IsNullOrWhiteSpace(_currentMappingFilePath) && File.Exists(_currentMappingFilePath);

    /// <summary>
    /// Gets the current mapping service with the loaded mappings.
    /// </summary>
    public IMappingService? CurrentMappingService => _currentMappingFilePath != null ? _mappingService : null;

    /// <summary>
    /// Sets and loads the mapping file for the current application session.
    /// </summary>
    public void SetMappingFilePath(string? mappingFilePath)
    {
        if (string.IsNullOrWhiteSpace(mappingFilePath))
        {
            ClearMappingFilePath();
            return;
        }

        // A missing file leaves the previous selection and rules in place and raises no event.
        if (!File.Exists(mappingFilePath))
        {
            _logger.LogWarning("MappingStateService", $"Mapping file does not exist: {mappingFilePath}");
            return;
        }

        // The path is stored before loading. A file that fails validation stays selected, with
        // empty rules.
        _currentMappingFilePath = mappingFilePath;
        _mappingService.LoadMappings(mappingFilePath);

        _logger.LogInfo("MappingStateService", $"Active mapping file set: {mappingFilePath}");

        // Notify listeners that mapping has changed
        MappingFileChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clears the current mapping file selection.
    /// </summary>
    public void ClearMappingFilePath()
    {
        if (_currentMappingFilePath != null)
        {
            _logger.LogInfo("MappingStateService", $"Clearing mapping file: {_currentMappingFilePath}");
        }

        _currentMappingFilePath = null;
        // The parameterless LoadMappings only clears the rules.
        _mappingService.LoadMappings(); // Clear the loaded mappings

        // Notify listeners that mapping has been cleared
        MappingFileChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Gets the file name (without path) of the currently loaded mapping file.
    /// </summary>
    public string? GetMappingFileName()
    {
        if (string.IsNullOrWhiteSpace(_currentMappingFilePath))
        {
            return null;
        }

        return Path.GetFileName(_currentMappingFilePath);
    }
}
