/*
 * Carries the inputs for IInstallationProvider2.CreateSetupArguments as one object: the values of
 * IInstallationProvider.CreateSetupArguments' parameters, plus separateRepositories and a sequence
 * of reporters. Every value is set once in the constructor and exposed through get-only
 * properties.
 */
using ELREVIA.Installer.Customization;
using System.Collections.Generic;

namespace ELREVIA.Installer.Models
{
    public class SetupArgumentsContext
    {
        /// <summary>
        /// Stores each argument as given, with no validation, so nulls pass through; the reporter
        /// sequence is kept by reference.
        /// </summary>
        public SetupArgumentsContext(string setupPath, IProductId productId, bool silent, bool isModular, string destinationFolder, string installationName, string logFilePath, bool noPackage, bool separateRepositories, IEnumerable<IReporter> reporter)
        {
            SetupPath = setupPath;
            ProductId = productId;
            Silent = silent;
            IsModular = isModular;
            DestinationFolder = destinationFolder;
            InstallationName = installationName;
            LogFilePath = logFilePath;
            NoPackage = noPackage;
            SeparateRepositories = separateRepositories;
            Reporter = reporter;
        }


        public string SetupPath { get; }

        public IProductId ProductId { get; }

        public bool Silent { get; }

        public bool IsModular { get; }

        public string DestinationFolder { get; }

        public string InstallationName { get; }

        public string LogFilePath { get; }

        public bool NoPackage { get; }

        public bool SeparateRepositories { get; }

        public IEnumerable<IReporter> Reporter { get; }
    }
}
