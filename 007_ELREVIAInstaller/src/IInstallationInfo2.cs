/*
 * Adds GatewayPLCDirectory and LicensesDirectory paths to the IInstallationInfo contract.
 */
namespace ELREVIA.Installer
{
    public interface IInstallationInfo2 : IInstallationInfo
    {
        string GatewayPLCDirectory { get; }

        string LicensesDirectory { get; }
    }
}
