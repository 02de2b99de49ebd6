using System.ComponentModel;
using System.Diagnostics;
using TorlaRix;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.PlugInCache;
using ELREVIA.Utilities.Shell;

namespace ELREVIA.Installer;

public static class PlugInCacheUtils
{
    #region PlugInCache  

    public static TorlaRix.PlugInCache LoadPluginCache(this IInstallationInfo installation, IShellService? shellService)
    {
        string plugInCacheFile = installation.CalculatePlugInCacheFile(installation.RootDirectory);
        // A cache storage file is given only for installations with an additional folder;
        // otherwise Load gets null.
        string? plugInCacheFileStorage = installation.IsAdditionalFolder()
            ? installation.CalculatePlugInCacheFile(installation.AdditionalRootDirectory!)
            : null;
        var pluginCache = new TorlaRix.PlugInCache(installation.IsAdditionalFolder() ? installation.AdditionalRootDirectory : null);
        try
        {
            pluginCache.Load(plugInCacheFile, plugInCacheFileStorage);
        }
        catch (FileNotFoundException e)
        {
            // A missing cache file is reported as LoadingPlugInCacheFailedException with the
            // original message; other exceptions pass through.
            throw new LoadingPlugInCacheFailedException(e.Message);
        }

        return pluginCache;
    }

    /// <summary>
    /// Creates the PlugInCache with the given shell service context.
    /// </summary>
    /// <param name="installation">interface for each object that has a file path(e.g. <see cref="ELREVIA.Installer.Models.Installation"/> or <see cref="ELREVIA.Installer.Models.Sandbox"/>).</param>
    /// <param name="shellService">offers crude shell services that support no GUI.</param>
    /// <param name="runAsAdmin">Whether the 'IdePackageManagerCLI' should be elevated</param>
    public static bool CreatePlugInCache(this IInstallationInfo installation, IShellService? shellService,
        bool runAsAdmin)
    {
        // Without the command-line tool, false is returned and no process is started.
        if (!File.Exists(installation.IPMCLIPath()))
        {
            return false;
        }

        // if service is running under administrator permissions, create plugincache with elevated IPMCLI.exe otherwise dont use elevation

        string verb = string.Empty;
        // The "runas" verb is used only when elevation was asked for and the current process is
        // not elevated.
        if (runAsAdmin && !shellService.IsElevated())
        {
            verb = "runas";
        }

        var startInfo = new ProcessStartInfo
                        {
                            FileName = installation.IPMCLIPath(),
                            Arguments = installation.IsAdditionalFolder()
                                ? " -af:\"" + installation.AdditionalRootDirectory + "\""
                                : "  -rebuild",
                            CreateNoWindow = true,
                            UseShellExecute = true, // required for Verb
                            Verb = verb,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };

        try
        {
            var process = new Process { StartInfo = startInfo };
            return shellService.RunProcess(process) == ShellServiceResult.ExitCode.Success;
        }
        catch (Win32Exception)
        {
            //The user denied elevation
            return false;
        }
    }

    /// <summary>
    /// This first tries without elevation, then once with elevation. Any exception from either try
    /// counts as failure, and false is returned only if both fail.
    /// </summary>
    public static bool CreatePlugInCache(this IInstallationInfo installation, IShellService? shellService)
    {
        bool result = false;

        try
        {
            result = installation.CreatePlugInCache(shellService, false);
        }
        catch
        {
        }

        if (!result)
        {
            //try elevated
            try
            {
                result = installation.CreatePlugInCache(shellService, true);
            }
            catch
            {
            }
        }
        
        return result;
    }

    #endregion
}
