/*
 * Makes one installation's Gateway or Control executables the machine's registered Windows
 * services, and reports which installation owns the currently registered services. Setting a
 * default stops and deletes the existing services and reinstalls them by running each executable
 * with /install. It then starts them, with short waits around the tray application restart, reads
 * the log working directory from the matching .cfg into a static property, and adds a tray
 * autostart entry. Reading a default resolves the service's image path from the registry and
 * matches it against the known installations. The public methods serialize on _lock, which
 * GetServiceProvider takes again re-entrantly.
 */
namespace ELREVIA.Installer.Services;

using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using ELREVIA.Installer.Models;
using Microsoft.Extensions.Logging;

public sealed class ServiceConfiguration : IServiceConfiguration
{
    private readonly IRegistryService _registryService;
    private readonly IShellService _shellService;
    private readonly IInstallationTarget _installationTarget;
    private readonly ILogger _logger;
    /// <summary>
    /// Static, so every instance shares them; each is set only after a successful service install
    /// and keeps its old value if reading the config fails.
    /// </summary>
    public static string GatewayLogPath { get; set; }
    public static string ControlLogPath { get; set; }

    private const string ServiceControlExecutableFileName = "ServiceControl.exe";
    private const string GatewayExecutableFileName = "GatewayService.exe";
    private const string GatewaySysTrayExecutableFileName = "GatewaySysTray.exe";
    private const string ElreviaControlExecutableFileName = "ELREVIAControlService.exe";
    private const string ElreviaControlSysTrayExecutableFileName = "ELREVIAControlSysTray.exe";
    private const string GatewayConfig = "Gateway.cfg";
    private const string ControlConfig = "ELREVIAControl.cfg";
    /// <summary>
    /// Prefix of the config line whose value becomes GatewayLogPath or ControlLogPath.
    /// </summary>
    private const string ConfigWorkingDirName = "Windows.WorkingDirectory=";
    private const string GatewaySysTrayName = "GatewaySysTray";
    private const string ElreviaControlSysTrayName = "ELREVIAControlSysTray";

    private const string ServiceName_ServiceControl = "ELREVIA ServiceControl";
    private const string ServiceName_GatewayV3 = "ELREVIA Gateway V3";
    private const string ServiceName_ControlWinV3_x64 = "ELREVIA Control Win V3 - x64";
    private const string ServiceName_ControlWinV3_x86 = "ELREVIA Control Win V3";
    private readonly object _lock = new();

