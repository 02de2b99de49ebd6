/*
 * Reads and writes installer data as JSON with Newtonsoft.Json: installation configurations (a
 * product version string plus package descriptions), add-on package lists, installer plans and
 * workspace files. Each import except the workspace file drops packages that the Config, read once
 * at construction, marks with NoInstall. Installer plans go through one shared settings object
 * whose converter writes and reads a "Type" discriminator, so the concrete action classes come
 * back on import. The other formats build fresh settings with only the semantic-version converter.
 * Most failures surface as SerializationException with a resource message, while access-denied
 * errors on the configuration exports and file-not-found errors on the imports pass through
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Properties;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using JsonSubTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ELREVIA.Installer.Services
{
    public sealed class JsonInstallationImportExport : IInstallationImportExport
    {
        /// <summary>
        /// Queried by every import through NoInstall(Id, Id2) to filter out blocked packages.
        /// </summary>
        private readonly Config _config;

        /// <summary>
        /// Used for both export and import of installer plans so they stay symmetric. The subtype
        /// converter maps each InstallerActions value found in the "Type" property to its action
        /// class, and SerializeDiscriminatorProperty makes exports write that property so imports
        /// can read it back. VersionConverter handles System.Version values as strings.
        /// </summary>
        private readonly JsonSerializerSettings _installerPlanSerializerSettings = new JsonSerializerSettings
        {
            Converters = new List<JsonConverter>
            {
                new SemanticVersionConverter(), new VersionConverter(),
                JsonSubtypesConverterBuilder
                    .Of<IInstallerAction>("Type")
                    .RegisterSubtype<RemoveInstallationAction>(InstallerActions.RemoveInstallation)
                    .RegisterSubtype<CreateInstallationAction>(InstallerActions.CreateInstallation)
                    .RegisterSubtype<InstallPackagesAction>(InstallerActions.InstallPackages)
                    .RegisterSubtype<UninstallPackagesAction>(InstallerActions.UninstallPackages)
                    .RegisterSubtype<SetDefaultGatewayServiceAction>(InstallerActions.SetDefaultGatewayService)
                    .RegisterSubtype<SetControlWinServiceAction>(InstallerActions.SetControlWinService)
                    .RegisterSubtype<CreateSandboxAction>(InstallerActions.CreateSandbox)
                    .RegisterSubtype<InstallPrerequisitesAction>(InstallerActions.InstallPrerequisites)
                    .RegisterSubtype<InstallGatewayAction>(InstallerActions.InstallGateway)
                    .RegisterSubtype<UninstallPackSuiteAction>(InstallerActions.UninstallPackSuite)
                    .SerializeDiscriminatorProperty()
                    .Build()
            },
            Formatting = Formatting.Indented
        };

        /// <summary>
        /// These strings are stored in exported plan files, so renaming one means older files no
        /// longer map that action to its class.
        /// </summary>
        private static class InstallerActions
        {
            public const string RemoveInstallation = "RemoveInstallation";
            public const string CreateInstallation = "CreateInstallation";
            public const string UninstallPackages = "UninstallPackages";
            public const string InstallPackages = "InstallPackages";
            public const string SetDefaultGatewayService = "SetDefaultGatewayService";
            public const string SetControlWinService = "SetControlWinService";
            public const string CreateSandbox = "CreateSandbox";
            public const string InstallPrerequisites = "InstallPrerequisites";
            public const string InstallGateway = "InstallGateway";
            public const string UninstallPackSuite = "UninstallPackSuite";
        }

        public JsonInstallationImportExport(ISettingsProvider settingsProvider)
        {
            // Taken once here, so later changes to the settings are not seen by this instance.
            _config = settingsProvider.GetConfig();
        }

        public void ExportInstallationConfiguration(Installation installation, Stream stream)
        {
            // These checks sit outside the try, so a null argument reaches the caller as
            // ArgumentNullException rather than being wrapped.
            ArgumentNullException.ThrowIfNull(installation, nameof(installation));
            ArgumentNullException.ThrowIfNull(installation.AddOns);
            ArgumentNullException.ThrowIfNull(stream, nameof(stream));

            try
            {
                // Packages is a lazy Select, so each add-on becomes a key, version and name entry
                // only while the serializer walks it, and any exception there lands in the catch
                // below.
                InstallationConfiguration addOnConfiguration = new InstallationConfiguration
                {
                    Version = installation.ProductId.ProductIdString(),
                    Packages = installation.AddOns.Select(a => new PackageDescription(a.Package.Key, a.Package.Version, a.Name))
                };

                const Formatting jsonFormatting = Formatting.Indented;
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter>
                    {
                        new SemanticVersionConverter()
                    },
                    Formatting = jsonFormatting
                };

                string jsonString = JsonConvert.SerializeObject(addOnConfiguration, settings);
                using StreamWriter sw = new StreamWriter(stream, encoding: null, bufferSize: -1, leaveOpen: true);
                sw.Write(jsonString);
            }
            catch (UnauthorizedAccessException)
            {
                // Rethrown untouched so callers can tell a permission problem apart from bad data.
                throw;
            }
            catch (Exception e)
            {
                throw new SerializationException(string.Format(Resources.FailedToSerializeData), e);
            }
        }

        /// <summary>
        /// Exports the given addOn configuration.
        /// </summary>
        public void ExportInstallationConfiguration(IProductId productId, IEnumerable<PackageInfo> addOns, string filePath)
        {
            ArgumentNullException.ThrowIfNull(productId, nameof(productId));
            ArgumentNullException.ThrowIfNull(addOns, nameof(addOns));
            ArgumentNullException.ThrowIfNull(filePath, nameof(filePath));

            try
            {
                InstallationConfiguration addOnConfiguration = new InstallationConfiguration
                {
                    Version = productId.ProductIdString(),
                    Packages = addOns.Select(a => new PackageDescription(a.Key, a.Version, a.Name))
                };

                const Formatting jsonFormatting = Formatting.Indented;
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter>
                    {
                        new SemanticVersionConverter()
                    },
                    Formatting = jsonFormatting
                };

                string jsonString = JsonConvert.SerializeObject(addOnConfiguration, settings);
                // FileMode.Create replaces an existing file. The inner writer is disposed first,
                // flushing its text before the outer using closes the file.
                using (FileStream fs = new FileStream(filePath, FileMode.Create))
                using (StreamWriter sw = new StreamWriter(fs, encoding: null, bufferSize: -1, leaveOpen: true))
                {
                    sw.Write(jsonString);
                }
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SerializationException(string.Format(Resources.FailedToSerializeData), e);
            }
        }

        /// <summary>
        /// Exports the given addOn configuration.
        /// </summary>
        public void ExportInstallationConfiguration(Installation installation, string filePath)
        {
            // A null installation and a null AddOns list are both reported as the installation
            // argument.
            if (installation?.AddOns == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            try
            {
                using FileStream stream = new FileStream(filePath, FileMode.Create);
                // The stream overload has its own catch, so a data error arrives here as a
                // SerializationException and is wrapped once more. Access-denied errors still pass
                // through both layers unchanged.
                ExportInstallationConfiguration(installation, stream);
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SerializationException(string.Format(Resources.FailedToSerializeData), e);
            }
        }

        /// <summary>
        /// Imports an addOn configuration.
        /// </summary>
        /// <param name="filePath">The path where the file is located.</param>
        /// <returns>The deserialized configuration data.</returns>
        public IEnumerable<PackageInfo> ImportAddOnConfiguration(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            try
            {
                string content = File.ReadAllText(filePath);

                JsonSerializerSettings settings = new JsonSerializerSettings { Converters = new List<JsonConverter> { new SemanticVersionConverter() } };

                IEnumerable<PackageInfo> addOns;

                // The file may hold either a plain array of PackageInfo or a full installation
                // configuration. If the first parse throws for any reason, the fallback re-reads
                // the file in the second shape, and that path has already removed NoInstall
                // packages once.
                try
                {
                    // try to interpret the file as PackageInfo
                    addOns = JsonConvert.DeserializeObject<IEnumerable<PackageInfo>>(content, settings);
                }
                catch
                {
                    // try to interpret the file as PackageDescription
                    addOns = ImportInstallationConfiguration(filePath).Packages.Select(PackageInfo.FromId);
                }

                // Where is lazy, so NoInstall runs only when the caller enumerates the result,
                // after this method's catch blocks have been left.
                return addOns.Where(id => !_config.NoInstall(id.Key.Id, id.Key.Id2));
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SerializationException(string.Format(Resources.FailedToDeserializeDataFromFile_0, filePath), e);
            }
        }

        /// <summary>
        /// Imports an ELREVIA InstallationConfiguration.
        /// </summary>
        /// <param name="filePath">The path where the file is located.</param>
        /// <returns>The deserialized configuration data.</returns>
        public InstallationConfiguration ImportInstallationConfiguration(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            try
            {
                string content = File.ReadAllText(filePath);

                JsonSerializerSettings settings = new JsonSerializerSettings { Converters = new List<JsonConverter> { new SemanticVersionConverter() } };

                // Content such as "null" gives a null result, and the next line then fails with an
                // exception that the general catch wraps.
                InstallationConfiguration result = JsonConvert.DeserializeObject<InstallationConfiguration>(content, settings);

                // ToList applies the filter right away, so the returned configuration already
                // excludes blocked packages.
                result.Packages = result.Packages.Where(id => !_config.NoInstall(id.Key.Id, id.Key.Id2)).ToList();
                return result;
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SerializationException(string.Format(Resources.FailedToDeserializeDataFromFile_0, filePath), e);
            }
        }
        
        public void ExportInstallerPlan(InstallerPlan source, string filePath)
        {
            // Unlike the configuration exports, every failure here, access denied included, is
            // wrapped in SerializationException. File.WriteAllText replaces an existing file.
            if (source == null) throw new ArgumentNullException(nameof(source));

            if (filePath == null) throw new ArgumentNullException(nameof(filePath));

            try
            {
                var jsonString = JsonConvert.SerializeObject(source, _installerPlanSerializerSettings);
                File.WriteAllText(filePath, jsonString);
            }
            catch (Exception e)
            {
                throw new SerializationException(string.Format(Resources.FailedToSerializeDataToFile_0, filePath), e);
            }
        }

        public InstallerPlan ImportInstallerPlan(string filePath)
        {
            if (filePath == null) throw new ArgumentNullException(nameof(filePath));
            try
            {
                var jsonContent = File.ReadAllText(filePath);
                // The discriminator converter picks each action's concrete type from its "Type"
                // value.
                var installerPlan = JsonConvert.DeserializeObject<InstallerPlan>(jsonContent, _installerPlanSerializerSettings);
                //Remove some packages if needed        
                var packageInfoObjectsOfInstallerPlan = installerPlan.Actions.OfType<InstallPackagesAction>().Select(ipa => ipa.Packages);
                // Blocked packages are removed in place only from InstallPackages actions. The
                // other action kinds are left as loaded.
                foreach (IList<PackageInfo> packages in packageInfoObjectsOfInstallerPlan)
                {
                    // ToArray snapshots the blocked entries first, so removing them does not
                    // change the list while it is being enumerated.
                    foreach (var blockedPackage in packages.Where(info => _config.NoInstall(info.Key.Id, info.Key.Id2)).ToArray())
                    {
                        packages.Remove(blockedPackage);
                    }
                }
                // Records where the plan was loaded from on the returned object.
                installerPlan.FilePath = filePath;
                return installerPlan;
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SerializationException(string.Format(Resources.FailedToDeserializeDataFromFile_0, filePath), e);
            }
        }

        public FbsWorkspaceFile ImportFbsWorkspaceFile(string filePath)
        {
            if (filePath == null) throw new ArgumentNullException(nameof(filePath));

            try
            {
                // Uses default serializer settings and applies no NoInstall filtering.
                return JsonConvert.DeserializeObject<FbsWorkspaceFile>(File.ReadAllText(filePath));
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SerializationException(string.Format(Resources.FailedToDeserializeDataFromFile_0, filePath), e);
            }
        }
    }
}
