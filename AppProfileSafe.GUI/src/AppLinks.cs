/*
 * Gathers the shell's external link targets in one place, as constant strings and as Uri objects
 * built from them once when the class is first used.
 */
using System;

namespace AppProfileSafe.GUI
{
    /// <summary>
    /// Central external URLs for shell actions so links are not scattered through XAML/ViewModels.
    /// </summary>
    public static class AppLinks
    {
        /// <summary>
        /// These fields may precede the constants they read because const values are fixed at
        /// compile time, not by initializer order. LatestVersionUrl has no Uri form and is only
        /// available as a string.
        /// </summary>
        public static readonly Uri OnlineHelpUri = new Uri(OnlineHelp);
        public static readonly Uri CompanyWebsiteUri = new Uri(CompanyWebsite);
        public static readonly Uri HelpCreateAppDefinitionsUri = new Uri(HelpCreateAppDefinitions);
        public static readonly Uri LicensePortalUri = new Uri(LicensePortal);
        public static readonly Uri AppDefinitionTemplatesUri = new Uri(AppDefinitionTemplates);
        public static readonly Uri DownloadPageUri = new Uri(DownloadPage);
        public const string OnlineHelp = "https://support.vendor.example";
        public const string CompanyWebsite = "https://www.vendor.example";
        public const string HelpCreateAppDefinitions = "https://support.vendor.example/pages/19/Application+Definitions";
        public const string LicensePortal = "https://www.vendor.example/page/1769676267/423/contact";
        public const string AppDefinitionTemplates = "https://templates.vendor.example/AppProfileSafe-Templates";
        public const string LatestVersionUrl = "https://www.vendor.example/latest.txt";
        public const string DownloadPage = "https://www.vendor.example/page/1769676267/422/download";
    }
}
