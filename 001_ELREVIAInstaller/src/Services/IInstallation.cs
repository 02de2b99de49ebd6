using System;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// An installation as the command line shows it.
    /// </summary>
    public interface IInstallation
    {
        string Name { get; }

        string Location { get; }

        string Version { get; }

        string Profile { get; }

        string Customization { get; }
    }

    /// <summary>
    /// An add-on as the command line shows it.
    /// </summary>
    public interface IAddOnInformation
    {
        Guid Id { get; }

        string Id2 { get; }

        Version Version { get; }

        string Name { get; }

        bool Is64BitCompatible { get; }

        Version LanguageModelVersion { get; }
    }
}
