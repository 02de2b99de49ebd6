/*
 * Extends SetupArgumentsContext with an InstallServices flag for
 * IInstallationProvider3.CreateSetupArguments; the constructor passes the first ten arguments to
 * the base unchanged.
 */
using ELREVIA.Installer.Customization;
using System.Collections.Generic;

namespace ELREVIA.Installer.Models
{
    public class SetupArgumentsContext2 : SetupArgumentsContext
    {
        public SetupArgumentsContext2(string setupPath, 
            IProductId productId,
            bool silent, 
            bool isModular, 
            string destinationFolder, 
            string installationName, 
            string logFilePath,
            bool noPackage,
            bool separateRepositories,
            IEnumerable<IReporter> reporter,
            bool installServices) : base(setupPath, productId, silent, isModular, destinationFolder, installationName, logFilePath, noPackage, separateRepositories, reporter)
        {
            InstallServices = installServices;
        }

        /// <summary>
        /// Unlike the base properties, this one has a public setter, so it can change after
        /// construction.
        /// </summary>
        public bool InstallServices { get; set; }
    }
}
