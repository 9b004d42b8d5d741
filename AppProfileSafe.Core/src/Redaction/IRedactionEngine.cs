using AppProfileSafe.Core.Events;

namespace AppProfileSafe.Core.Redaction;

/// <summary>Interface for the redaction engine.</summary>
public interface IRedactionEngine
{
    /// <summary>Applies redaction to an event for a specific sink.</summary>
    ProfileSafeEvent Apply(ProfileSafeEvent evt, string sinkId);
}
