using System.Runtime.Serialization;

namespace AppProfileSafe.Core.License;

/// <summary>
/// Exception thrown by LicenseManager for license-specific errors.
/// </summary>
[Serializable]
public sealed class LicenseException : Exception
{
    /// <summary>
    /// Initializes a new instance with a message.
    /// </summary>
    /// <param name="message">The error message.</param>
    public LicenseException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance with a message and inner exception.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="innerException">The inner exception.</param>
    public LicenseException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Legacy serialization constructor used by the formatter infrastructure when deserializing.
    /// </summary>
    private LicenseException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
