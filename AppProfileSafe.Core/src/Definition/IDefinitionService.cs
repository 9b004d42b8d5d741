using AppProfileSafe.Shared.Models;

namespace AppProfileSafe.Core.Definition;

/// <summary>
/// Interface for definition management operations.
/// </summary>
public interface IDefinitionService
{
    /// <summary>
    /// Creates a new empty definition.
    /// </summary>
    /// <param name="entryName">The name of the application entry.</param>
    /// <returns>A new empty AppDefinition.</returns>
    AppDefinition CreateDefinition(string entryName);

    /// <summary>
    /// Saves a definition to a file.
    /// </summary>
    /// <param name="definition">The definition to save.</param>
    void SaveDefinition(AppDefinition definition);

    /// <summary>
    /// Deletes a definition file.
    /// </summary>
    /// <param name="entryName">The application entry name.</param>
    void DeleteDefinition(string entryName);

    /// <summary>
    /// Checks if a definition file exists.
    /// </summary>
    /// <param name="entryName">The application entry name.</param>
    /// <returns>True if the definition exists; otherwise, false.</returns>
    bool DefinitionExists(string entryName);

    /// <summary>
    /// Validates a definition for errors.
    /// </summary>
    /// <param name="definition">The definition to validate.</param>
    /// <returns>A list of validation error messages.</returns>
    List<string> ValidateDefinition(AppDefinition definition);
}
