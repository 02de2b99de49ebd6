using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services.AddOnInformationService;
using Deployment.Repository.Versioning;
using System.Collections.Generic;
using System.Linq;
using System;

namespace ELREVIA.Installer.Services.AddOnInformation
{
    public class AddOnInformation : IAddOnInformationService
    {
        private ICustomization _customization;
        private readonly SemanticVersion _preReleaseMinVersion;

        public AddOnInformation(ICustomization customization)
        {
            _customization = customization;
            this._preReleaseMinVersion = new SemanticVersion("1.0.0.0");
        }

        public bool IsPreRelease(Models.AddOn addOn)
        {
            return IsPreRelease(addOn?.Tags, addOn?.Package.Version);
        }

        public bool IsPreRelease(ICollection<string> tags, SemanticVersion version)
        {
            // The tag check comes first, so a tagged package is prerelease even when the setting
            // turns off version-based detection; null tags skip it.
            if (tags?.Contains("Prerelease", StringComparer.InvariantCultureIgnoreCase) == true)
            {
                return true;
            }
            else if (DisablePreRelease() == true)
            {
                //Is false by default
                return false;
            }

            return version < this._preReleaseMinVersion;
        }

        public bool IsPreRelease(IList<Models.AddOn> addOns)
        {
            if (addOns.Any(x => x.Tags?.Contains("Prerelease", StringComparer.InvariantCultureIgnoreCase) == true))
            {
                return true;
            }

            // An empty list gives false, since neither Any call finds an element.
            return DisablePreRelease() == false && addOns.Any(a => a.Package.Version < _preReleaseMinVersion);
        }

        private bool DisablePreRelease()
        {
            // True only when the key exists, parses as a bool and holds true; a missing or
            // unparsable value keeps the version check active.
            return _customization.HasValue("App", "DisablePreRelease") && _customization.TryGetValue("App", "DisablePreRelease", out bool disablePreRelease) && disablePreRelease;
        }
    }
}
