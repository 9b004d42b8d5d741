using System.Runtime.Serialization;

namespace AppProfileSafe.Core.Models
{
    /// <summary>
    /// Represents the type of pattern used in path mappings.
    /// </summary>
    public enum PatternType
    {
        /// <summary>Plain string path replacement.</summary>
        [EnumMember(Value = "String")]
        String,

        /// <summary>Regular expression replacement.</summary>
        [EnumMember(Value = "Regex")]
        Regex
    }
}
