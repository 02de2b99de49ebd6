/*
 * Builds and maintains sandbox copies of an installation. CreateSandbox copies the installation's
 * files, repositories and licenses into a target folder, writes a fresh .addon descriptor and a
 * rewritten RepositoryLocations.ini, then renames the copy and clears its channels, while
 * CopySandbox duplicates an existing sandbox and keeps its channels. SupportsRelativePaths decides
 * whether the written repository file holds paths relative to its Settings folder or absolute
 * paths; it needs both a recent enough Engine plug-in and minimum versions of the listed add-ons.
 * The SandboxPath values on the IniFile entries are the shared state: copying fills them,
 * FormatRelativePaths and GetPathFromEntry reshape them, and CreateRepositoryIni writes them out.
 * Other members download sandbox prerequisites from a setup channel, check add-ons and packages
 * against the sandbox blacklist, and test whether an installation is new enough to convert.
 */
using System;
using System.CommandLine;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.AuthZipArchive;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Implementation;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Cache;
using ELREVIA.Installer.Services.PlugInCache;
using ELREVIA.Installer.Utils;
using Deployment.Repository.Factory.Local;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Microsoft.Extensions.Logging;
using TorlaRix;

namespace ELREVIA.Installer.Services.Sandbox
{
    public class SandBoxService : ISandBoxService
    {
        private readonly ILogger<SandBoxService> _logger;
        private readonly ISettingsProvider _settings;
        private readonly ISetupRepositoryProvider _setupRepositoryProvider;
        private readonly IRegistryService _registryService;
        private readonly IInstallationTarget _installationTarget;
        private readonly IPlugInCacheService _plugInCacheService;
        /// <summary>
        /// Name of the repository list, read from and written to the Settings folder of both the
        /// source and the sandbox.
        /// </summary>
        private const string RepositoryLocationsFile = "RepositoryLocations.ini";
        /// <summary>
        /// Names the plug-in subfolder below the essentials plug-in directory that
        /// EngineSupportsRelativePaths searches for Engine.plugin.dll.
        /// </summary>
        private Guid ENGINE_GUID = Guid.Parse("d4407f2e-9379-4c1b-8884-bba7a5e8185f");
        /// <summary>
        /// Minimum add-on versions needed for relative repository paths. If an installation has any
        /// listed add-on in a lower version, SupportsRelativePaths returns false. Add-ons not
        /// listed here, and listed ones that are not installed, impose no limit. The constructor
        /// may append more entries from customization.
        /// </summary>
        private readonly List<PackageId> _packageRelativePathSupport = new List<PackageId>
        {
            new PackageId(
                new PackageKey()
                {
                    Id = Guid.Parse("3328F7BD-A81C-4F41-8EE9-4D5A588A4882"), Id2 = "ELREVIA.Visualization",
                },
                new Deployment.Repository.Versioning.SemanticVersion("4.6.0.0")),
            new PackageId(
                new PackageKey()
                {
                    Id = Guid.Parse("a0b407cf-58e0-4a6b-861a-7b44d938257a"), Id2 = "ELREVIA.SoftMotion",
                },
                new Deployment.Repository.Versioning.SemanticVersion("4.17.0.0")),
            new PackageId(
                new PackageKey()
                {
                    Id = Guid.Parse("78827B20-3243-403F-81E4-2972A7319D91"), Id2 = "ELREVIA.PROFINET",
                },
                new Deployment.Repository.Versioning.SemanticVersion("4.6.0.0")),
            new PackageId(
                new PackageKey()
                {
                    Id = Guid.Parse("58166F1C-DF4F-4DB8-BBC2-6E3BB3F4D958"), Id2 = "ELREVIA.SAE J1939",
                },
                new Deployment.Repository.Versioning.SemanticVersion("4.2.0.0")),
            new PackageId(
                new PackageKey()
                {
                    Id = Guid.Parse("4EB68064-2CBC-4BB0-8280-3C503B2FD9FD"), Id2 = "ELREVIA.CANopen",
                },
                new Deployment.Repository.Versioning.SemanticVersion("4.3.0.0")),
            new PackageId(
                new PackageKey()
                {
                    Id = Guid.Parse("FE851B02-F348-4B9C-BA56-79F30FC3AF71"), Id2 = "ELREVIA.Communication",
                },
                new Deployment.Repository.Versioning.SemanticVersion("4.5.2.0")),
        };

        /// <summary>
        /// Lowest installation CanConvert accepts: generation 3.5.19, and within that generation a
        /// setup version of at least one with only Patch set to 6.
        /// </summary>
        private readonly IProductId _minimalSandboxProductId = new DefaultProductId(new SetupId(new SetupKey
            {
                Generation = "3.5.19",
                Product = "ELREVIA"
            },
            new SetupVersion()
            {
                Patch = 6
            }));