    public ServiceConfiguration(IRegistryService registryService, IShellService shellService, IInstallationTarget installationTarget, ILogger<ServiceConfiguration> logger)
    {
        _registryService = registryService;
        _shellService = shellService;
        _installationTarget = installationTarget;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when the registry gives no existing image file for the Gateway service.
    /// </summary>
    public Installation GetDefaultGateway()
    {
        lock (_lock)
        {
            return GetServiceProvider(ServiceName_GatewayV3);
        }
    }

    public Installation GetDefaultControl()
    {
        lock (_lock)
        {
            // The x64 Control service name is tried first; the x86 name is used only when that
            // yields null.
            return GetServiceProvider(ServiceName_ControlWinV3_x64) ?? GetServiceProvider(ServiceName_ControlWinV3_x86);
        }
    }

    /// <summary>
    /// Returns false when no installation has this id, when any of the three executables is missing
    /// from its GatewayPLC directory, when either install command does not return 1, or when an
    /// exception is thrown; otherwise it returns the result of creating the autostart entry.
    /// </summary>
    public bool SetDefaultGateway(Guid id)
    {
        lock (_lock)
        {
            Installation installation = GetDefaultInstallation(id);
            if (installation is null)
                return false;
            // IInstallationInfo2 supplies the directory directly; other infos fall back to the
            // GatewayPLC folder under the installation location.
            var gatewayPlcDirectory = (installation.Info is IInstallationInfo2 info2)
                ? info2.GatewayPLCDirectory
                : Path.Combine(installation.Info.Location, "GatewayPLC");

            try
            {
                string gatewayExecutablePath = Path.Combine(gatewayPlcDirectory, GatewayExecutableFileName);
                string serviceControlPath = Path.Combine(gatewayPlcDirectory, ServiceControlExecutableFileName);
                string sysTrayPath = Path.Combine(gatewayPlcDirectory, GatewaySysTrayExecutableFileName);
                if (File.Exists(gatewayExecutablePath) && File.Exists(serviceControlPath) && File.Exists(sysTrayPath))
                {
                    // The existing services are stopped and deleted first, so the install commands
                    // register the services from this installation's files.
                    _shellService.StopService(ServiceName_ServiceControl);
                    _shellService.StopService(ServiceName_GatewayV3);
                    _shellService.DeleteService(ServiceName_ServiceControl);
                    _shellService.DeleteService(ServiceName_GatewayV3);
                    int serviceControlAnswer = _shellService.RunCommand($"\"{serviceControlPath}\" /install");
                    int gatewayAnswer = _shellService.RunCommand($"\"{gatewayExecutablePath}\" /install");
                    // Both commands must report 1; on any other value the old services stay
                    // deleted and nothing is started.
                    if (serviceControlAnswer != 1 || gatewayAnswer != 1)
                        return false;

                    // Wait for services to be created
                    Thread.Sleep(400);

                    // ServiceControl starts before the tray app and the Gateway service; the
                    // pauses give the new services and the tray process time to appear.
                    _shellService.StartService(ServiceName_ServiceControl);

                    // Stop and start comtrayicon again if it is already running
                    _shellService.KillProcessesByName(GatewaySysTrayName);
                    _shellService.StartCommand(sysTrayPath);
                    // Wait for comtrayicon start
                    Thread.Sleep(400);
                    _shellService.StartService(ServiceName_GatewayV3);
                    Thread.Sleep(200);
                    // Read back WorkingDirectory property of edited gateway config
                    try
                    {
                        // A failure to read the config is ignored and does not change the return
                        // value.
                        GatewayLogPath = GetWorkingDirFromConfig(Path.Combine(gatewayPlcDirectory, GatewayConfig));
                    }
                    catch (Exception) { }

                    return _registryService.CreateAutostartEntry(GatewaySysTrayName, sysTrayPath);
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Could not set default Gateway service");
            }

            return false;
        }
    }

    /// <summary>
    /// Returns the value from the first line that starts with the WorkingDirectory prefix, or an
    /// empty string when no line matches or that directory does not exist.
    /// </summary>
    private static string GetWorkingDirFromConfig(string path)
    {
        string[] cfglines = File.ReadAllLines(path);
        foreach (string line in cfglines)
        {
            if (line.StartsWith(ConfigWorkingDirName))
            {
                // Split breaks on every '=', so parts[1] is the text after the first '=' up to any
                // next one; for "Windows.WorkingDirectory=D:\Logs" it is "D:\Logs".
                string[] parts = line.Split("=");
                string dir = parts[1];
                if (!Directory.Exists(dir)) return "";
                return dir;
            }
        }
        return "";
    }

    /// <summary>
    /// Follows the same sequence and return rules as SetDefaultGateway, except that both the x86
    /// and x64 Control services are stopped, deleted and started by name, and there is an extra 400
    /// ms pause before the install commands.
    /// </summary>
    public bool SetDefaultControl(Guid id)
    {
        lock (_lock)
        {
            Installation installation = GetDefaultInstallation(id);
            if (installation is null)
                return false;
            var gatewayPlcDirectory = (installation.Info is IInstallationInfo2 info2)
                ? info2.GatewayPLCDirectory
                : Path.Combine(installation.Info.Location, "GatewayPLC");

            try
            {
                string controlExecutablePath = Path.Combine(gatewayPlcDirectory, ElreviaControlExecutableFileName);
                string serviceControlPath = Path.Combine(gatewayPlcDirectory, ServiceControlExecutableFileName);
                string sysTrayPath = Path.Combine(gatewayPlcDirectory, ElreviaControlSysTrayExecutableFileName);
                if (File.Exists(controlExecutablePath) && File.Exists(serviceControlPath) && File.Exists(sysTrayPath))
                {
                    _shellService.StopService(ServiceName_ServiceControl);
                    _shellService.StopService(ServiceName_ControlWinV3_x86);
                    _shellService.StopService(ServiceName_ControlWinV3_x64);
                    _shellService.DeleteService(ServiceName_ServiceControl);
                    _shellService.DeleteService(ServiceName_ControlWinV3_x86);
                    _shellService.DeleteService(ServiceName_ControlWinV3_x64);
                    Thread.Sleep(400);
                    int serviceControlAnswer = _shellService.RunCommand($"\"{serviceControlPath}\" /install");
                    int controlAnswer = _shellService.RunCommand($"\"{controlExecutablePath}\" /install");
                    if (controlAnswer != 1 || serviceControlAnswer != 1)
                        return false;

                    // Wait for services to be created
                    Thread.Sleep(400);

                    _shellService.StartService(ServiceName_ServiceControl);
                    
                    // Stop and start comtrayicon again if it is already running
                    _shellService.KillProcessesByName(ElreviaControlSysTrayName);
                    _shellService.StartCommand(sysTrayPath);
                    // Wait for comtrayicon start
                    Thread.Sleep(400);
                    _shellService.StartService(ServiceName_ControlWinV3_x86);
                    _shellService.StartService(ServiceName_ControlWinV3_x64);
                    Thread.Sleep(200);
                    // Read back WorkingDirectory property of edited control config
                    try
                    {
                        // Sets ControlLogPath from ELREVIAControl.cfg, not GatewayLogPath.
                        ControlLogPath = GetWorkingDirFromConfig(Path.Combine(gatewayPlcDirectory, ControlConfig));
                    }
                    catch (Exception) { }

                    return _registryService.CreateAutostartEntry(ElreviaControlSysTrayName, sysTrayPath);
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Could not set default Control Service");
            }

            return false;
        }
    }

    /// <summary>
    /// Returns null when the registry gives no existing image file, the installation whose location
    /// contains the executable when one is known, and otherwise a placeholder installation so that
    /// the service still counts as installed.
    /// </summary>
    private Installation GetServiceProvider(string serviceName)
    {
        string pathName = _registryService.GetServiceImagePath(serviceName);
        // File.Exists is false for a null or empty path, so an unregistered service returns null.
        // The placeholder has product ELREVIA, 32 bit, version annotation Untracked and an empty
        // InstallationId; its location is two levels above the executable, so
        // C:\A\GatewayPLC\GatewayService.exe\..\.. points at C:\A.
        if (File.Exists(pathName))
        {
            lock (_lock)
            {
                var installations = GetInstallations();

                // DirectoryContains matches the executable path against each installation
                // location, and the first match wins.
                var inst = installations.FirstOrDefault(install => install.Info.Location.DirectoryContains(pathName));
                if (inst != null)
                {
                    return inst;
                }
            }

            // Workaround: return a dummy installation to mark the service as installed
            return new Installation(new DefaultInstallationInfo(new DefaultProductId(new Deployment.Repository.Setup.SetupId(
                new Deployment.Repository.Setup.SetupKey
                {
                    Product = "ELREVIA",
                    Bit = 32
                },
                new Deployment.Repository.Setup.SetupVersion
                {
                    Annotation = "Untracked"
                })), Path.Combine(pathName, @"..\..").GetFullPath(), Guid.Empty, null));
        }

        return null;
    }

    private Installation[] GetInstallations()
    {
        // The concrete InstallationTarget exposes its cached list; any other implementation is
        // queried with GetLocalInstallations(false).
        if (_installationTarget is InstallationTarget installationTargetInternal)
        {
            return installationTargetInternal.InternalGetCachedInstallations();
        }

        return _installationTarget.GetLocalInstallations(false).ToArray();
    }

    /// <summary>
    /// Among installations with this id, one with a blank name or a name that
    /// EqualsInstallationName matches to "Default" wins; otherwise the first match is returned, or
    /// null when no installation has the id.
    /// </summary>
    private Installation GetDefaultInstallation(Guid id)
    {
        var matches = GetInstallations().Where(inst => inst.Info.InstallationId == id);
        return matches.FirstOrDefault(inst => string.IsNullOrWhiteSpace(inst.Info.Name) || inst.Info.Name.EqualsInstallationName("Default")) ?? matches.FirstOrDefault();
    }
}
