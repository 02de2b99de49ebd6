/*
 * Sets up an isolated machine for the command-line program under a new temporary folder and runs
 * Program.Main in-process as a user of that machine. The constructor puts three product setups
 * into a file-system repository and writes one repository configuration for both setups and
 * packages into the content root; tests then add packages or setups, call RunAsync, and read what
 * the program left through UninstallEntries, Settings, AddOns and LastStartAsync. RunAsync changes
 * process-wide environment variables and console writers, so two calls must not overlap. Dispose
 * deletes the whole tree.
 */
using System.Text.Json.Nodes;
using ELREVIA.Tests.Deployment;
using ELREVIA.ValreFen.CLI;
using Microsoft.Data.Sqlite;

namespace ELREVIA.Tests.Cli;

/// <summary>
/// A machine for the command-line program: a home folder (content root under ~/.config), the registry and event log
/// stand-ins' folders, and a local repository ("Releases") whose setups are the product programs' stand-in.
/// </summary>
public sealed class Machine : IDisposable
{
    /// <summary>
    /// AddSetup and Copy place this script under other names and make it user-executable, so the
    /// same script serves as each setup.
    /// </summary>
    public static readonly string StandIn = Path.Combine(AppContext.BaseDirectory, "standin.py");

    public Machine()
    {
        // Root's initializer runs before this body, so ContentRoot and Repository already resolve
        // to the new temp folder.
        Directory.CreateDirectory(ContentRoot);
        foreach (var setup in new[] { "ELREVIA/64/2024/1.0.100", "ELREVIA/64/2024/2.0.200", "ELREVIA/64/2023/1.0.50" })
        {
            AddSetup(setup);
        }
        // One repository, Releases, of type FileSystem at Repository, written to both the setup
        // and the package configuration file.
        var configuration = new JsonObject
        {
            ["Repositories"] = new JsonObject { ["Releases"] = new JsonObject { ["Storage"] = new JsonObject { ["Type"] = "FileSystem", ["Path"] = Repository } } }
        }.ToJsonString();
        File.WriteAllText(Path.Combine(ContentRoot, "repositories_setup.custom.json"), configuration);
        File.WriteAllText(Path.Combine(ContentRoot, "repositories_package.custom.json"), configuration);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("machine").FullName;

    public string Home => Path.Combine(Root, "home");

    /// <summary>
    /// RunAsync sets HOME to Home and unsets XDG_CONFIG_HOME, so .NET's ApplicationData folder on
    /// Unix resolves to Home/.config.
    /// </summary>
    public string ContentRoot => Path.Combine(Home, ".config", "AP", "ValreFen");

    public string Registry => Path.Combine(Root, "registry");

    public string Repository => Path.Combine(Root, "repository");

    /// <summary>
    /// Any bit other than 64 selects the 32-bit view.
    /// </summary>
    public string Uninstall(int bit = 64) =>
        Path.Combine(Registry, "HKEY_LOCAL_MACHINE", bit == 64 ? "Registry64" : "Registry32", "SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Uninstall");

    /// <summary>
    /// The values of every Uninstall entry of the view.
    /// </summary>
    public List<JsonNode> UninstallEntries(int bit = 64) => Directory.Exists(Uninstall(bit))
        ? Directory.GetDirectories(Uninstall(bit)).Select(key => JsonNode.Parse(File.ReadAllText(Path.Combine(key, "values.json")))!).ToList()
        : [];

    /// <summary>
    /// Parsed anew on each access, so it reflects the program's latest write; throws if
    /// settings.json does not exist yet.
    /// </summary>
    public JsonNode Settings => JsonNode.Parse(File.ReadAllText(Path.Combine(ContentRoot, "settings.json")))!;

    /// <summary>
    /// The stand-in as setups/&lt;product&gt;/&lt;bit&gt;/&lt;generation&gt;/&lt;version&gt;/setup.exe.
    /// </summary>
    public void AddSetup(string path) => Copy(StandIn, Path.Combine(Repository, "setups", path, "setup.exe"));

    /// <summary>
    /// packages/&lt;id&gt;/&lt;id2&gt;/&lt;version&gt;.package: a manifest whose component holds one plug-in with one type,
    /// and the plug-in's file.
    /// </summary>
    public string AddPackage(Package package, string version, string references = "", string general = "")
    {
        // The version is used in the file name, the manifest, the plug-in's version and its path
        // inside the zip; a file of the same version is overwritten. references and general are
        // inserted unescaped as XML.
        var path = Path.Combine(Repository, "packages", package.Id.ToString(), package.Id2, version + ".package");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, PackageHandlerTests.Zip(
            ("manifest.xml", $"<Package><General><Id>{package.Id}</Id><Id2>{package.Id2}</Id2><Version>{version}</Version>" +
                $"<Name>{package.Id2} add-on</Name><Is64BitCompatible>true</Is64BitCompatible><Vendor>Demo</Vendor><Copyright>-</Copyright><Description>-</Description>{general}</General>" +
                $"<References>{references}</References><Components><Component><Items><PlugIn GUID=\"{package.PlugIn}\" Version=\"{version}\">" +
                $"<Type GUID=\"{package.Type}\" /></PlugIn></Items></Component></Components></Package>"),
            ($"PlugIns/{package.PlugIn}/{version}/{package.Id2}.plugin.dll", $"{package.Id2} {version}")));
        return path;
    }