        /// <summary>
        /// Stores the services, then extends the relative-path package list from the "App" /
        /// "PackageRelativeRepositoryCompatibility" customization value.
        /// </summary>
        public SandBoxService(ILogger<SandBoxService> logger, ISettingsProvider settingsProvider,
            ICustomization customization, ISetupRepositoryProvider setupRepositoryProvider,
            IRegistryService registryService, IInstallationTarget installationTarget, IPlugInCacheService plugInCacheService)
        {
            _logger = logger;
            _settings = settingsProvider;
            _setupRepositoryProvider = setupRepositoryProvider;
            _registryService = registryService;
            _installationTarget = installationTarget;
            _plugInCacheService = plugInCacheService;
            // A missing customization key keeps only the built-in list.
            if (!customization.HasValue("App", "PackageRelativeRepositoryCompatibility"))
                return;
            // The value must actually be a List<IPackageId>. Any other type is ignored without an
            // error.
            if (customization.GetValue("App", "PackageRelativeRepositoryCompatibility") is not List<IPackageId>
                packageRelativePathSupport)
                return;
            foreach (var package in packageRelativePathSupport)
            {
                // Each customized package is rebuilt as a PackageId, and its version goes through
                // ToString into a SemanticVersion. An entry whose key is already listed is added
                // as a second entry, not merged.
                _packageRelativePathSupport.Add(new PackageId(new PackageKey
                {
                    Id = package.Id,
                    Id2 = package.Id2
                }, new Deployment.Repository.Versioning.SemanticVersion(package.Version.ToString())));
            }
        }
        public bool RelativePathPackageListContainsPackage(PackageId packageId)
        {
            foreach (var package in _packageRelativePathSupport)
                if (package.Key.PackageKeyEquals(packageId.Key))
                {
                    // The first built-in or customized entry with a matching key decides the
                    // result. It returns true only when the given version is at least the listed
                    // one. Later entries for the same key are never consulted here.
                    return packageId.Version >= package.Version;
                }

            // No listed entry has this key, so the package is not treated as having a
            // relative-path minimum.
            return false;
        }

        /// <summary>
        /// Runs the sandbox creation steps in a fixed order. First the installation files are
        /// copied. Then the repositories are copied and the ini is rewritten against the copied
        /// files. Then the .addon file is written, plug-in caches are deleted, licenses are copied,
        /// and the sandbox settings are renamed and given null channels with IsFrozen set. Any
        /// exception is logged and gives false. Cancellation returns false with the partial copy
        /// left in place.
        /// </summary>
        public bool CreateSandbox(Models.Installation installation, string targetDir, out string message,
            IProgress<SandBoxProgressInfo>? progress = null, CancellationToken cancellationToken = default)
        {
            message = string.Empty;
            try
            {
                StringBuilder messageBuilder = new();
                progress?.Report(new SandBoxProgressInfo(0, 0, Properties.Resources.CopyingInstallation, false));
                // For an additional-folder installation, only the named folder under
                // AdditionalFolders is copied; see CopyDirectory.
                if (installation.Info.IsAdditionalFolder())
                {
                    CopyDirectory(installation.Info.RootDirectory, targetDir, cancellationToken: cancellationToken,
                        installation.Info.Name);
                }
                else
                {
                    CopyDirectory(installation.Info.RootDirectory, targetDir, cancellationToken);
                }

                if (cancellationToken.IsCancellationRequested)
                    return false;

                progress?.Report(new SandBoxProgressInfo(0, 0, Properties.Resources.CopyingRepositories, false));

                // Computed from the source installation's plug-ins and add-ons, before anything
                // reads the copy.
                var supportsRelativePaths = SupportsRelativePaths(installation);

                if (!supportsRelativePaths)
                {
                    // The user message is filled only in this case. Creation still goes on and
                    // writes absolute paths.
                    messageBuilder.Append(Properties.Resources.SandboxRelativePathsNotSupported);
                    message = messageBuilder.ToString();
                }

                CopyRepositories(targetDir, installation, supportsRelativePaths, cancellationToken, progress);

                if (cancellationToken.IsCancellationRequested)
                    return false;

                progress?.Report(new SandBoxProgressInfo(0, 0, Properties.Resources.CreateAddOnFile, false));
                CreateAddOnFile(targetDir, installation.Info);

                DeletePlugInCaches(targetDir);
                CopyLicenses(targetDir, installation, cancellationToken);
                // The new name is the installation name followed by " Sandbox", for example "Main"
                // gives "Main Sandbox".
                RenameSandbox(targetDir, string.Join(" ", installation.InstallationName, "Sandbox"));
                // Unlike CopySandbox, a new sandbox keeps no channels from its source and is
                // always frozen.
                SetChannelsForSandbox(targetDir, null, null, true);
            }
            catch (Exception e)
            {
                _logger.LogError(
                    $"Failed to create sandbox of '{installation.Info.AdditionalRootDirectory}' at '{targetDir}'." + Environment.NewLine + e);
                return false;
            }
            finally
            {
                // Runs on success, on failure and on cancellation, so a listener always gets the
                // final report with the done flag set.
                progress?.Report(new SandBoxProgressInfo(0, 0, string.Empty, true));
            }

            return true;
        }

