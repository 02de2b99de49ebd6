/*
 * Carries the settings for a new installation: the types to install, the add-on and setup
 * channels, project path, product and import options, on top of what AbstractInstallationParameter
 * holds. The parameterized constructor rejects null types or channels and fixes x64, update mode
 * All and UseNewestCompatibleVersions false. The parameterless constructor leaves all of these at
 * their defaults, with Types null.
 */
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services
{

    public class NewInstallationParameter : AbstractInstallationParameter
    {

        public NewInstallationParameter() { }
        public NewInstallationParameter(IEnumerable<GuidAndVersion> types, string addOnChannel, string setupChannel)
        {
            Types = types ?? throw new ArgumentNullException("types");
            AddOnChannel = addOnChannel ?? throw new ArgumentNullException("addOnChannel");
            SetupChannel = setupChannel ?? throw new ArgumentNullException("setupChannel");
            Architecture = Architecture.x64;
            UpdateMode = Models.UpdateMode.Mode.All;
            UseNewestCompatibleVersions = false;
        }

        public bool InstallReferences { get; set; }

        public IEnumerable<GuidAndVersion> Types { get; private set; }

        public string ProjectPath { get; set; }
        public string Product { get; set; }

        public static bool AreEqual(NewInstallationParameter x, NewInstallationParameter y)
        {
            // Reference check: it is also true when both are null, while one null argument alone
            // makes the member access below throw.
            if (x == y)
                return true;

            // Only the listed fields count, so Product, InstallReferences and PackagesToInstall
            // are ignored; SequenceEqual compares Types in order with GuidAndVersion.Equals, so
            // the same types in another order are unequal.
            return x.Architecture == y.Architecture
                && x.AddOnChannel == y.AddOnChannel
                && x.SetupChannel == y.SetupChannel
                && x.DestinationFolder == y.DestinationFolder
                && x.InstallationName == y.InstallationName
                && x.ProjectPath == y.ProjectPath
                && x.Silent == y.Silent
                && x.StartArgs == y.StartArgs
                && x.Types.Count() == y.Types.Count()
                && x.Types.SequenceEqual(y.Types);
        }

        public List<PackageInfo> PackagesToInstall { get; set; }

        public bool SeparateRepositories { get; set; }

        public InstallationType? InstallationType { get; set; }

        public string ConfigurationFile { get; set; }

        public string ImportAddOnsFrom { get; set; }
    }
}
