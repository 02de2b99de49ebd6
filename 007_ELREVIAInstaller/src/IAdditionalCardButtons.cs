/*
 * Nests the AvailableButtons enum of thirteen card buttons in an otherwise empty interface;
 * members have no explicit values, so each number is its position counting from zero.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace ELREVIA.Installer
{
    public interface IAdditionalCardButtons
    {
        public enum AvailableButtons
        {
            Repair,
            Uninstall,
            CreateDesktopShortcut,
            SetControlService,
            SetGatewayService,
            StartHmi,
            Freeze,
            CreateSandBox,
            DownloadPackages,
            DuplicateSandBox,
            BrowseLocalFiles,
            CompareInstallations,
            CreateSetupConfigFile
        }
    }
}
