using System.Collections.Generic;
using System.Linq;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// Which updates an installation takes, and the tag rules behind it.
    /// </summary>
    public static class UpdateMode
    {
        public enum Mode
        {
            /// <summary>Every update.</summary>
            All,
            /// <summary>Only updates that keep the language model version.</summary>
            No_Code_Change,
            /// <summary>Only security updates that keep the language model version.</summary>
            Security
        }

        public const string SecurityTag = "Security";
        public const string PreReleaseTag = "Prerelease";
        public const string NotSandboxReadyTag = "NotSandboxReady";

        public static bool IsSecurity(ICollection<string> tags) => tags?.Contains(SecurityTag) ?? false;

        public static bool IsPreRelease(ICollection<string> tags) =>
            tags?.Contains(PreReleaseTag, System.StringComparer.InvariantCultureIgnoreCase) ?? false;

        public static bool IsNotSandboxReady(ICollection<string> tags) =>
            tags?.Contains(NotSandboxReadyTag, System.StringComparer.InvariantCultureIgnoreCase) ?? false;

        public static bool IsNotSandboxReady(AddOn addOn) => IsNotSandboxReady(addOn?.Tags);

        /// <summary>
        /// An update changes code when it brings another language model version than the one
        /// installed.
        /// </summary>
        public static bool IsCodeChanging(SemanticVersion installedVersion, SemanticVersion newVersion)
        {
            if (installedVersion is null || newVersion is null)
                return !(installedVersion is null && newVersion is null);
            return installedVersion.CompareTo(newVersion) != 0;
        }

        public static bool CheckAddOnWithUpdateMode(Mode mode, bool isSecurity, bool isCodeChanging)
        {
            return mode switch
            {
                Mode.No_Code_Change => !isCodeChanging,
                Mode.Security => isSecurity && !isCodeChanging,
                _ => true
            };
        }

        /// <summary>
        /// Setup updates are offered only to installations that take every update.
        /// </summary>
        public static bool IsUpdateModeValidForSetupUpdate(Mode? mode) => mode is null or Mode.All;
    }
}
