/*
 * Runs the command-line program's Main inside the test process and checks its exit code and what
 * it writes to the console. CliProgram.RunAsync swaps HOME, XDG_CONFIG_HOME and both console
 * writers for a fresh temporary home and string buffers, runs Main, and then restores all of them.
 * That state belongs to the whole process, so the collection turns off parallel runs, and each
 * test class that calls RunAsync joins the same collection. ProgramTests checks the help text
 * against the known command switches and checks that unknown tokens fail.
 */
using ELREVIA.ValreFen.CLI;

namespace ELREVIA.Tests.Cli;

/// <summary>
/// Program.Main uses the process's HOME and console, so these tests run alone.
/// </summary>
[CollectionDefinition(nameof(CliProgram), DisableParallelization = true)]
public sealed class CliProgram
{
    /// <summary>
    /// Returns the exit code together with everything written to standard output and standard error
    /// during the call. The temporary home is deleted in the finally block, so anything Main saved
    /// under it is gone once the call returns.
    /// </summary>
    public static async Task<(int Code, string Out, string Error)> RunAsync(params string[] args)
    {
        var home = Directory.CreateTempSubdirectory("cli-home").FullName;
        var (oldHome, oldXdg) = (Environment.GetEnvironmentVariable("HOME"), Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"));
        var (oldOut, oldError) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Environment.SetEnvironmentVariable("HOME", home);
        // Clearing XDG_CONFIG_HOME keeps a value set outside the test from reaching the run, so
        // only the temporary HOME is set.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var code = await Program.Main(args);
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            // These run even when Main throws, and before the home folder is deleted, so later
            // tests get the real console and environment back.
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            Environment.SetEnvironmentVariable("HOME", oldHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldXdg);
            Directory.Delete(home, true);
        }
    }
}

[Collection(nameof(CliProgram))]
public sealed class ProgramTests
{
    /// <summary>
    /// These are the 28 switches the help text must name, matched exactly and case-sensitively by
    /// string[].Contains.
    /// </summary>
    private static readonly string[] Commands =
    [
        "--addSandbox", "--canCreateInstallation", "--createEventLogSource", "--createFixedInstallation", "--createInstallation",
        "--createInstallationFromFile", "--createSandboxFromInstallation", "--createSandboxFromProductId", "--createSuitableInstallation",
        "--discoverAddOns", "--discoverAddOnUpdates", "--discoverSetups", "--discoverSetupUpdates", "--downloadAddOn", "--getAddOn",
        "--getAddOns", "--getInstallation", "--getInstallations", "--installAddOn", "--installAddOnFromFile", "--installAddOns",
        "--removeAllInstallations", "--removeInstallation", "--removeSandbox", "--searchInstallation", "--selfUpdate",
        "--startInstallation", "--uninstallAddOn"
    ];

    [Fact]
    public async Task HelpListsAll28Commands()
    {
        var (code, output, _) = await CliProgram.RunAsync("--help");

        Assert.Equal(0, code);
        // Takes the first space-separated word of each trimmed help line, keeps only words found
        // in Commands, and drops repeats. For example, the line "  --getAddOn  Gets one add-on"
        // yields "--getAddOn". Only 28 distinct matches pass, so a command left out of the help
        // fails the test.
        var listed = output.Split('\n').Select(l => l.Trim().Split(' ')[0]).Where(Commands.Contains).Distinct().ToList();
        Assert.Equal(28, listed.Count);
    }

    [Theory]
    [InlineData("--getInstallations", "--bogus")]
    [InlineData("--noSuchCommand")]
    public async Task UnknownTokensFailWithAMessageOnStandardError(params string[] args)
    {
        var (code, _, error) = await CliProgram.RunAsync(args);

        Assert.NotEqual(0, code);
        // In both cases the unknown token is the last argument: "--bogus" after a valid command,
        // or "--noSuchCommand" on its own. The error text must name it.
        Assert.Contains(args[^1], error);
    }
}
