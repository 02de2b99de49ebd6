/*
 * Carries out post-install actions for packages: showing a package's HTML page with the shell and
 * opening projects that the package installed. Packages arrive either as a local package file path
 * or as PackageInfo entries whose metadata is fetched from the repository for the installation's
 * add-on channel. For projects, the manifest XML is read. Its OpenProject actions name file item
 * ids, and GetCopiedProjects maps each file item id to a full path by resolving target-folder
 * placeholders. Only ids whose file exists are kept. The private overload then starts the
 * installation with a single project directly, or asks the user to choose when there are several.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Repository.Setup;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;

namespace ELREVIA.Installer.WPF.Services
{
    public class PostInstallActionService : IPostInstallActionService
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly ILocalPackageHandler _localPackageHandler;
        private readonly INavigator _navigator;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        private readonly IShellService _shellService;

        public PostInstallActionService(INavigator navigator, IInstallationTarget installationTarget, 
            ILocalPackageHandler localPackageHandler, IPackageRepositoryProvider packageRepositoryProvider, IShellService shellService)
        {
            _installationTarget = installationTarget;
            _localPackageHandler = localPackageHandler;
            _navigator = navigator;
            _packageRepositoryProvider = packageRepositoryProvider;
            _shellService = shellService;
        }

        /// <summary>
        /// Reads the metadata from the local package file; the using declaration disposes it once
        /// the page has been written and started.
        /// </summary>
        public async Task HandlePostInstallOpenHtmlAction(string packageFilePath)
        {
            using RepositoryMetadataDownload metadataDownload = await _localPackageHandler.GetMetadataDownloadFromFile(packageFilePath);
            await GetHtmlAndOpenBrowser(metadataDownload);
        }

        /// <summary>
        /// Errors for one package are swallowed so that the pages of the remaining packages still
        /// open.
        /// </summary>
        public async Task HandlePostInstallOpenHtmlAction(IEnumerable<PackageInfo> packages, Installation installation)
        {
            IPackageRepository packageRepository = _packageRepositoryProvider[installation.Settings.AddOnChannel];

            foreach (PackageInfo package in packages)
            {
                try
                {
                    using RepositoryMetadataDownload metadataDownload = await _localPackageHandler.GetMetadataDownload(package, packageRepository);
                    await GetHtmlAndOpenBrowser(metadataDownload);
                }
                catch
                {
                    //continue
                }
            }
        }

        private async Task GetHtmlAndOpenBrowser(RepositoryMetadataDownload metadataDownload)
        {
            // Returns without writing anything when the package provides no HTML.
            var localizedStreamTable = _localPackageHandler.GetHtml(metadataDownload);
            if (localizedStreamTable is null) return;

            using Stream zipStream = localizedStreamTable.OpenLocalized();

            // A random name gives each page its own file in the html subfolder of the installer
            // temp directory.
            string fileName = Path.GetRandomFileName() + ".html";
            string tempFolder = Path.Combine(IOUtils.TempDirectory, "html");
            string tempFile = Path.Combine(tempFolder, fileName);

            using var reader = new StreamReader(zipStream);
            string html = await reader.ReadToEndAsync();

            // Creates the subfolder if it does not exist yet, since the write below needs it.
            Directory.CreateDirectory(tempFolder);

            await File.WriteAllTextAsync(tempFile, html);

            // UseShellExecute makes the shell open the .html file with whatever program is
            // associated with that file type.
            ProcessStartInfo processStartInfo = new ProcessStartInfo(tempFile)
            {
                UseShellExecute = true
            };
            Process process = new Process { StartInfo = processStartInfo };
            _shellService.StartProcess(process);
        }

        /// <summary>
        /// Takes pairs of package key and project paths. When there is more than one pair, or any
        /// pair lists more than one path, the user picks a project in the select-project dialog,
        /// and a dismissed dialog yields false. With exactly one pair holding exactly one path, for
        /// example ("A", ["x.prj"]), the installation starts with x.prj without asking. With no
        /// pairs, or one pair with no paths, nothing starts and the result is true.
        /// </summary>
        private async Task<bool> HandlePostInstallOpenProjectAction(List<KeyValuePair<string, List<string>>> projectsToOpen, Installation installation)
        {
            if (projectsToOpen.Count > 1 || projectsToOpen.Exists(x => x.Value.Count > 1))
            {
                SelectProjectViewModel vm = new SelectProjectViewModel
                {
                    Items = projectsToOpen,
                    InfoText = Resources.PostInstallActionInfoText
                };
                bool? result = await _navigator.ShowDialogAsync("select-project",
                    Resources.PostInstallAction, vm);
                if (result ?? false)
                {
                    string project = vm.SelectedProject;
                    return await _installationTarget.Start(installation, projectToOpen: project);
                }
                return false;
            }

            if (projectsToOpen.Count == 1)
            {
                if (projectsToOpen.Exists(x => x.Value.Count == 1))
                {
                    return await _installationTarget.Start(installation, projectToOpen: projectsToOpen.FirstOrDefault().Value.FirstOrDefault());
                }
            }
            return true;
        }

        /// <summary>
        /// The single pair is keyed by the file path and is added even when no project was found,
        /// which the private overload treats as nothing to open.
        /// </summary>
        public async Task<bool> HandlePostInstallOpenProjectAction(string packageFilePath, Installation installation)
        {
            XDocument? manifestXml = _localPackageHandler.GetLocalPackageManifestXml(packageFilePath);
            List<string> projectsToOpen = GetProjectsToOpen(manifestXml, installation);
            List<KeyValuePair<string, List<string>>> keyValuePairs = new();
            keyValuePairs.Add(new KeyValuePair<string, List<string>>(packageFilePath, projectsToOpen));
            return await HandlePostInstallOpenProjectAction(keyValuePairs, installation);
        }

        /// <summary>
        /// Only packages yielding at least one project become entries, keyed by package name. A
        /// package whose metadata or manifest fails is skipped.
        /// </summary>
        public async Task<bool> HandlePostInstallOpenProjectAction(IEnumerable<PackageInfo> packages, Installation installation)
        {
            List<KeyValuePair<string, List<string>>> projectsToOpen = new();
            IPackageRepository packageRepository = _packageRepositoryProvider[installation.Settings.AddOnChannel];

            foreach (PackageInfo package in packages)
            {
                try
                {
                    using RepositoryMetadataDownload metadataDownload = await _localPackageHandler.GetMetadataDownload(package, packageRepository);
                    XDocument? manifestXml = _localPackageHandler.GetPackageManifestXml(metadataDownload);
                    List<string> projects = GetProjectsToOpen(manifestXml, installation);
                    if (projects.Any())
                    {
                        projectsToOpen.Add(new KeyValuePair<string, List<string>>(package.Name, projects));
                    }
                }
                catch
                {
                    //continue
                }
            }
            return await HandlePostInstallOpenProjectAction(projectsToOpen, installation);
        }

        private List<string> GetProjectsToOpen(XDocument manifestXml, Installation installation)
        {
            // A missing manifest means there is no project to open.
            if (manifestXml == null) return new List<string>();
            Dictionary<int, string> copiedProjects = GetCopiedProjects(manifestXml, installation);
            List<int> projectsToOpenIds = ProjectToOpenIds(manifestXml);
            List<string> projects = new List<string>();
            // Keeps the order of the OpenProject actions. It drops an id with no matching file
            // item, and an id whose resolved file is not on disk.
            foreach (var projectToOpenId in projectsToOpenIds)
            {
                if (copiedProjects.ContainsKey(projectToOpenId))
                {
                    if (File.Exists(copiedProjects[projectToOpenId]))
                    {
                        projects.Add(copiedProjects[projectToOpenId]);
                    }
                }
            }
            return projects;
        }

        /// <summary>
        /// Maps each File item's Id to its full installed path. The path is the target folder, with
        /// references and placeholders resolved, joined with the item's relative Path, and then
        /// environment-expanded. Items lacking TargetFolder, Path or Id are ignored.
        /// </summary>
        private Dictionary<int, string> GetCopiedProjects(XDocument manifestXml, Installation installation)
        {
            var copyFileItems = manifestXml.XPathSelectElements("//Component/Items/File");
            string name = manifestXml.XPathSelectElement("/Package/General/Name")?.Value ?? "";
            string nameToReplace = name;
            // A name starting with '$' refers to a manifest String whose Id is the rest of the
            // name. Its text for the package manager culture is used, otherwise its Neutral text,
            // otherwise an empty string.
            if (name.StartsWith('$'))
            {
                string cultureId = CultureUtils.GetPackageManagerCliCulture();
                nameToReplace = manifestXml.XPathSelectElement($"//String[@Id=\"{name.Substring(1, name.Length - 1)}\"]/Localized[@Culture='{cultureId}']")?.Value ?? "";
                if (nameToReplace.Length == 0)
                {
                    nameToReplace = manifestXml.XPathSelectElement($"//String[@Id=\"{name.Substring(1, name.Length - 1)}\"]/Neutral")?.Value ?? "";
                }
            }
            string version = manifestXml.XPathSelectElement("/Package/General/Version")?.Value ?? "";

            Dictionary<int, string> projects = new();
            foreach (var copyFileItem in copyFileItems)
            {
                string? targetFolder = copyFileItem.XPathSelectElement("TargetFolder")?.Value;
                string? path = copyFileItem.XPathSelectElement("Path")?.Value;
                string? id = copyFileItem.XPathSelectElement("Id")?.Value;
                if (targetFolder != null && path != null && id != null)
                {
                    // A folder starting with '$' refers to a TargetDirectoryDefinitions entry
                    // whose Id is the rest of the text, and it is replaced by that entry's
                    // DefaultValue. When no entry matches, the text stays as it is.
                    if (targetFolder.StartsWith('$'))
                    {
                        string targetFolderValue = targetFolder.Substring(1, targetFolder.Length - 1);
                        XElement? targetDirectory = manifestXml.XPathSelectElements("/Package/TargetDirectoryDefinitions/*")
                            .FirstOrDefault(r => r.XPathSelectElement(".//Id")?.Value.Equals(targetFolderValue) ?? false);

                        if(targetDirectory != null)
                        {
                            targetFolder = targetDirectory.XPathSelectElement(".//DefaultValue")?.Value;
                        }
                    }

                    // int.Parse throws for a non-numeric Id, and Add below throws for a repeated
                    // Id. The PackageInfo overload catches these and skips the package, while the
                    // file-path overload lets them propagate.
                    int idInt = int.Parse(id);

                    // For example, with root "C:\App" and plugins path "Plugins",
                    // "%AP_PLUGINS%\Demo" becomes "C:\App\Plugins\Demo". The single-element
                    // Path.Combine calls return their argument unchanged.
                    targetFolder = targetFolder.Replace("%AP_PLUGINS%", Path.Combine(installation.Info.RootDirectory, installation.Info.RelativePluginsPath));
                    targetFolder = targetFolder.Replace("%AP_COMMON%", Path.Combine(installation.Info.RootDirectory, installation.Info.RelativeCommonPath));
                    targetFolder = targetFolder.Replace("%AP_PROFILES%", Path.Combine(installation.Info.RootDirectory, installation.Info.RelativeProfilesPath));
                    targetFolder = targetFolder.Replace("%DESKTOP%", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                    targetFolder = targetFolder.Replace("%AP_ROOT%", Path.Combine(new string[] { installation.Info.RootDirectory }));
                    targetFolder = targetFolder.Replace("%PACKAGE_NAME%", Path.Combine(new string[] { nameToReplace }));
                    targetFolder = targetFolder.Replace("%PACKAGE_VERSION%", Path.Combine(new string[] { version }));

                    // Any %VAR% text left after the placeholders, in the folder or in the relative
                    // path, is expanded from the process environment.
                    string expandedPath = Environment.ExpandEnvironmentVariables(Path.Combine(targetFolder, path));

                    projects.Add(idInt, expandedPath);
                }
            }
            return projects;
        }

        /// <summary>
        /// Gathers the FileItemId of every OpenProject action in document order. Actions without
        /// one are skipped, and a non-numeric value throws.
        /// </summary>
        private List<int> ProjectToOpenIds(XDocument manifestXml)
        {
            var projectsToOpenItems = manifestXml.XPathSelectElements("//PostInstallActions/OpenProject");

            List<int> projectToOpenIds = new();
            foreach (var project in projectsToOpenItems)
            {
                var fileItemId = project.XPathSelectElement("FileItemId");
                if (fileItemId != null)
                {
                    var fileItemIdValue = int.Parse(fileItemId.Value);
                    projectToOpenIds.Add((fileItemIdValue));
                }
            }
            return projectToOpenIds;
        }
    }
}
