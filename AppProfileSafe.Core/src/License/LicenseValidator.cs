/*
 * Validate reads the license file named by the app paths and deserializes it as JSON with
 * case-insensitive property names. It then verifies an RSA signature over the license's signature
 * input, and only after that checks the expiry window and the environment binding. The binding is
 * either a tenant GUID or an AD DNS domain suffix. Every rejection surfaces as a LicenseException,
 * while the expiry flags are returned on the result. The public constructor wires the embedded key
 * and the machine resolvers. The internal one takes delegates so these checks can run with other
 * inputs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Models;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.License;

/// <summary>
/// Default implementation.
/// </summary>
public sealed class LicenseValidator : ILicenseValidator
{
    /// <summary>
    /// Parse failures and signature failures share the third message, so only the logged codes tell
    /// them apart.
    /// </summary>
    private const string MsgNoValidLicensePresent = "No valid license is present.";
    private const string MsgPublicKeyMissing = "The public key for license verification is missing.";
    private const string MsgInvalidLicenseOrSignature = "The license file is invalid or the signature does not match.";

    private readonly ILogger _logger;
    private readonly IAppPaths _appPaths;
    /// <summary>
    /// The providers are called on each Validate, not at construction, so a missing key or an
    /// unresolvable environment only fails during validation.
    /// </summary>
    private readonly Func<string> _publicKeyPemProvider;
    private readonly Func<string> _adDomainResolver;
    private readonly Func<string> _tenantIdResolver;

    /// <summary>
    /// Creates a validator wired to the ambient environment.
    /// </summary>
    public LicenseValidator(ILogger logger, IAppPaths appPaths)
        : this(logger, appPaths,
               publicKeyPemProvider: LoadPublicKeyPem,
               adDomainResolver: AppProfileSafe.Core.Utils.UserEnvironmentResolver.ResolveDomainName,
               tenantIdResolver: AppProfileSafe.Core.Utils.UserEnvironmentResolver.GetTenantIdFromDsRegCmd)
    {
    }

    /// <summary>
    /// Internal seam: supplies a public key PEM and environment resolvers directly so
    /// validation, expiration and AD-domain/TenantID checks can run without the embedded
    /// key or a machine profile.
    /// </summary>
    internal LicenseValidator(
        ILogger logger,
        IAppPaths appPaths,
        Func<string> publicKeyPemProvider,
        Func<string> adDomainResolver,
        Func<string> tenantIdResolver)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
        _publicKeyPemProvider = publicKeyPemProvider ?? throw new ArgumentNullException(nameof(publicKeyPemProvider));
        _adDomainResolver = adDomainResolver ?? throw new ArgumentNullException(nameof(adDomainResolver));
        _tenantIdResolver = tenantIdResolver ?? throw new ArgumentNullException(nameof(tenantIdResolver));
    }

    public LicenseValidationResult Validate()
    {
        // With no license file, nothing is read and the caller gets the generic no-license
        // message.
        if (!File.Exists(_appPaths.LicenseFile))
        {
            throw new LicenseException(MsgNoValidLicensePresent);
        }

        LicenseInfo license;

        try
        {
            var content = File.ReadAllText(_appPaths.LicenseFile);
            // Deserialize returns null for a JSON literal null; that case is mapped to the
            // invalid-license message.
            license = JsonSerializer.Deserialize<LicenseInfo>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? throw new LicenseException(MsgInvalidLicenseOrSignature);

            // The property is read inside the try, so if its getter throws, the error is logged
            // and reported as an invalid license rather than escaping from the expiry check.
            _ = license.SubscriptionEndDateUtc;
        }
        catch (LicenseException)
        {
            // Rethrowing keeps the null case from being logged and wrapped a second time by the
            // general catch below.
            throw;
        }
        catch (Exception ex)
        {
            // IO and JSON errors are logged with a code, then wrapped with the original as the
            // inner exception.
            _logger.LogError(nameof(LicenseValidator), $"LICENSE_JSON_INVALID: {ex.Message}");
            throw new LicenseException(MsgInvalidLicenseOrSignature, ex);
        }

        // Expiry and environment are judged only after the signature check passes.
        ValidateSignature(license);

        return ValidateExpirationAndEnvironment(license);
    }

    // =========================================================
    // Public key
    // =========================================================

    private void ValidateSignature(LicenseInfo license)
    {
        try
        {
            var pem = _publicKeyPemProvider();

            using var rsa = RSA.Create();
            // A string with no PEM block makes ImportFromPem throw, and the general catch turns
            // that into the invalid-license message.
            rsa.ImportFromPem(pem.AsSpan());

            var data = Encoding.UTF8.GetBytes(license.GetSignatureInput());

            // A null Signature is decoded as an empty string; invalid Base64 throws
            // FormatException, which is also mapped to the invalid-license message.
            var signature = Convert.FromBase64String(license.Signature ?? string.Empty);

            // The signature must have been made with SHA-256 and PSS padding over the UTF-8 bytes
            // of GetSignatureInput; PKCS#1 v1.5 signatures do not verify.
            var ok = rsa.VerifyData(
                data,
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss);

            if (!ok)
            {
                throw new LicenseException(MsgInvalidLicenseOrSignature);
            }
        }
        catch (LicenseException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(nameof(LicenseValidator), $"LICENSE_SIGNATURE_CHECK_FAILED: {ex.Message}");
            throw new LicenseException(MsgInvalidLicenseOrSignature, ex);
        }
    }

    /// <summary>
    /// Loads the public key PEM from the embedded resource.
    /// </summary>
    /// <returns>The public key PEM as a string.</returns>
    private static string LoadPublicKeyPem()
    {
        // This runs inside ValidateSignature's try, so its missing-key exception passes through
        // the LicenseException rethrow unchanged.
        using var stream = typeof(LicenseValidator).Assembly
                   .GetManifestResourceStream("AppProfileSafe.Core.Key.AppProfileSafe.pem")
               ?? throw new LicenseException(MsgPublicKeyMissing);

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private LicenseValidationResult ValidateExpirationAndEnvironment(LicenseInfo license)
    {
        // The result starts valid; rejections throw instead of returning IsValid false, and only
        // the warning flags are added.
        var result = new LicenseValidationResult
        {
            IsValid = true,
            License = license
        };

        // TotalDays is fractional: 10 days past the end gives -10 (grace), 40 days past gives -40
        // (throws), 20 days ahead sets expiring soon, 31 days ahead sets no flag. Exactly -30
        // still counts as grace.
        var dateSpan = license.SubscriptionEndDateUtc - DateTime.UtcNow;

        if (dateSpan.TotalDays < -30)
        {
            throw new LicenseException("License expired more than 30 days ago.");
        }

        if (dateSpan.TotalDays < 0)
        {
            result.IsGracePeriod = true;
            _logger.LogWarning(nameof(LicenseValidator), "License expired, grace period active.");
        }
        else if (dateSpan.TotalDays <= 30)
        {
            result.IsExpiringSoon = true;
            _logger.LogWarning(nameof(LicenseValidator), "License expires within 30 days.");
        }

        // The environment check also runs in the grace period, and its exceptions replace the
        // result built above.
        ValidateDomainOrTenant(license);

        return result;
    }

    private void ValidateDomainOrTenant(LicenseInfo license)
    {
        string? UserEnvironment = null;

        // With UserEnvironment null, the choice rests on whether the licensed value is a GUID: a
        // GUID goes to tenant comparison, anything else goes to AD domain suffix matching.
        if (!string.IsNullOrWhiteSpace(UserEnvironment) ? HashUtil.IsGuid(UserEnvironment) : HashUtil.IsGuid(license.LicensedDomainOrTenant))
        {
            ValidateTenantId(license, UserEnvironment);
        }
        else
        {
            ValidateAdDomain(license, UserEnvironment);
        }
    }

    private void ValidateTenantId(LicenseInfo license, string? debugOverride)
    {
        string currentTenant;

        if (!string.IsNullOrWhiteSpace(debugOverride))
        {
            // An override is trimmed; a resolver value is compared as returned.
            currentTenant = debugOverride.Trim();
        }
        else
        {
            try
            {
                currentTenant = _tenantIdResolver();
            }
            catch
            {
                // A bare catch maps any resolver failure to a distinct "could not be resolved"
                // message, separate from a mismatch.
                _logger.LogError(nameof(LicenseValidator), "LICENSE_TENANTID_UNAVAILABLE");
                throw new LicenseException("License check failed: TenantID could not be resolved.");
            }
        }

        // Tenants must match exactly, ignoring case; unlike domains, no suffix matching applies.
        if (!string.Equals(currentTenant, license.LicensedDomainOrTenant, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError(nameof(LicenseValidator), "LICENSE_TENANTID_MISMATCH");
            throw new LicenseException("License check failed: TenantID does not match.");
        }
    }

    private void ValidateAdDomain(LicenseInfo license, string? debugOverride)
    {
        string currentAdDomain;

        if (!string.IsNullOrWhiteSpace(debugOverride))
        {
            currentAdDomain = debugOverride.Trim();
        }
        else
        {
            try
            {
                currentAdDomain = _adDomainResolver();
            }
            catch
            {
                _logger.LogError(nameof(LicenseValidator), "LICENSE_AD_DOMAIN_UNAVAILABLE");
                // The resolver value is passed to the suffix match as returned; that method trims
                // it.
                throw new LicenseException("License check failed: AD-DNS-Domain could not be determined.");
            }
        }

        // Subdomain logic
        if (!IsDotSeparatedSuffixMatch(currentAdDomain, license.LicensedDomainOrTenant))
        {
            // A blank current domain also lands here, because the suffix match returns false for
            // blank input.
            _logger.LogError(nameof(LicenseValidator), "LICENSE_AD_DOMAIN_MISMATCH");
            throw new LicenseException("License check failed: AD DNS domain does not match.");
        }
    }

    /// <summary>
    /// Leading dots are stripped from the expected suffix only. With licensed ".corp.local",
    /// "corp.local" and "eu.corp.local" match, but "xcorp.local" fails because the dot before the
    /// suffix is required.
    /// </summary>
    private static bool IsDotSeparatedSuffixMatch(string actualDomain, string expectedSuffix)
    {
        if (string.IsNullOrWhiteSpace(actualDomain) || string.IsNullOrWhiteSpace(expectedSuffix))
        {
            return false;
        }

        string normalizedActual = actualDomain.Trim();
        string normalizedExpected = expectedSuffix.Trim().TrimStart('.');

        return normalizedActual.Equals(normalizedExpected, StringComparison.OrdinalIgnoreCase) ||
               normalizedActual.EndsWith("." + normalizedExpected, StringComparison.OrdinalIgnoreCase);
    }
}
