using AppProfileSafe.Core.Models;

namespace AppProfileSafe.Core.License
{
    /// <summary>
    /// Validates the presence and validity of the license file.
    /// </summary>
    public interface ILicenseValidator
    {
        /// <summary>
        /// Validates the license file from the fixed path (C:\ProgramData\AppProfileSafe\license.v1.reg).
        /// </summary>
        /// <returns>A <see cref="LicenseValidationResult"/> with is_valid, reason_code, and message.</returns>
        LicenseValidationResult Validate();
    }
}