    /// <summary>
    /// The add-ons of an installation's PackageDB: "Id2 version", ordered.
    /// </summary>
    public static List<string> AddOns(string additionalRoot)
    {
        // Pooling=False makes disposing the connection release the database file instead of
        // keeping it open in a pool, where an open handle could get in the way of deleting the
        // folder.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(additionalRoot, "PackageDB", "PackageDB")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT cached_string_id || ' ' || cached_version FROM PACKAGE_INSTALLATIONS ORDER BY 1";
        using var reader = command.ExecuteReader();
        var result = new List<string>();
        while (reader.Read())
        {
            result.Add(reader.GetString(0));
        }
        return result;
    }

    /// <summary>
    /// Throws if the output is not a JSON array.
    /// </summary>
    public static JsonArray Json(string output) => JsonNode.Parse(output)!.AsArray();

    /// <summary>
    /// The last start the product's stand-in recorded in &lt;root&gt;/Common/starts.log (waits for it, as the product runs on
    /// its own).
    /// </summary>
    public static async Task<string> LastStartAsync(string root)
    {
        var log = Path.Combine(root, "Common", "starts.log");
        // Polls at most 100 times, 100 ms apart (about 10 s), until the log exists and ends with a
        // newline, i.e. holds a complete line; it then reads anyway, so a log never written throws
        // FileNotFoundException.
        for (var i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).EndsWith('\n')); i++)
        {
            await Task.Delay(100);
        }
        return (await File.ReadAllLinesAsync(log))[^1];
    }

    public static string Copy(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, true);
        // Adds the user-execute bit so the copy can be started as a program; File.SetUnixFileMode
        // is not supported on Windows.
        File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute);
        return target;
    }

    /// <summary>
    /// Runs the program as a user of this machine does.
    /// </summary>
    public async Task<(int Code, string Out, string Error)> RunAsync(params string[] args)
    {
        // A null value unsets the variable; ProgramW6432 points into Root/programs.
        var variables = new Dictionary<string, string?>
        {
            ["HOME"] = Home, ["XDG_CONFIG_HOME"] = null, ["ELREVIA_REGISTRY"] = Registry, ["ELREVIA_EVENTLOG"] = Path.Combine(Root, "eventlog"),
            ["ProgramW6432"] = Path.Combine(Root, "programs")
        };
        // Old values are taken before any change so the finally block can restore them, unset ones
        // as null.
        var old = variables.Keys.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        var (oldOut, oldError) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        foreach (var (name, value) in variables)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // Main runs in this process, so its output goes to the redirected writers; the finally
            // block restores console and environment even if Main throws.
            var code = await Program.Main(args);
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            foreach (var (name, value) in old)
            {
                Environment.SetEnvironmentVariable(name, value);
            }
        }
    }

    /// <summary>
    /// createInstallation of a 2024 setup into &lt;root&gt;/&lt;folder&gt;; the installation's additional root.
    /// </summary>
    public async Task<string> CreateInstallationAsync(string name = "Main", string version = "2024.1 Build 100", string folder = "product")
    {
        // Fails the calling test with the program's error text if the installation does not
        // succeed.
        var (code, _, error) = await RunAsync("--createInstallation", "--productId", $"ELREVIA 64 {version}",
            "--destinationFolder", Path.Combine(Root, folder), "--installationName", name);
        Assert.True(code == 0, error);
        return AdditionalFolder(name, folder);
    }

    public string AdditionalFolder(string name, string folder = "product") => Path.Combine(Root, folder, "ELREVIA", "AdditionalFolders", name);

    /// <summary>
    /// Deletes the machine's whole tree, including everything the program created under it.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>
/// A package of the tests' repositories, with its one plug-in and type.
/// </summary>
public sealed record Package(Guid Id, string Id2, Guid PlugIn, Guid Type)
{
    public static readonly Package Base = Create(1, "Demo.Base");
    public static readonly Package Addon = Create(2, "Demo.Addon");
    public static readonly Package Tools = Create(3, "Demo.Tools");

    /// <summary>
    /// The number becomes the last hex digit of each GUID, so only 0 to 9 give a valid GUID; Id,
    /// plug-in and type differ in their first group.
    /// </summary>
    private static Package Create(int number, string id2) =>
        new(new Guid($"aaaaaaaa-0000-0000-0000-00000000000{number}"), id2, new Guid($"bbbbbbbb-0000-0000-0000-00000000000{number}"),
            new Guid($"cccccccc-0000-0000-0000-00000000000{number}"));
}
