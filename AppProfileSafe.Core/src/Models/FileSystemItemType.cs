using System.Runtime.Serialization;

namespace AppProfileSafe.Core.Models
{
    /// <summary>
    /// Represents the type of file system item in a backup manifest.
    /// </summary>
    public enum FileSystemItemType
    {
        /// <summary>File system item.</summary>
        [EnumMember(Value = "File")]
        File,

        /// <summary>Folder system item.</summary>
        [EnumMember(Value = "Folder")]
        Folder
    }
}
