using AppProfileSafe.Shared.Models;

namespace AppProfileSafe.Core.Definition;

/// <summary>
/// Interface for loading application definition files.
/// </summary>
public interface IDefinitionLoader
{
    /// <summary>
    /// Loads an application definition from a file.
    /// </summary>
    /// <param name="entryName">The name of the application entry to load its definition for.</param>
    /// <returns>The application definition.</returns>
    /// <exception cref="InvalidOperationException">Thrown if the definition cannot be loaded.</exception>
    AppDefinition LoadDefinition(string entryName);
}