        /// <summary>
        /// Removes only the *.cache files directly in the copied PlugIns folder. Subfolders are
        /// left alone.
        /// </summary>
        private static void DeletePlugInCaches(string targetDir)
        {
            var pluginCaches =
                Directory.EnumerateFiles(Path.Combine(targetDir, "PlugIns"), "*.cache",
                    SearchOption.TopDirectoryOnly);
            foreach (var pluginCache in pluginCaches)
            {
                File.Delete(pluginCache);
            }
        }

        /// <summary>
        /// Copies every location listed in the source's RepositoryLocations.ini into
        /// sandBoxRoot\Repositories\&lt;entry name&gt;\ and then writes a new ini into the sandbox
        /// Settings folder that points at the copies. If the source has no such file, nothing is
        /// copied and no ini is written.
        /// </summary>
        public void CopyRepositories(string sandBoxRoot, Models.Installation installation, bool supportsRelativePaths, CancellationToken cancellationToken, 
            IProgress<SandBoxProgressInfo>? progress = null)
        {
            var settingsDir = Path.Combine(installation.Info.RootDirectory, "Settings");
            var repoLocationFilePath = Path.Combine(settingsDir, RepositoryLocationsFile);
            if (!File.Exists(repoLocationFilePath))
                return;

            var iniLocationFile = new IniFile(repoLocationFilePath);
            var sandBoxRepository = Path.Combine(sandBoxRoot, "Repositories");
            Directory.CreateDirectory(sandBoxRepository);
            // Only the entries GetPrunedEntries returns are copied. Entries whose IncludedIn is
            // set are mapped into their parent's copy further down.
            var iniDataWithPaths = iniLocationFile.GetPrunedEntries();
            progress?.Report(new SandBoxProgressInfo(0, iniDataWithPaths.Count, Properties.Resources.CopyingRepositories, false));
            // Cancellation is checked once per entry, so an entry already being copied is finished
            // first.
            for (var i = 0; i < iniDataWithPaths.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                var entry = iniDataWithPaths[i];
                // Each entry gets its own folder named after its key, with a trailing separator.
                // For example, entry "Main" becomes <root>\Repositories\Main\.
                var sandBoxPath = Path.Combine(sandBoxRepository, $"{entry.Name}{Path.DirectorySeparatorChar}");
                entry.SandboxPath = new DirectoryInfo(sandBoxPath);
                // A listed path that is neither a directory nor a file is not copied. It still
                // keeps the folder path as its SandboxPath.
                if (Directory.Exists(entry.OriginalPath.FullName))
                {
                    CopyDirectory(entry.OriginalPath.FullName, sandBoxPath, cancellationToken: cancellationToken);
                }
                else if (File.Exists(entry.OriginalPath.FullName))
                {
                    var filename = Path.GetFileName(entry.OriginalPath.FullName);
                    // A single-file entry is placed inside its own entry folder. For example,
                    // entry "Lib" with source D:\x\lib.zip becomes
                    // <root>\Repositories\Lib\lib.zip.
                    entry.SandboxPath =
                        new FileInfo(entry.SandboxPath.FullName.TrimEnd(Path.DirectorySeparatorChar) +
                                     Path.DirectorySeparatorChar + filename);
                    Directory.CreateDirectory(sandBoxPath);
                    File.Copy(entry.OriginalPath.FullName, entry.SandboxPath.FullName);
                }

                progress?.Report(new SandBoxProgressInfo(i + 1, iniDataWithPaths.Count, Properties.Resources.CopyingRepositories, false));
            }

            progress?.Report(new SandBoxProgressInfo(0, 0, Properties.Resources.PreparingSandbox, false));

            // Maps each nested entry by replacing the parent's original path text with the
            // parent's sandbox path. For example, parent D:\Repo copied to S\Repositories\Main\
            // turns child D:\Repo\Sub into S\Repositories\Main\Sub. This needs the loop above to
            // have set the parent's SandboxPath.
            var entriesWithIncludeIn = iniLocationFile.Where(x => x.IncludedIn is not null);
            foreach (var iniEntry in entriesWithIncludeIn)
            {
                iniEntry.SandboxPath = iniEntry.OriginalPath is FileInfo
                    ? new FileInfo(iniEntry.OriginalPath.FullName.Replace(iniEntry.IncludedIn.OriginalPath.FullName,
                        iniEntry.IncludedIn.SandboxPath!.FullName))
                    : new DirectoryInfo(iniEntry.OriginalPath.FullName.Replace(iniEntry.IncludedIn.OriginalPath.FullName,
                        iniEntry.IncludedIn.SandboxPath!.FullName));
            }

            var targetSettingsFolder = Path.Combine(sandBoxRoot, "Settings");
            var repositoryRootPath = sandBoxRepository;
            // When relative paths are supported, this turns every SandboxPath and the repository
            // root into paths relative to the sandbox Settings folder. Otherwise they stay
            // absolute.
            FormatRelativePaths(supportsRelativePaths, iniLocationFile, targetSettingsFolder, ref repositoryRootPath,
                sandBoxRepository);
            
            // The root always ends with a separator, for example ..\Repositories becomes
            // ..\Repositories\.
            if (!repositoryRootPath.EndsWith(Path.DirectorySeparatorChar))
            {
                repositoryRootPath += Path.DirectorySeparatorChar;
            }
            var targetRepositoryLocationFilePath = Path.Combine(targetSettingsFolder, RepositoryLocationsFile);
            // A RepositoryRoot line is written only when the source ini had one.
            CreateRepositoryIni(iniLocationFile, targetRepositoryLocationFilePath,
                iniLocationFile.HasRepositoryRoot() ? repositoryRootPath : null, SupportsRelativePaths(installation));
        }

