/*
 * Loads, caches and saves the installer's settings. Global settings live in settings.json under
 * the host content root, each sandbox installation's own entry lives in a .settings file in its
 * root directory, and config.json beside the assembly is read once at construction. GetSettings
 * serves the cached global Settings or, for a sandbox, a merged Settings holding that sandbox's
 * entry under its key. UpdateSettings passes that object to a callback, and when the callback
 * reports a change, SaveSettings splits the sandbox entry back out to its own file before writing
 * settings.json. Both caches are refreshed on save and emptied by InvalidateCache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

using ELREVIA.Installer.Models;
using ELREVIA.Installer.Utils;

namespace ELREVIA.Installer.Services;

public sealed class JsonFileSettingsProvider : ISettingsProvider
{
    /// <summary>
    /// Global settings as last read or saved; null means GetSettings must read settings.json again,
    /// and UpdateSettings refuses to write while it is null.
    /// </summary>
    private Settings _internalSettingsCache = null;
    /// <summary>
    /// Sandbox entries keyed by InstallationId, filled on first load and on save; the whole map is
    /// cleared whenever UpdateSandBoxSettings rewrites any sandbox .settings file.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, InstallationSettings> _internalSandboxSettingsCache = new ConcurrentDictionary<Guid, InstallationSettings>();

    private readonly string _settingsJsonFilePath;
    /// <summary>
    /// Raw text of config.json, or null when reading it failed; GetConfig parses it again on every
    /// call.
    /// </summary>
    private readonly string _configJsonString;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards the file writes and cache updates in UpdateSettings and SaveSettings; C# locks are
    /// reentrant, so SaveSettings can take it again while UpdateSettings already holds it.
    /// </summary>
    private readonly object _syncroot = new();

    public JsonFileSettingsProvider(IHostEnvironment hostEnvironment, ILogger<JsonFileSettingsProvider> logger)
    {
        _settingsJsonFilePath = Path.Combine(hostEnvironment.ContentRootPath, "settings.json");
        _logger = logger;
        try
        {
            // config.json is looked up beside the assembly, not under the content root; any
            // failure is only logged, so construction still succeeds.
            var jsonConfigLocation = Path.Combine(Path.GetDirectoryName(typeof(JsonFileSettingsProvider).Assembly.Location), "config.json");
            _configJsonString = File.ReadAllText(jsonConfigLocation);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Cannot load config.json");
        }
    }

    /// <summary>
    /// A null or non-sandbox installationInfo gets the cached global object itself, so edits to it
    /// change the cache; a sandbox call gets a new merged Settings each time. When the sandbox
    /// entry is not cached yet, settings.json is read again even if the global cache is already
    /// filled.
    /// </summary>
    public Settings GetSettings(IInstallationInfo installationInfo = null)
    {
        // Cache not a sandbox installation
        if (installationInfo is not ISandboxInstallationInfo && _internalSettingsCache is not null)
            return _internalSettingsCache;

        // Return cached sandbox settings
        if (installationInfo is ISandboxInstallationInfo infoSandbox && _internalSettingsCache is not null && _internalSandboxSettingsCache.TryGetValue(installationInfo.InstallationId, out var innerCache))
            return MergeSandboxSettings(_internalSettingsCache, innerCache, (SandboxInstallationInfo)infoSandbox);

        // Declared outside the try so the catch can log the path and check whether the file
        // exists.
        string path = "";
        bool existingFileUnreadable = false;
        // Load settings from file and decode
        Settings outputSettings;
        try
        {
            path = _settingsJsonFilePath;
            // ReadFileWithRetries lets the last read's exception through, so a locked or missing
            // file ends up in the catch below.
            outputSettings = JsonSerializer.Deserialize<Settings>(ReadFileWithRetries(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // Channels for which IsOnlyNullOrWhiteSpace holds default to "Releases", and a missing
            // Installations map becomes empty, so callers can index it without null checks.
            if (outputSettings.SetupChannel.IsOnlyNullOrWhiteSpace())
                outputSettings.SetupChannel = "Releases";

            if (outputSettings.AddOnChannel.IsOnlyNullOrWhiteSpace())
                outputSettings.AddOnChannel = "Releases";

            if (outputSettings.Installations is null)
                outputSettings.Installations = new Dictionary<string, InstallationSettings>();

        }
        catch (Exception e)
        {
            // Could not open settings
            _logger.LogError(e, $"GetSettings failed. Creating empty settings. Path: {path}");
            outputSettings = new Settings();
            // A missing file yields empty settings that are cached and may later be saved; a file
            // that exists but failed to read or parse sets this flag, so those empty settings
            // never replace it.
            existingFileUnreadable = File.Exists(path);
        }

        // Cache the global settings, override in memory only. Empty settings standing in for an
        // existing but unreadable settings.json are not cached.
        if (!existingFileUnreadable)
            _internalSettingsCache = outputSettings;

        // load sandbox settings
        if (installationInfo is ISandboxInstallationInfo)
        {
            InstallationSettings innerSettings = null;
            string sandboxSettingsPath = string.Empty;
            try
            {
                sandboxSettingsPath = Path.Combine(installationInfo.RootDirectory, ".settings");
                // A missing or malformed .settings gives an empty InstallationSettings that is
                // still cached below, so later calls reuse it until the sandbox cache is cleared.
                innerSettings = JsonSerializer.Deserialize<InstallationSettings>(File.ReadAllText(sandboxSettingsPath), new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Could not get settings for sandbox at {installationInfo.RootDirectory}. Creating empty settings. Path: {sandboxSettingsPath}");
                innerSettings = new InstallationSettings();
            }

            // Deserializing a JSON null literal returns null; in that case nothing is cached and
            // the global settings come back without a sandbox entry.
            if (innerSettings is not null)
            {
                // TryAdd keeps any entry already present for this id.
                _internalSandboxSettingsCache.TryAdd(installationInfo?.InstallationId ?? Guid.Empty, innerSettings);
                return MergeSandboxSettings(outputSettings, innerSettings, (SandboxInstallationInfo)installationInfo);
            }
        }

        return outputSettings;
    }

    /// <summary>
    /// Returns a new Settings built from the given one, with the sandbox's entry set under
    /// info.Key() and replacing any entry already stored there.
    /// </summary>
    private Settings MergeSandboxSettings(Settings settings, InstallationSettings installationSettings, SandboxInstallationInfo info)
    {
        // under no circumstances change the cache
        Settings copiedSettings = new Settings(settings);

        // Update the sandbox settings in copied settings.
        if (copiedSettings.Installations.ContainsKey(info.Key()))
            copiedSettings.Installations[info.Key()] = installationSettings;
        else
            copiedSettings.Installations.Add(info.Key(), installationSettings);

        return copiedSettings;
    }

    public void UpdateSettings(Func<Settings, bool> update, IInstallationInfo installationInfo = null)
    {
        if (update is null)
        {
            return;
        }

        // Lock the entire thing: Because it works with files AND caches
        lock (_syncroot)
        {
            // For a sandbox this is the merged object, so the callback sees, and may edit, the
            // sandbox's entry under its key.
            var settings = GetSettings(installationInfo);
            // settings.json exists but could not be read: do not write empty settings over it
            if (_internalSettingsCache is null)
                return;
            // The callback edits settings in place and returns whether anything changed; false
            // skips every write.
            var didChange = update(settings);
            if (didChange)
            {
                SaveSettings(settings, installationInfo);
            }
        }
    }

    public Config GetConfig()
    {
        try
        {
            // A null _configJsonString makes Deserialize throw, which lands in the catch and
            // yields an empty Config.
            return JsonSerializer.Deserialize<Config>(_configJsonString, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception e)
        {
            // Could not open settings
            _logger.LogError(e, $"GetSettings failed. Creating empty config.");
            return new Config();
        }
    }

    /// <summary>
    /// Checks the global settings first; an installation whose root directory is not registered
    /// there as a sandbox is ignored.
    /// </summary>
    public void UpdateSandBoxSettings(IInstallationInfo installationInfo, Func<InstallationSettings, bool> update)
    {
        // Exit early, this function works only for registered Sandboxes!
        if (!GetSettings().HasRegisteredSandbox(installationInfo.RootDirectory))
        {
            return;
        }

        this.UpdateSandBoxSettings(installationInfo.RootDirectory, update);
    }

    /// <summary>
    /// Reads the .settings file directly rather than from the sandbox cache. A missing or
    /// unreadable file starts from an empty InstallationSettings, which is written only if update
    /// returns true.
    /// </summary>
    public void UpdateSandBoxSettings(string sandBoxRootDir, Func<InstallationSettings, bool> update)
    {
        string path = Path.Combine(sandBoxRootDir, ".settings");

        InstallationSettings settings = null;
        try
        {
            if (File.Exists(path))
            {
                settings = JsonSerializer.Deserialize<InstallationSettings>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            else
            {
                settings = new InstallationSettings();
            }
        }
        catch
        {
            settings = new InstallationSettings();
        }

        if (update(settings))
        {
            try
            {
                string settingsJson = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, settingsJson);
                // Clearing every sandbox entry forces the next GetSettings to reload .settings
                // files from disk; a failed write leaves both caches untouched.
                _internalSandboxSettingsCache.Clear();
            }
            catch { }
        }
    }

    /// <summary>
    /// The next GetSettings call rereads settings.json and any sandbox .settings file it needs.
    /// </summary>
    public void InvalidateCache()
    {
        _internalSettingsCache = null;
        _internalSandboxSettingsCache.Clear();
    }

    /// <summary>
    /// The settings object passed in becomes the global cache after a successful write, so the
    /// sandbox entry removed from it below is gone from the cache too.
    /// </summary>
    internal void SaveSettings(Settings settings, IInstallationInfo installationInfo = null)
    {
        if (settings is null)
        {
            return;
        }

        settings.Installations ??= new Dictionary<string, InstallationSettings>();

        // Only save cache for sandboxes. Installations manage their own cache
        if (installationInfo is ISandboxInstallationInfo)
        {
            // Pulls the sandbox's entry out of Installations so that settings.json does not carry
            // it; FirstOrDefault on a dictionary yields a default pair with a null Value when the
            // key is absent.
            var inner = settings.Installations.FirstOrDefault(x => x.Key == installationInfo.Key());
            if (inner.Value is not null)
                settings.Installations.Remove(installationInfo.Key());

            string content = JsonSerializer.Serialize(inner.Value, new JsonSerializerOptions { WriteIndented = true });
            lock (_syncroot)
            {
                try
                {
                    File.WriteAllText(Path.Combine(installationInfo.RootDirectory, ".settings"), content);
                    // The sandbox cache is updated only after the file write succeeds.
                    _internalSandboxSettingsCache[installationInfo.InstallationId] = inner.Value;
                }
                catch { }
            }
        }

        // save normally
        string settingsJson = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });

        // Must lock all interactions
        lock (_syncroot)
        {
            try
            {
                // Creates the content root folder if needed; write failures are swallowed and
                // leave the previous global cache in place.
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsJsonFilePath));
                File.WriteAllText(_settingsJsonFilePath, settingsJson);
                _internalSettingsCache = settings;
            }
            catch { }
        }
    }

    /// <summary>
    /// Makes up to three reads with a 100 ms pause after each failure, then a fourth read with no
    /// catch, so its exception reaches the caller. Example: a failure followed by a success breaks
    /// with i at 1, so the second read's content is returned and no extra attempt is made.
    /// </summary>
    private string ReadFileWithRetries(string filePath)
    {
        int i;
        string content = null;
        for (i = 0; i < 3; i++)
        {
            try
            {
                content = File.ReadAllText(filePath);
            }
            catch (Exception)
            {
                // Wait for the file to possibly come available
                Task.Delay(100).ConfigureAwait(false).GetAwaiter().GetResult();
                continue;
            }
            break;
        }

        // If we've tried three times: try again or let the exception rise
        if (i == 3)
            content = File.ReadAllText(filePath);

        return content;
    }
}
