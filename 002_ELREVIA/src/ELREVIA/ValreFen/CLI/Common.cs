using System.CommandLine;
using System.CommandLine.IO;
using System.Text;
using ELREVIA.Installer;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ValreFen.CLI;
using Deployment.Search;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Utilities for command line parameters.
    /// </summary>
    public static class Common
    {

        /// <summary>
        /// Writes the data as indented JSON to the file when one is given, replacing any existing
        /// content, and to the console otherwise.
        /// </summary>
        public static async Task WriteOutput<T>(T outputData, FileInfo outputfile, IConsole console)
        {
            if (outputfile != null)
            {
                using var writer = new StreamWriter(File.Create(outputfile.FullName));

                await writer.WriteAsync(JsonConvert.SerializeObject(outputData, Formatting.Indented));
            }
            else
            {
                console.Out.Write(JsonConvert.SerializeObject(outputData, Formatting.Indented));
            }
        }

        /// <summary>
        /// This overload prints the string to the console as it is, but serializes it when writing
        /// to a file, so the file gets a quoted, escaped JSON string.
        /// </summary>
        public static async Task WriteOutput(string outputData, FileInfo outputfile, IConsole console)
        {
            if (outputfile != null)
            {
                using var writer = new StreamWriter(File.Create(outputfile.FullName));

                await writer.WriteAsync(JsonConvert.SerializeObject(outputData, Formatting.Indented));
            }
            else
            {
                console.Out.Write(outputData);
            }
        }

        /// <summary>
        /// Accepts "guid", "id2", "guid;id2" or "id2;guid". When both ends are GUIDs, the first one
        /// wins, so "g1;x;g2" gives Id g1 and Id2 "x;g2".
        /// </summary>
        public static PackageKey ParsePackageKey(string serializedKey)
        {
            if (serializedKey is null)
                throw new ArgumentNullException(nameof(serializedKey));

            PackageKey packageKey;

            if (Guid.TryParse(serializedKey, out var guid))
            {
                packageKey = new PackageKey()
                {
                    Id = guid
                };
            }
            else if (!serializedKey.Contains(';'))
            {
                packageKey = new PackageKey()
                {
                    Id2 = serializedKey
                };
            }
            else
            {
                // Id2 may itself contain semicolons, so the parts that are not the GUID are joined
                // again with ';'.
                var splittedString = serializedKey.Split(';');

                if (Guid.TryParse(splittedString[0], out guid))
                {
                    packageKey = new PackageKey()
                    {
                        Id = guid,
                        Id2 = string.Join(';', splittedString.Skip(1))
                    };
                }
                else if (Guid.TryParse(splittedString[^1], out guid))
                {
                    packageKey = new PackageKey()
                    {
                        Id = guid,
                        Id2 = string.Join(';', splittedString.Take(splittedString.Length - 1))
                    };
                }
                else
                {
                    // If neither end is a GUID, the whole input, semicolons included, becomes Id2.
                    packageKey = new PackageKey()
                    {
                        Id2 = serializedKey
                    };
                }
            }

            // A blank Id2, as in "guid;", is turned into null so that callers treat the key as
            // matching on Id only.
            if (string.IsNullOrWhiteSpace(packageKey.Id2))
            {
                packageKey.Id2 = null;
            }

            return packageKey;
        }

        /// <summary>
        /// Gets the installation from the specified path and prints adequate output if the installation is not found.
        /// </summary>
        /// <param name="installationDir">Installation directory option value.</param>
        /// <param name="console">Console.</param>
        /// <returns>Installation if found.</returns>
        public static Installation? GetInstallation(IInstallationTarget installationTarget, string? installationDir, IConsole console)
        {
            Installation? installation = null;
            try
            {
                installation = installationTarget.GetInstallationFromPath(installationDir);
            }
            catch
            {
            }
            if (installation is null)
            {
                console.Error.Write(string.Format(Resources.InstallationNotFound, installationDir));
            }
            return installation;
        }

        /// <summary>
        /// Gets the installation from the specified path or the default one and prints adequate output if the installation is not found.
        /// </summary>
        /// <param name="installationDir">Installation directory option value.</param>
        /// <param name="console">Console.</param>
        /// <returns>Installation if found.</returns>
        public static Installation? GetDefaultInstallation(IInstallationTarget installationTarget, string? installationDir, IConsole console)
        {
            Installation? installation = null;
            try
            {
                installation = installationTarget.GetDefaultInstallationFromPath(installationDir);
            }
            catch
            {
            }
            if (installation is null)
            {
                console.Error.Write(string.Format(Resources.InstallationNotFound, installationDir));
            }
            return installation;
        }

        /// <summary>
        /// Parses serialized GUIDs and optional versions from either json string or json file.
        /// </summary>
        /// <param name="types">Types as serialized json.</param>
        /// <param name="typeFile">Types as file that can be read and serialized from.</param>
        /// <param name="console">Console.</param>
        /// <returns>GUIDs and versions that were parsed or null if parsing was unsuccessful.</returns>
        public static async Task<IEnumerable<GuidAndVersion>?> ParseTypes(string? types, FileInfo typeFile, IConsole console, ILogger logger)
        {
            if ((types is null && typeFile is null) || (types is not null && typeFile is not null))
            {
                console.Error.Write(string.Format(Resources.SwitchesMutualExclusiveError, "--types", "--typeFile"));

                return null;
            }
            try
            {
                var guidList = (await ParseGuidsAndVersions(types, typeFile)).ToList();
                // verify that no types was empty
                var empty = guidList.Where(x => x.Guid == Guid.Empty);
                // Entries that deserialize to Guid.Empty are rejected. The full list goes to the
                // log so the bad entry can be found; the console only gets a short message.
                if (empty.Any())
                {
                    console.Error.Write(Resources.ErrorDeserializationEmptyGuid + " " + Resources.SeeEventLogForDetails);
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.AppendLine(Resources.ErrorDeserializationEmptyGuid);
                    stringBuilder.AppendLine("Deserialization resulted in:");
                    foreach (var guidAndVersion in guidList)
                    {
                        stringBuilder.AppendLine(guidAndVersion.Guid.ToString() + " : " + guidAndVersion.Version);
                    }
                    logger.LogError(stringBuilder.ToString());
                    return null;
                }
                return guidList;
            }
            catch
            {
                console.Error.Write(Resources.TypesParseError);
                return null;
            }
        }

        /// <summary>
        /// Parses serialized GUIDs and optional versions from either json string or json file.
        /// </summary>
        /// <param name="plugins">Plugins as serialized json.</param>
        /// <param name="pluginFile">Plugins as file that can be read and serialized from.</param>
        /// <param name="console">Console.</param>
        /// <param name="packages">Packages as serialized json.</param>
        /// <param name="packageFile">Packages as file that can be read and serialized from.</param>
        /// <returns>GUIDs and versions that were parsed or null if parsing was unsuccessful.</returns>
        public static async Task<IEnumerable<GuidAndVersion>?> ParsePlugins(string? plugins, FileInfo pluginFile, IConsole console, ILogger logger, string? packages = null, FileInfo? packageFile = null)
        {
            // Error checks
            if (!ParsePluginsErrorCheck(plugins, pluginFile, console, packages, packageFile))
            {
                return null;
            }

            try
            {
                // The result is not materialized, so the Guid.Empty check and the log loop each
                // enumerate it.
                var guidList = await ParseGuidsAndVersions(plugins, pluginFile);
                // verify that no types was empty
                var empty = guidList.Where(x => x.Guid == Guid.Empty);
                if (empty.Any())
                {
                    console.Error.Write(Resources.ErrorDeserializationEmptyGuid);
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.AppendLine(Resources.ErrorDeserializationEmptyGuid);
                    stringBuilder.AppendLine("Deserialization resulted in:");
                    foreach (var guidAndVersion in guidList)
                    {
                        stringBuilder.AppendLine(guidAndVersion.Guid.ToString() + " : " + guidAndVersion.Version);
                    }
                    logger.LogError(stringBuilder.ToString());
                    return null;
                }
                return guidList;
            }
            catch
            {
                console.Error.Write(Resources.PluginsParseError);
                return null;
            }
        }

        /// <summary>
        /// Parse errors for plugins.
        /// </summary>
        /// <param name="plugins">Plugins as serialized json.</param>
        /// <param name="pluginFile">Plugins as file that can be read and serialized from.</param>
        /// <param name="console">Console.</param>
        /// <param name="packages">Packages as serialized json.</param>
        /// <param name="packageFile">Packages as file that can be read and serialized from.</param>
        /// <returns>Whether errors occured that should stop the parsing.</returns>
        private static bool ParsePluginsErrorCheck(string? plugins, FileInfo pluginFile, IConsole console, string? packages, FileInfo? packageFile)
        {
            if (plugins is not null && pluginFile is not null)
            {
                console.Error.WriteLine(string.Format(Resources.SwitchesMutualExclusiveError, "--plugins", "--pluginFile"));

                return false;
            }
            if (packages is not null && packageFile is not null)
            {
                console.Error.WriteLine(string.Format(Resources.SwitchesMutualExclusiveError, "--packages", "--packageFile"));

                return false;
            }

            if (plugins is not null || pluginFile is not null)
            {
                if (packages is not null || packageFile is not null)
                {
                    // Plugin input and package input exclude each other.
                    console.Error.WriteLine(string.Format(Resources.If0Or1ThenNot2, "--packages", "--packageFile", "--pluginFile, --plugins"));

                    return false;
                }
            }

            if (packages is null && packageFile is null && plugins is null && pluginFile is null)
            {
                console.Error.WriteLine(string.Format(Resources.Either_0_1_2_or_3_HasToBeSet_Multi, "--plugins", "--pluginFile", "--packages", "--packageFile"));

                return false;
            }

            return plugins is not null || pluginFile is not null;

        }

        /// <summary>
        /// Parses serialized GUIDs and optional versions from either json string or json file.
        /// </summary>
        /// <param name="inputString">Types as serialized json.</param>
        /// <param name="inputFile">Types as file that can be read and serialized from.</param>
        /// <returns>GUIDs and versions that were parsed or null if parsing was unsuccessful.</returns>
        private static async Task<IEnumerable<GuidAndVersion>> ParseGuidsAndVersions(string? inputString, FileInfo inputFile)
        {
            IEnumerable<GuidAndVersion> resultGuidsAndVersions;

            if (inputString is null)
            {
                using var fileReader = new StreamReader(File.OpenRead(inputFile.FullName));

                var fileContent = await fileReader.ReadToEndAsync();

                return JsonConvert.DeserializeObject<IEnumerable<GuidAndVersion>>(fileContent);
            }
            else
            {
                resultGuidsAndVersions = JsonConvert.DeserializeObject<IEnumerable<GuidAndVersion>>(inputString);
            }

            return resultGuidsAndVersions;
        }

        /// <summary>
        /// Parses a channel from either json string or json file.
        /// </summary>
        /// <param name="channel">Channel as json string.</param>
        /// <param name="channelFile">Channel as json file.</param>
        /// <param name="console">Console component.</param>
        /// <returns>Channel as string or null if there is a problem with the parameters.</returns>
        public static async Task<string?> ParseChannel(string? channel, FileInfo channelFile, IConsole console)
        {
            if (channel is not null && channelFile is not null)
            {
                console.Error.Write(string.Format(Resources.SwitchesMutualExclusiveError, "--channel", "--channelFile"));
                return null;
            }
            if (channel is null && channelFile is null)
            {
                return string.Empty;
            }
            string? resultString;
            if (channel is null)
            {
                using var fileReader = new StreamReader(File.OpenRead(channelFile.FullName));

                var fileContent = await fileReader.ReadToEndAsync();

                return fileContent;
            }
            else
            {
                resultString = channel;
            }

            return resultString;
        }

        /// <summary>
        /// Parses a channel from either json string or json file.
        /// </summary>
        /// <param name="channel">Channel as json string.</param>
        /// <param name="newChannel">Intended new channel as json string.</param>
        /// <param name="channelFile">Channel as json file.</param>
        /// <param name="console">Console component.</param>
        /// <returns>State if option has been set, and the new channel, if parsing was successful.</returns>
        public static async Task<(bool SetState, string SetChannel)> ParseMultipleChannel(string? channel, string? newChannel, FileInfo? channelFile, IConsole console)
        {
            if (!string.IsNullOrEmpty(channel) || !string.IsNullOrEmpty(newChannel))
            {
                if (channelFile is not null)
                {
                    return (false, string.Format(Resources.SwitchesMutualExclusiveError, "--channel", "--channelFile"));
                }
            }

            // Reached only without a channel file, or with a file while both strings are empty, so
            // the file is read only in that second case.
            if (string.IsNullOrEmpty(channel) || string.IsNullOrEmpty(newChannel))
            {
                if (channelFile is not null)
                {

                    using var fileReader = new StreamReader(File.OpenRead(channelFile.FullName));

                    var fileContent = await fileReader.ReadToEndAsync();

                    return (true, fileContent);
                }
            }

            if (string.IsNullOrEmpty(channel) && string.IsNullOrEmpty(newChannel))
            {
                return (true, string.Empty);
            }

            // When both are given, newChannel takes precedence over channel.
            return (true, !string.IsNullOrEmpty(newChannel) ? newChannel : channel);

        }

        /// <summary>
        /// Parses serialized search criteria from either json string or json file.
        /// </summary>
        /// <typeparam name="TKey">Repository key.</typeparam>
        /// <typeparam name="TVersion">Repository version.</typeparam>
        /// <param name="searchCriteria">Search criteria as serialized json string.</param>
        /// <param name="searchCriteriaFile">Search criteria as file that can be read and serialized from.</param>
        /// <param name="artifactHandler">Artifact handler.</param>
        /// <param name="console">Console.</param>
        /// <returns>Search criteria that were parsed or null if parsing was unsuccessful.</returns>
        public static async Task<IEnumerable<T>?> ParseSearchCriteria<T, TKey, TVersion>(string? searchCriteria, FileInfo searchCriteriaFile, IArtifactHandler<TKey, TVersion> artifactHandler, IConsole console) where T : SearchCriteriaBase, ISearchCriteria<TKey, TVersion>, new()
        {
            if ((searchCriteria is null && searchCriteriaFile is null) || (searchCriteria is not null && searchCriteriaFile is not null))
            {
                console.Error.Write(string.Format(Resources.SwitchesMutualExclusiveError, "--searchCriteria", "--searchCriteriaFile"));

                return null;
            }

            IList<T> result = new List<T>();

            try
            {
                IEnumerable<IDictionary<string, string>> searchSettingsList;
                if (searchCriteria is null)
                {
                    using var fileReader = new StreamReader(File.OpenRead(searchCriteriaFile.FullName));

                    var fileContent = await fileReader.ReadToEndAsync();

                    searchSettingsList = JsonConvert.DeserializeObject<IEnumerable<Dictionary<string, string>>>(fileContent);
                }
                else
                {
                    searchSettingsList = JsonConvert.DeserializeObject<IEnumerable<Dictionary<string, string>>>(searchCriteria);
                }

                foreach (var settings in searchSettingsList)
                {
                    T item = new T();
                    item.MaterializeFromDictionary(settings, artifactHandler);

                    result.Add(item);
                }
            }
            catch
            {
                console.Error.Write(Resources.SearchCriteriaParseError);

                return null;
            }

            return result;
        }

        /// <summary>
        /// Returns true when the update may be applied under the given mode. As a side effect it
        /// stores the language model version read from the stored local package on originalAddOn.
        /// </summary>
        public static bool CheckUpdateForUpdateMode(Installation installation, AddOn originalAddOn, UpdateMode.Mode updateMode, IPackageDBContext packageDbContext, ILocalPackageHandler localPackageHandler, string? packagePath, IConsole console)
        {
            //Returns true, if localPackageContent is non existent, so that first time installation doesnt fail

            if (originalAddOn == null)
            {
                return true;
            }

            // Runs the lookup on a separate task but blocks on it at once, so the call stays
            // synchronous. If no storage location is found, LanguageModelVersion keeps its
            // previous value.
            var getOriginalAddOnImageVersionTask = new Task(() =>
            {
                if (packageDbContext.GetFileStorageLocation(installation.Info, originalAddOn.LocalKey) is { } fileStorageLocation)
                {
                    var loadedPackageFilepath = Path.Combine(installation.Info.PackageFileStorageDirectory(), fileStorageLocation);
                    originalAddOn.LanguageModelVersion = localPackageHandler.GetLocalPackageLanguageModelVersion(new PackageInfo(originalAddOn.Package.Key, originalAddOn.Package.Version, null) { Path = loadedPackageFilepath });
                }
            });

            getOriginalAddOnImageVersionTask.Start();
            getOriginalAddOnImageVersionTask.GetAwaiter().GetResult();

            var metadataDownload = localPackageHandler.GetMetadataDownloadFromFile(packagePath).GetAwaiter().GetResult();

            try
            {
                var codeChanging = false;
                var security = false;

                // Without metadata, both flags stay false, so the mode is checked as a
                // non-security update that does not change code.
                if (metadataDownload is not null)
                {
                    var imageVersion = localPackageHandler.GetLanguageModelVersion(metadataDownload);
                    codeChanging = UpdateMode.IsCodeChanging(originalAddOn.LanguageModelVersion, imageVersion);
                    security = UpdateMode.IsSecurity(localPackageHandler.GetTags(metadataDownload));
                }

                var result = UpdateMode.CheckAddOnWithUpdateMode(updateMode, security, codeChanging);

                if (!result)
                {
                    var errorMessageCodeChanging = codeChanging ? Resources.Error_UpdateIsCodeChanging : "";
                    // The "not security relevant" text is added only when security is true and the
                    // mode is Security or No_Code_Change.
                    var errorMessageSecurity = security && (updateMode == UpdateMode.Mode.Security || updateMode == UpdateMode.Mode.No_Code_Change) ? Resources.Error_UpdateIsNotSecurityRelevant : "";
                    // The leading "\r" element makes the joined list start on a new line, and
                    // empty messages still add blank separators.
                    var errorMessages = string.Join("\r\n", ["\r", errorMessageCodeChanging, errorMessageSecurity]);
                    console.Error.Write(string.Format(Resources.Error_UpdateDoesntMatchUpdateMode, updateMode, errorMessages));
                    return false;
                }

                return true;

            }
            finally
            {
                // The metadata is disposed on every path out of the check, including exceptions.
                metadataDownload?.Dispose();
            }
        }
    }
}
