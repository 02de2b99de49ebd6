/*
 * Checks that DefaultInstallationProvider turns product id strings into ids and prints them back
 * unchanged, and rejects malformed text and foreign product names with different exceptions. It
 * also checks how SetupIdParser splits the version of an older generation, and that the
 * essentials-only counterpart exists from 3.5.21 on and maps back.
 */
using ELREVIA.Installer;
using ELREVIA.Installer.Implementation;
using ELREVIA.Installer.Utils;

namespace ELREVIA.Tests.Installer;

public class ProductIdTests
{
    /// <summary>
    /// These tests pass null for all three constructor arguments, so the members called here work
    /// without them.
    /// </summary>
    private static readonly DefaultInstallationProvider Provider = new(null, null, null);

    [Theory]
    [InlineData("ELREVIA 64 3.5.19.60")]
    [InlineData("ELREVIA 3.5.17.21 Build 305")]
    [InlineData("ELREVIA EO 64 2024.1.2 Build 7 beta")]
    public void DefaultProductIdParsesFromAndPrintsToTheSameString(string text)
    {
        var productId = Provider.Parse(text);

        Assert.Equal(text, productId.ProductIdString());
        // Re-parsing the printed string gives an equal id, so equality covers every part that is
        // printed.
        Assert.Equal(productId, Provider.Parse(productId.ProductIdString()));
    }

    [Fact]
    public void SetupIdParserSplitsPatchAndHotfixOfOlderGenerations()
    {
        var setupId = SetupIdParser.Parse("ELREVIA 64 3.5.19.62 Build 5");

        Assert.Equal(("ELREVIA", "3.5 SP19", 64), (setupId.Key.Product, setupId.Key.Generation, setupId.Key.Bit));
        // The fourth part 62 splits into patch 6 and hotfix 2, and Build 5 becomes Build.
        Assert.Equal((6, 2, 5), (setupId.Version.Patch, setupId.Version.Hotfix, setupId.Version.Build));
    }

    [Theory]
    [InlineData("no product id", typeof(FormatException))]
    [InlineData("Other 64 3.5.19.60", typeof(ArgumentException))]
    public void InvalidProductIdStringsAreRejected(string text, Type exception)
    {
        // Text that cannot be parsed gives FormatException; a well-formed string with another
        // product name gives ArgumentException.
        Assert.Throws(exception, () => Provider.Parse(text));
    }

    [Theory]
    [InlineData("ELREVIA 64 3.5.21.10", "ELREVIA EO 64 3.5.21.10")]
    [InlineData("ELREVIA 64 3.5.19.60", null)]
    public void EssentialsOnlyCounterpartExistsFromGeneration3_5_21(string text, string? essentials)
    {
        var essentialsOnly = Provider.GetEssentialsOnly(Provider.Parse(text));

        Assert.Equal(essentials, essentialsOnly?.ProductIdString());
        // GetDefaultProduct reverses the mapping and returns the original string.
        if (essentialsOnly != null)
            Assert.Equal(text, Provider.GetDefaultProduct(essentialsOnly)?.ProductIdString());
    }
}
