/*
 * Converts `AddOn` and `Installation` objects into flat, settable records behind
 * `IAddOnInformation` and `IInstallation`, using one static factory method per record type.
 * Optional source values get fallbacks: a missing key Id becomes `Guid.Empty`, a missing language
 * model version stays null, and a missing display name is replaced by the product id's key string.
 */
using ValreFen.Api;
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using System;

namespace ELREVIA.Installer.Services
{
    public sealed class CliAddOnInformation : IAddOnInformation
    {
        public Guid Id { get; set; }
        public string Id2 { get; set; }
        public Version Version { get; set; }
        public string Name { get; set; }
        public bool Is64BitCompatible { get; set; }

        public Version LanguageModelVersion { get; set; }

        public static IAddOnInformation ParseAddOn(AddOn addOn)
        {
            return new CliAddOnInformation
            {
                Id = addOn.Package.Key.Id ?? Guid.Empty,
                Id2 = addOn.Package.Key.Id2,
                Version = addOn.Package.Version.ToVersion(),
                Name = addOn.Name,
                Is64BitCompatible = addOn.Is64BitCompatible,
                LanguageModelVersion = addOn.LanguageModelVersion?.ToVersion(),
            };
        }
    }

    public sealed class CliInstallation : IInstallation
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public string Version { get; set; }
        public string Profile { get; set; }
        public string Customization { get; set; }

        public static IInstallation ParseInstallation(Installation installation)
        {
            return new CliInstallation
            {
                Location = installation.Info.AdditionalRootDirectory,
                Version = installation.ProductId.ProductIdString(),
                Profile = installation.Profile,
                Name = installation.Info?.Name?.Trim() ?? installation.ProductId?.KeyString,
                Customization = installation.ProductId.CustomizationKey
            };
        }
    }
}