        /// <summary>
        /// Rewrites every entry's SandboxPath, and the repository root passed by ref, relative to
        /// the sandbox Settings folder. Every entry must already have a SandboxPath. For example,
        /// S\Repositories\Main seen from S\Settings becomes ..\Repositories\Main.
        /// </summary>
        private void FormatRelativePaths(bool supportsRelativePaths, IniFile iniFile,
            string targetSettingsFolder, ref string repositoryRootPath, string sandBoxRepository)
        {
            if (!supportsRelativePaths)
                return;

            foreach (var iniEntry in iniFile)
            {
                // The FileInfo or DirectoryInfo kind of the original path is kept, so
                // GetPathFromEntry later treats files and folders alike.
                iniEntry.SandboxPath = iniEntry.OriginalPath is FileInfo
                    ? new FileInfo(Path.GetRelativePath(targetSettingsFolder, iniEntry.SandboxPath!.FullName))
                    : new DirectoryInfo(Path.GetRelativePath(targetSettingsFolder, iniEntry.SandboxPath!.FullName));
            }

            repositoryRootPath = Path.GetRelativePath(targetSettingsFolder, sandBoxRepository);
        }

        /// <summary>
        /// Copies an installation to a target directory as a sandbox.
        /// </summary>
        /// <param name="installation">The installation.</param>
        /// <param name="targetDir">The sandbox destination directory</param>
        /// <param name="message">For when a message should be shown to the user.</param>
        public bool CopySandbox(
            Models.Installation installation, string targetDir, out string message,
            IProgress<SandBoxProgressInfo>? progress = null, CancellationToken cancellationToken = default)
        {
            // Unlike CreateSandbox, this copies the whole Location folder, AdditionalFolders
            // included. It also registers the copy in the global Sandboxes setting, and it sends
            // no final done report.
            message = string.Empty;
            progress?.Report(new SandBoxProgressInfo(0, 0, Properties.Resources.CopyingInstallation, false));
            try
            {
                CopyDirectory(installation.Info.Location, targetDir, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                    return false;

                CreateAddOnFile(targetDir, installation.Info);
                
                if (cancellationToken.IsCancellationRequested)
                    return false;
                DeletePlugInCaches(targetDir);
                
                if (cancellationToken.IsCancellationRequested)
                    return false;

                // With relative paths, the copied ini still points at the copied repositories, so
                // it is left as it is. With absolute paths, it would still point into the source,
                // so it is rewritten here.
                if (!SupportsRelativePaths(installation))
                {
                    var targetSettingsFolder = Path.Combine(targetDir, "Settings");
                    var targetRepoLocationFile = Path.Combine(targetSettingsFolder, RepositoryLocationsFile);
                    var iniFile = new IniFile(targetRepoLocationFile);
                    var allIniEntries = iniFile.GetAllEntries();

                    var newIniEntries = new List<IniFile.IniEntry>();
                    foreach (var entry in allIniEntries)
                    {
                        // Every occurrence of the source root text is replaced, compared
                        // case-sensitively. Paths outside the source root stay unchanged.
                        var entryPath = entry.OriginalPath.FullName.Replace(installation.Info.RootDirectory, targetDir);
                        // The replace can leave a trailing separator the original line did not
                        // have. It is removed so each line keeps the original's ending.
                        if (!entry.OriginalEndedWithSeparator && entryPath.EndsWith(Path.DirectorySeparatorChar))
                            entryPath = entryPath.TrimEnd(Path.DirectorySeparatorChar);

                        // SandboxPath is set here, so GetPathFromEntry writes this absolute path
                        // as it is instead of deriving one from OriginalPath.
                        var newEntry = new IniFile.IniEntry(entry.Section, entry.Name, entryPath)
                        {
                            SandboxPath = File.Exists(entryPath)
                                ? new FileInfo(entryPath)
                                : new DirectoryInfo(entryPath)
                        };

                        newIniEntries.Add(newEntry);
                    }

                    // No repository root is passed, so no [Configuration] RepositoryRoot line is
                    // appended to the rewritten file.
                    CreateRepositoryIni(newIniEntries, targetRepoLocationFile, null,
                        SupportsRelativePaths(installation));
                }

                // For example, "Main Sandbox" becomes "Main Sandbox - Duplicate".
                RenameSandbox(targetDir, installation.InstallationName + " - Duplicate");
                // The duplicate takes over the source's add-on and setup channels and its frozen
                // state.
                SetChannelsForSandbox(targetDir, installation.Settings.AddOnChannel, installation.Settings.SetupChannel,
                    installation.Settings.IsFrozen);
                _settings.UpdateSettings(settings =>
                {
                    settings.Sandboxes.Add(targetDir);
                    return true;
                });
            }
            catch (Exception e)
            {
                _logger.LogError(
                    $"Failed to copy sandbox from '{installation.Info.Location}' to '{targetDir}'." + Environment.NewLine + e);
                return false;
            }

            return true;
        }
        public void RenameSandbox(string targetDir, string newName)
        {
            _settings.UpdateSandBoxSettings(targetDir, settings =>
            {
                settings.InstallationName = newName;
                return true;
            });
        }

        /// <summary>
        /// Writes the given channels into the sandbox's own settings. A null channel is stored as
        /// null, as CreateSandbox does.
        /// </summary>
        private void SetChannelsForSandbox(string targetDir, string? addOnChannel, string? setupChannel, bool isFrozen)
        {
            _settings.UpdateSandBoxSettings(targetDir, settings =>
            {
                settings.AddOnChannel = addOnChannel!;
                settings.SetupChannel = setupChannel!;
                settings.IsFrozen = isFrozen;
                return true;
            });
        }

        /// <summary>
        /// Writes the sandbox's .addon JSON descriptor, overwriting any existing one.
        /// DownloadPrerequisitesForSandboxAsync later reads it through TargetInfo.LoadFromJson.
        /// </summary>
        private void CreateAddOnFile(string targetDir, IInstallationInfo info)
        {
            using var fs = File.Create(Path.Combine(targetDir, ".addon"));
            using var sw = new StreamWriter(fs);
            // The last version part joins the digits of Major and Minor as text. For example,
            // Major 1 and Minor 5 give 15, while Major 0 and Minor 6 give "06", which is 6.
            var productVersion = int.Parse(info.ProductId.Version.Major.ToString() + info.ProductId.Version.Minor);
            // With generation 3.5.19 and product version 0.6, the written version is 3.5.19.6.
            var version = new Version(info.ProductId.Generation.Major, info.ProductId.Generation.Minor,
                info.ProductId.Generation.Build,
                productVersion
            );
            // A new installation id is made on each call, so every sandbox, duplicates included,
            // gets its own id.
            Guid installationId = Guid.NewGuid();
            // A build of zero or less is written as the JSON literal null. Otherwise it is written
            // as an unquoted number.
            string buildVersion = info.ProductId.Version.Build > 0 ? info.ProductId.Version.Build.ToString() : "null";
            // The $$ raw string keeps single braces as literal JSON. Only the double-brace parts
            // are filled in. The platform becomes, for example, "x64" for Bit 64.
            sw.Write($$"""
                       {
                           "sdk": {
                               "version": "{{version}}",
                               "build_type": null,
                               "build": {{buildVersion}},
                               "platform": "x{{info.ProductId.Bit}}",
                               "branch": null
                           },
                           "addons": [],
                           "installationid": "{{installationId}}"
                       }
                       """);
        }

        /// <summary>
        /// Writes entries grouped by section, in the order each section first appears, as Name=path
        /// lines. FileMode.Create replaces any existing file. The section string is written as the
        /// header line itself, so it already carries its brackets. A non-null repositoryRoot is
        /// appended last as a [Configuration] RepositoryRoot line.
        /// </summary>
        private void CreateRepositoryIni(IEnumerable<IniFile.IniEntry> entries, string filePath,
            string? repositoryRoot, bool useRelativePaths = true)
        {
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

            using var fs = new FileStream(filePath, FileMode.Create);
            using var sw = new StreamWriter(fs);
            foreach (var grouping in entries.GroupBy(x => x.Section))
            {
                sw.WriteLine(grouping.Key);
                // Only the [Default] section gets a fixed dummy key, whose value contains a
                // non-ASCII character.
                if (grouping.Key == "[Default]")
                    sw.WriteLine("DummyForUTF-8=a_special_char_ä_for_UTF-8_format");

                foreach (var iniEntry in grouping)
                {
                    // Entries without a SandboxPath get one filled in by this call, so the entry
                    // objects are changed.
                    var path = GetPathFromEntry(iniEntry, filePath, useRelativePaths);
                    sw.WriteLine(iniEntry.Name + '=' + path);
                }
            }

            if (repositoryRoot != null)
            {
                sw.WriteLine("[Configuration]");
                // Only a rooted root is made relative to the ini's folder. A root that is already
                // relative, like ..\Repositories\, is written as given.
                if (Path.IsPathRooted(repositoryRoot))
                    repositoryRoot = useRelativePaths
                        ? Path.GetRelativePath(new FileInfo(filePath).Directory.ToString(), repositoryRoot)
                        : repositoryRoot;

                // Write, not WriteLine, so the file ends without a line break after the root.
                sw.Write("RepositoryRoot=" + repositoryRoot);
            }
        }

        /// <summary>
        /// Returns the path text for one ini line. An existing SandboxPath is used as it is. A
        /// missing one is derived from OriginalPath, either relative to the ini's folder or
        /// absolute.
        /// </summary>
        private string GetPathFromEntry(IniFile.IniEntry entry, string filePath, bool useRelativePaths)
        {
            var folderPath = new FileInfo(filePath).Directory.ToString();
            if (entry.SandboxPath == null)
            {
                if (useRelativePaths)
                    entry.SandboxPath = entry.OriginalPath is FileInfo
                        ? new FileInfo(Path.GetRelativePath(folderPath, entry.OriginalPath.FullName))
                        : new DirectoryInfo(Path.GetRelativePath(folderPath, entry.OriginalPath.FullName));
                else
                    entry.SandboxPath = entry.OriginalPath is FileInfo
                        ? new FileInfo(entry.OriginalPath.FullName)
                        : new DirectoryInfo(entry.OriginalPath.FullName);
            }

            // ToString returns the path string the info was built from, so relative paths stay
            // relative. The trailing separator is kept only if the original line had one. For
            // example, ..\Repositories\Main\ becomes ..\Repositories\Main when the original lacked
            // it.
            return entry.OriginalEndedWithSeparator
                ? entry.SandboxPath.ToString()
                : entry.SandboxPath.ToString().TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Rewrites an installation's own RepositoryLocations.ini in place. It uses relative or
        /// absolute paths by SupportsRelativePaths, and sets the root to the installation's
        /// Repositories folder. Only IOException gives false. Other exceptions reach the caller.
        /// </summary>
        public bool RewriteRepositoryLocationsFile(Models.Installation installation, out bool isRelative)
        {
            isRelative = false;
            try
            {
                var installationPath = installation.Info.RootDirectory;
                var iniDir = Path.Combine(installationPath, "Settings");
                var iniFilePath = Path.Combine(iniDir, RepositoryLocationsFile);
                // All entries are gathered into a list before CreateRepositoryIni opens the same
                // path with FileMode.Create, which empties the file.
                List<IniFile.IniEntry> iniData = new();
                var iniFile = new IniFile(iniFilePath);
                foreach (var entry in iniFile)
                {
                    iniData.Add(entry);
                }

                // These entries have no SandboxPath, so each line is derived from its OriginalPath
                // in the chosen mode.
                isRelative = SupportsRelativePaths(installation);
                CreateRepositoryIni(iniData, iniFilePath, Path.Combine(installation.Info.RootDirectory, "Repositories"),
                    isRelative);
                return true;
            }
            catch (IOException)
            {
            }

            return false;
        }

        public bool SupportsRelativePaths(Models.Installation installation)
        {
            return EngineSupportsRelativePaths(installation) && PackagesSupportRelativePaths(installation);
        }

        /// <summary>
        /// Downloads the newest "ELREVIA Sandbox Prerequisites" setup from the named channel, or
        /// from the configured setup channel, into targetDir. It returns what GetSetup returns. A
        /// missing channel, no matching key, or any exception gives null.
        /// </summary>
        public async Task<string?> DownloadNewestPrerequisitesAsync(string targetDir, string? channel = null,
            IRepositoryProgress? progress = null, CancellationToken cancellationToken = default)
        {
            var currentChannel = _setupRepositoryProvider[channel ?? _settings.GetSettings().SetupChannel];
            if (currentChannel is null)
                return null;
            try
            {
                // The highest key is chosen with the channel's own key comparer, and then that
                // key's highest version with its version comparer.
                var prerequisitesKey = currentChannel.EnumerateKeys().ToEnumerable()
                    .Where(x => x.Product == "ELREVIA Sandbox Prerequisites").MaxBy(x => x,
                        currentChannel.SetupHandler.KeyComparer);

                if (prerequisitesKey is null)
                    return null;

                var version = currentChannel.EnumerateVersions(prerequisitesKey).ToEnumerable()
                    .MaxBy(x => x.Version,
                        currentChannel.SetupHandler.VersionComparer);

                return await _setupRepositoryProvider.GetSetup(currentChannel, version, progress, cancellationToken,
                    targetDir);
            }
            catch
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Unlike DownloadNewestPrerequisitesAsync, this picks the prerequisites matching the
        /// sandbox's own generation and patch, read from its .addon file. It returns null when the
        /// sandbox is not marked installed, when the channel or a matching key is missing, or on
        /// any exception.
        /// </summary>
        public async Task<string?> DownloadPrerequisitesForSandboxAsync(string sandBoxDir, string? channel = null,
            IRepositoryProgress? progress = null, CancellationToken cancellationToken = default)
        {
            var infoPath = Path.Combine(sandBoxDir, ".addon");
            var sandBoxInfo = TargetInfo.LoadFromJson(infoPath);
            if (!sandBoxInfo.IsInstalled) return null;
            var currentChannel = _setupRepositoryProvider[channel ?? _settings.GetSettings().SetupChannel];
            if (currentChannel is null)
                return null;
            try
            {
                // Of several keys with the same generation, only the first is used. The same holds
                // for versions with the same patch.
                var matchingKeys = currentChannel.EnumerateKeys().ToEnumerable()
                    .Where(key => key.Product == "ELREVIA Sandbox Prerequisites")
                    .Where(key => key.GenerationAsVersion() == sandBoxInfo.ElreviaInfo!.GetGeneration()).ToList();

                if (matchingKeys.FirstOrDefault() is null)
                {
                    return null;
                }

                var matchingVersions = currentChannel.EnumerateVersions(matchingKeys.FirstOrDefault()!).ToEnumerable()
                    .Where(ver => ver.Version.Patch == sandBoxInfo.ElreviaInfo!.GetPatch()).ToList();

                return await _setupRepositoryProvider.GetSetup(currentChannel, matchingVersions.FirstOrDefault(),
                    progress, cancellationToken, sandBoxDir);
            }
            catch
            {
                // ignored
            }

            return null;
        }

        private bool EngineSupportsRelativePaths(Models.Installation installation)
        {
            var results = new DirectoryInfo(Path.Combine(installation.Info.PlugInsDirectoryEssentials(),
                    ENGINE_GUID.ToString()))
                .EnumerateFiles("Engine.plugin.dll", SearchOption.AllDirectories);
            var version = new Version(0, 0, 0, 0);
            foreach (var file in results)
            {
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(file.FullName);
                if (fileVersionInfo.FileVersion is not null && Version.TryParse(fileVersionInfo.FileVersion, out var fileVersion))
                {
                    version = fileVersion > version ? fileVersion : version;
                }
            }

            return version >= new Version("3.5.20.30");
        }

        /// <summary>
        /// Each listed package is compared with the highest installed version of the add-on with
        /// that key. Add-ons that are not installed are skipped. Every list entry is checked here,
        /// so when customization adds a second entry for the same key, the higher minimum applies.
        /// For example, SoftMotion 4.16 installed against a minimum of 4.17 gives false.
        /// </summary>
        private bool PackagesSupportRelativePaths(Models.Installation installation)
        {
            foreach (PackageId package in _packageRelativePathSupport)
            {
                var addOn = installation.AddOns.Where(x => x.Package.Key.PackageKeyEquals(package.Key))
                    .OnlyHighestVersions().FirstOrDefault();
                if (addOn != null && addOn.Package.Version < package.Version)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Anything is compliant for a target that is not a sandbox, unless isTargetSandbox forces
        /// the check. Otherwise the add-on fails if it is blacklisted and the blacklist call also
        /// reports withSandBoxSpecificsRemoved. If it passes that test, it fails when UpdateMode
        /// marks it as not sandbox ready.
        /// </summary>
        public async Task<bool> AddOnIsSandboxCompliant(AddOn addOn, IInstallationInfo info,
            bool isTargetSandbox = false)
        {
            if (info is not ISandboxInstallationInfo && !isTargetSandbox)
                return true;

            var isBlacklisted = false;
            var withSandBoxSpecificsRemoved = false;
            var cache = await _plugInCacheService.GetPlugInCache(info);
            info.IsPackageInBlackList(new PackageInfo(addOn), cache, out isBlacklisted, out withSandBoxSpecificsRemoved,
                returnSandBoxSpecifics: true);
            if (isBlacklisted && withSandBoxSpecificsRemoved)
                return false;
            return !UpdateMode.IsNotSandboxReady(addOn);
        }

        /// <summary>
        /// Same rules as AddOnIsSandboxCompliant, for a package description without the add-on.
        /// Only an actual sandbox info triggers the check, and the ready test uses the package's
        /// tags.
        /// </summary>
        public async Task<bool> PackageIsSandboxCompliant(PackageInfo packageInfo,
            IInstallationInfo info)
        {
            if (info is not ISandboxInstallationInfo)
                return true;

            var isBlacklisted = false;
            var withSandBoxSpecificsRemoved = false;
            var cache = await _plugInCacheService.GetPlugInCache(info);
            info.IsPackageInBlackList(packageInfo, cache, out isBlacklisted,
                out withSandBoxSpecificsRemoved, returnSandBoxSpecifics: true);
            if (isBlacklisted && withSandBoxSpecificsRemoved)
                return false;
            return !UpdateMode.IsNotSandboxReady(packageInfo.Tags);
        }


        /// <summary>
        /// Copies files first and then subfolders, recursing into each. A missing source folder is
        /// skipped without error. Cancellation stops at the next file or folder and leaves a
        /// partial copy.
        /// </summary>
        private void CopyDirectory(string sourceDir, string targetDir, CancellationToken cancellationToken,
            string? additionalFolder = null)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            //Folder not found
            if (!Directory.Exists((sourceDir)))
                return;

            var files = new DirectoryInfo(sourceDir).EnumerateFiles();
            foreach (var file in files)
            {
                HandleFile(file, targetDir, cancellationToken);
            }

            var directories = new DirectoryInfo(sourceDir).EnumerateDirectories();
            foreach (var directory in directories)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;
                // Only the top-level call gets additionalFolder, because the recursive call below
                // does not pass it. The check matches any folder whose full path ends with the
                // text "AdditionalFolders", and that folder's contents are replaced by the single
                // chosen subfolder.
                if (!string.IsNullOrEmpty(additionalFolder) && directory.FullName.EndsWith("AdditionalFolders"))
                {
                    CopyAdditionalFolder(directory.FullName, additionalFolder, targetDir, cancellationToken);
                    continue;
                }

                var folder = Path.Combine(targetDir, directory.Name);
                CopyDirectory(directory.FullName, folder, cancellationToken);
            }
        }

        /// <summary>
        /// Copies one file into targetDir and creates the folder first if needed. File.Copy does
        /// not overwrite, so an existing file at the target throws an IOException. The sandbox
        /// methods catch it and return false.
        /// </summary>
        private void HandleFile(FileInfo file, string targetDir, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            var filename = Path.GetFileName(file.FullName);

            // Separate the directory from the filename
            var path = Path.Combine(targetDir, filename);
            var dirPath = Path.GetDirectoryName(path)!;

            // Only create if directory does not exist
            if (dirPath != null && !Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            File.Copy(file.FullName, path);
        }

        /// <summary>
        /// Copies only the named subfolder, renamed to Default. For example, name "Lab" copies
        /// &lt;source&gt;\AdditionalFolders\Lab to &lt;target&gt;\AdditionalFolders\Default. If the
        /// named folder is missing, nothing from AdditionalFolders is copied.
        /// </summary>
        private void CopyAdditionalFolder(string additionalFoldersPath, string additionalFolderName, string targetDir,
            CancellationToken cancellationToken)
        {
            var additionalFolderPath = Path.Combine(additionalFoldersPath, additionalFolderName);
            if (Directory.Exists(additionalFolderPath))
            {
                CopyDirectory(additionalFolderPath, Path.Combine(targetDir, "AdditionalFolders", "Default"),
                    cancellationToken);
            }
        }

        /// <summary>
        /// Uses the LicensesDirectory an IInstallationInfo2 provides, and otherwise
        /// &lt;Location&gt;\Licenses. If the folder is missing, no licenses are copied.
        /// </summary>
        private void CopyLicenses(string sandBoxDir, Models.Installation sourceInstallation, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;
            
            string licenseDir = null!;
            if (sourceInstallation.Info is IInstallationInfo2 installationInfo2)
            {
                licenseDir = installationInfo2.LicensesDirectory;
            }
            else
            {
                licenseDir = Path.Combine(sourceInstallation.Info.Location, "Licenses");
            }

            if (Directory.Exists(licenseDir))
            {
                var licenseSandDir = Path.Combine(sandBoxDir, "Licenses");
                CopyDirectory(licenseDir, licenseSandDir, cancellationToken);
            }
        }

        /// <summary>
        /// Returns true if the registry lists sandbox prerequisites for the sandbox's version.
        /// Otherwise it returns true if a local installation that is not a sandbox has the same
        /// generation and version. Throws an ArgumentException when the path holds no readable
        /// sandbox info.
        /// </summary>
        public bool PrerequisitesOrSameVersionAlreadyInstalled(string sandboxPath)
        {
            if (!SandboxUtils.TryGetInfo(sandboxPath, out var info))
                throw new ArgumentException("No sandbox found at '" + sandboxPath + "'.");
            var prerequisites = _registryService.GetSandboxPrerequisites(info!.ElreviaInfo.Version);
            if (prerequisites is not null)
                return true;

            var sameVersion = _installationTarget.GetLocalInstallations(false)
                .Where(x => x.Info is not ISandboxInstallationInfo).FirstOrDefault(x =>
                    x.Info.ProductId.Generation.Equals(info.ElreviaInfo.GetGeneration()) &&
                    x.Info.ProductId.Version.Equals(info.ElreviaInfo.GetVersion()));
            return sameVersion != null;
        }

        /// <summary>
        /// Returns true when the registry has a gateway entry for the sandbox's version. Like the
        /// check above, it throws when no sandbox info is found.
        /// </summary>
        public bool GatewayAlreadyInstalled(string sandboxPath)
        {
            if (!SandboxUtils.TryGetInfo(sandboxPath, out var info))
                throw new ArgumentException("No sandbox found at '" + sandboxPath + "'.");
            var gateway = _registryService.GetGateway(info!.ElreviaInfo.Version);
            return gateway is not null;
        }

        /// <summary>
        /// Only a DefaultInstallationInfo at or above the minimal product id can be converted. A
        /// lower generation fails. The same generation fails with a setup version below the
        /// minimum. Any exception during the comparisons gives false.
        /// </summary>
        public bool CanConvert(IInstallationInfo info)
        {
            try
            {
                if (info is not DefaultInstallationInfo)
                    return false;
                if (info.ProductId.Generation < _minimalSandboxProductId.Generation)
                    return false;
                if (info.ProductId.Generation == _minimalSandboxProductId.Generation &&
                    info.ProductId.Version < _minimalSandboxProductId.Version) return false;
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
