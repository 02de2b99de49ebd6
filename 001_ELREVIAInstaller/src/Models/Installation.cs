/*
 * Wraps an installation info object from the deployment library and exposes its identity, paths,
 * profiles and corruption state, alongside settings and an add-on list held on the instance
 * itself. Most properties read through to the wrapped info on every access, so only Settings,
 * AddOns and an explicitly assigned corruption cause are stored here. Corruption is detected from
 * a marker file named "Corrupted" under the root's common path and, for additional-folder
 * installations, also in the additional root. Instances sort by generation and version, both
 * descending, and then by display name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ELREVIA.Installer.Properties;
using Deployment.Installation;
using Deployment.Installation.Package;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Models
{
    [DebuggerDisplay("Installation: {ProductId} - '{Name}' ({Id})")]
    public sealed class Installation : IComparable
    {
        #region Fields

        /// <summary>
        /// Assigned once in the constructor, which rejects null, so every property can dereference
        /// it without a check.
        /// </summary>
        readonly IInstallationInfo _info;

        /// <summary>
        /// A cause assigned from outside; while non-empty it takes precedence over the marker-file
        /// checks in CorruptionCause.
        /// </summary>
        string _corruptionCause;

        #endregion // Fields

        #region Properties

        public IInstallationInfo Info => _info;

        public IProductId ProductId => _info.ProductId;

        public InstallationSettings Settings { get; set; }

        public List<AddOn> AddOns { get; set; }

        internal Guid Id => _info.InstallationId;

        internal string Name => _info.Name;

        internal string Key => _info.Key();

        internal string Location => _info.Location;

        internal bool IsAdditionalFolder => _info.IsAdditionalFolder();

        internal string InstallationPath => _info.AdditionalRootDirectory;
        
        public string Profile
        {
            // Exactly one profile is returned directly. With several, the choice goes to
            // SelectProfile, using the executable file name and no startup context. With none, the
            // result is null.
            get
            {
                var profiles = _info.GetProfiles().ToList();

                if (1 == profiles.Count)
                    return profiles.Single();

                if (1 < profiles.Count)
                    return _info.SelectProfile(profiles, _info.ExecutableFileName, StartupContext.None);

                return null;
            }
        }

        internal string AdditionalFoldersPath => _info.AdditionalFoldersPath();

        internal string EssentialsPath => _info.RootDirectory;

        /// <returns>Custom Installation Name if it exits, otherwise default Name</returns>
        public string InstallationName => string.IsNullOrEmpty(Settings.InstallationName) ? _info.Name : Settings.InstallationName;

        public bool IsCorrupt
        {
            // True when the additional-root marker exists for an additional-folder installation,
            // when CorruptionCause yields text, or when the essentials marker exists.
            get
            {
                if (_info.IsAdditionalFolder())
                {
                    var additionalFolderMarker = Path.Combine(_info.AdditionalRootDirectory, @"Corrupted");

                    if (File.Exists(additionalFolderMarker))
                        return true;
                }

                var essentialsMarker = Path.Combine(_info.RootDirectory, _info.RelativeCommonPath, @"Corrupted");
                
                if (!string.IsNullOrEmpty(CorruptionCause) || File.Exists(essentialsMarker))
                    return true;

                return false;
            }
        }

        public string CorruptionCause
        {
            // A non-empty assigned cause is returned first. Otherwise the additional-root marker
            // is checked before the essentials marker, and either one yields the resource text.
            // Assigning null or empty makes this getter fall back to the marker checks.
            get
            {
                if (!string.IsNullOrEmpty(_corruptionCause))
                    return _corruptionCause;
                
                var essentialsMarker = Path.Combine(_info.RootDirectory, _info.RelativeCommonPath, @"Corrupted");

                if (_info.IsAdditionalFolder())
                {
                    var additionalFolderMarker = Path.Combine(_info.AdditionalRootDirectory, @"Corrupted");

                    if (File.Exists(additionalFolderMarker))
                        return ResourcesImpl.CorruptionFile;
                }

                if (File.Exists(essentialsMarker))
                    return ResourcesImpl.CorruptionFile;

                return null;
            }
            set => _corruptionCause = value;
        }

        #endregion // Properties

        public Installation(IInstallationInfo info)
        {
            _info = info ?? throw new ArgumentNullException(nameof(info));
            // Starts with default settings so InstallationName can read Settings on a freshly
            // built instance.
            Settings = new InstallationSettings();
        }

        /// <summary>
        /// Duplicates the base info under a new name. A null or whitespace name passes null to
        /// Duplicate; otherwise the name is trimmed, so "  Test " becomes "Test". Settings are
        /// copied with the copy constructor, which carries only the two channels. AddOns are not
        /// copied.
        /// </summary>
        public static Installation FromEssentials(Installation baseInstallation, string name)
        {
            var info = baseInstallation._info;
            return new Installation(info.Duplicate(string.IsNullOrWhiteSpace(name) ? null : name.Trim()))
            {
                Settings = baseInstallation.Settings == null ? null : new InstallationSettings(baseInstallation.Settings)
            };
        }
        
        public IEnumerable<string> GetAdditionalFolders() => _info.GetAdditionalFolders();

        public IEnumerable<string> GetProfiles() => _info.GetProfiles();

        /// <summary>
        /// Compares other against this, so ordering is descending: generation 3 sorts before
        /// generation 2. Ties fall through to version, also descending, and then to the display
        /// name in ascending order. Any argument that is not an Installation, including null,
        /// throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is Installation other)
            {
                var result = other.Info.ProductId.Generation.CompareTo(Info.ProductId.Generation);
                if (result != 0)
                    return result;

                result = other.Info.ProductId.Version.CompareTo(Info.ProductId.Version);
                if (result != 0)
                    return result;

                var thisName = !string.IsNullOrEmpty(InstallationName) ? InstallationName : Info.Name;
                var otherName = !string.IsNullOrEmpty(other.InstallationName) ? other.InstallationName : other.Info.Name;

                // Name ties are broken case-insensitively under the current culture, so "alpha"
                // and "Alpha" compare equal (0).
                result = string.Compare(thisName, otherName, StringComparison.CurrentCultureIgnoreCase);

                return result;
            }
            throw new ArgumentException(@"obj is not an installation");
        }

    }
}
