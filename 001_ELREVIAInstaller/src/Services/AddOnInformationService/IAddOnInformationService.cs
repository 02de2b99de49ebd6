using System.Collections.Generic;
using ELREVIA.Installer.Models;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Services.AddOnInformationService
{
    /// <summary>
    /// Decides whether add-ons count as pre-releases.
    /// </summary>
    public interface IAddOnInformationService
    {
        /// <summary>
        /// Check if the given add-ons are pre-release versions
        /// </summary>
        /// <param name="addOn">AddOn object</param>
        bool IsPreRelease(AddOn addOn);

        /// <summary>
        /// Decides from the tags and version alone, without an AddOn object.
        /// </summary>
        bool IsPreRelease(ICollection<string> tags, SemanticVersion version);

        /// <summary>
        /// Decides for a whole list of add-ons at once.
        /// </summary>
        bool IsPreRelease(IList<AddOn> addOns);
    }
}
