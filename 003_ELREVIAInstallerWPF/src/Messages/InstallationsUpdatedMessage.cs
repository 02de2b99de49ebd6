using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Sent after the list of local installations was read.
    /// </summary>
    public sealed class InstallationsUpdatedMessage
    {
        public InstallationsUpdatedMessage(IReadOnlyList<Installation> installations)
        {
            Installations = installations;
        }

        public IReadOnlyList<Installation> Installations { get; }
    }
}
