/*
 * Checks how setup and package ids and versions print, order, compare and serialize. The tests use
 * the Bare handlers' comparers and the version types directly, with no repository or file access.
 * Setup builds a SetupId from its parts, so the theories can vary the generation, bit width,
 * patch, hotfix, build and annotation. Other tests cover package key ordering and equality,
 * SemanticVersion release labels, the Newtonsoft converter and VersionRange bounds.
 */
using Deployment.Installation.Package;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using Newtonsoft.Json;

namespace ELREVIA.Tests.Deployment;

public class IdsAndVersionsTests
{
    /// <summary>
    /// The product is fixed to ELREVIA, and the id is returned as the generic ArtifactId, which
    /// ArtifactIdEqualityComparer takes.
    /// </summary>
    private static ArtifactId<SetupKey, SetupVersion> Setup(string generation, int bit, int patch, int hotfix, int build, string? annotation = null) =>
        new SetupId(new SetupKey { Product = "ELREVIA", Bit = bit, Generation = generation },
            new SetupVersion { Patch = patch, Hotfix = hotfix, Build = build, Annotation = annotation });

    // The display form is what the installer's SetupIdParser reads back (year and "a.b SPn" generations).
    [Theory]
    [InlineData("2024", 64, 1, 2, 5, "Beta 2", "ELREVIA 64 2024.1.2 Build 5 Beta 2")]
    [InlineData("2024", 32, 0, 0, 0, null, "ELREVIA 2024.0.0 Build 0 ")]
    [InlineData("3.5 SP18", 64, 3, 4, 123, null, "ELREVIA 64 3.5.18.34 Build 123 ")]
    public void SetupIdPrintsItsDisplayForm(string generation, int bit, int patch, int hotfix, int build, string? annotation, string expected)
    {
        // For example, generation "3.5 SP18" with patch 3 and hotfix 4 prints as 3.5.18.34. A
        // 32-bit key leaves out the bit, and a missing annotation leaves a trailing space after
        // the build number.
        Assert.Equal(expected, Setup(generation, bit, patch, hotfix, build, annotation).ToString());
    }

    [Fact]
    public void SetupVersionsOrderByPatchHotfixBuildAnnotation()
    {
        var ids = new[] { Setup("2024", 64, 1, 0, 9), Setup("2024", 64, 1, 2, 1), Setup("2024", 64, 0, 9, 9), Setup("2024", 64, 1, 2, 1, "RC") };

        // In descending order, the annotated 1.2.1 RC sorts above plain 1.2.1, followed by 1.0.9
        // and then 0.9.9.
        Assert.Equal(new[] { ids[3], ids[1], ids[0], ids[2] }, ids.OrderByDescending(id => id.Version));
        Assert.True(ids[2].Version < ids[0].Version && ids[1].Version > ids[0].Version);
        // Two versions built separately from the same parts compare as 0, so the comparer goes by
        // value, not by reference.
        Assert.Equal(0, SetupHandler.Bare.VersionComparer.Compare(Setup("2024", 64, 1, 0, 9).Version, ids[0].Version));
    }

    [Fact]
    public void SetupKeysCompareByProductBitAndNumericGeneration()
    {
        var comparer = SetupHandler.Bare.KeyComparer;
        SetupKey Key(string generation, int bit = 64) => new() { Product = "ELREVIA", Bit = bit, Generation = generation };

        // The SP number compares as a number, so SP9 comes before SP18 even though text order
        // would put "SP1..." first. "3.5 SP18" comes before "2024", and at the same generation
        // 32-bit comes before 64-bit.
        Assert.True(comparer.Compare(Key("3.5 SP9"), Key("3.5 SP18")) < 0);
        Assert.True(comparer.Compare(Key("3.5 SP18"), Key("2024")) < 0);
        Assert.True(comparer.Compare(Key("2024", 32), Key("2024")) < 0);
        Assert.Equal(0, comparer.Compare(Key("2024"), Key("2024")));
        Assert.True(new ArtifactIdEqualityComparer<SetupKey, SetupVersion>(SetupHandler.Bare).Equals(Setup("2024", 64, 1, 2, 3), Setup("2024", 64, 1, 2, 3)));
    }

    [Fact]
    public void SetupIdSnapshotRoundTripsThroughSystemTextJson()
    {
        var id = Setup("3.5 SP18", 64, 3, 4, 123, "Beta");

        // Comparing the printed forms checks that the generation, the version parts and the
        // annotation all survive the System.Text.Json round trip.
        var json = System.Text.Json.JsonSerializer.Serialize(SetupIdSnapshot.FromId(id));
        var back = System.Text.Json.JsonSerializer.Deserialize<SetupIdSnapshot>(json)!.CreateId();

        Assert.Equal(id.ToString(), back.ToString());
    }

    [Fact]
    public void PackageIdsCompareByGuidThenId2AndPrintAsTheCliParsesThem()
    {
        var guid = new Guid("3328F7BD-A81C-4F41-8EE9-4D5A588A4882");
        var keys = new[]
        {
            new PackageKey { Id = guid, Id2 = "b" }, new PackageKey { Id2 = "z" }, new PackageKey { Id = guid, Id2 = "a" }, new PackageKey { Id = guid },
        };
        var handler = PackageHandler.Bare;

        // A key with no Id sorts first, then keys sort by Id. Under the same Id, a missing Id2
        // comes before "a", which comes before "b".
        Assert.Equal(new[] { keys[1], keys[3], keys[2], keys[0] }, keys.OrderBy(k => k, handler.KeyComparer));
        // The key comparer goes by Id and Id2, so a freshly built key equal to keys[2] collapses
        // into the one entry.
        var set = new HashSet<PackageKey>(new KeyEqualityComparer<PackageKey, SemanticVersion>(handler)) { keys[2], new PackageKey { Id = guid, Id2 = "a" } };
        Assert.Single(set);
        Assert.True(new ArtifactIdEqualityComparer<PackageKey, SemanticVersion>(handler)
            .Equals(new PackageId(keys[3], new SemanticVersion("4.6.0")), new PackageId(new PackageKey { Id = guid }, new SemanticVersion("4.6.0.0"))));
        // The printed form is the lower-case Id, a semicolon, Id2, a space and the version. A key
        // with only Id2 prints just that Id2.
        Assert.Equal("3328f7bd-a81c-4f41-8ee9-4d5a588a4882;a 3.5.20.10", new PackageId(keys[2], new SemanticVersion("3.5.20.10")).ToString());
        Assert.Equal("z", keys[1].ToString());
    }

    [Theory]
    [InlineData("1.0.0-alpha", "1.0.0-beta.2")]
    [InlineData("1.0.0-beta.2", "1.0.0-beta.10")]
    [InlineData("1.0.0-rc.1", "1.0.0")]
    [InlineData("1.0.0", "1.0.0.1")]
    [InlineData("3.5.19.30", "3.5.20.10")]
    public void SemanticVersionsWithReleaseLabelsOrder(string lower, string higher)
    {
        var (a, b) = (new SemanticVersion(lower), new SemanticVersion(higher));

        // In order: prerelease sorts below release, numeric label parts compare as numbers (beta.2
        // < beta.10), and a fourth component outranks its absence.
        Assert.True(a < b && b > a);
        Assert.True(SemanticVersionComparer.Instance.Compare(a, b) < 0);
        // Min uses the type's default comparison, so the operators, the shared comparer and Min
        // must all agree.
        Assert.Same(a, new[] { b, a }.Min());
    }

    [Fact]
    public void SemanticVersionConverterWritesAStringAndKeepsMetadata()
    {
        var settings = new JsonSerializerSettings { Converters = { new SemanticVersionConverter() } };

        // The null element is written as JSON null and read back as null. The metadata after "+"
        // survives the round trip.
        var json = JsonConvert.SerializeObject(new[] { new SemanticVersion("1.2.0.4-rc.1+build7"), null }, settings);
        var back = JsonConvert.DeserializeObject<SemanticVersion?[]>(json, settings)!;

        Assert.Equal("[\"1.2.0.4-rc.1+build7\",null]", json);
        Assert.Equal("build7", back[0]!.Metadata);
        Assert.Null(back[1]);
    }

    [Theory]
    [InlineData("1.0", "2.0", "1.0", true)]
    [InlineData("1.0", "2.0", "2.0.0.0", true)]
    [InlineData("1.0", "2.0", "2.0.1", false)]
    [InlineData(null, "2.0", "0.1", true)]
    [InlineData("1.0", null, "0.9", false)]
    public void VersionRangeIsInclusiveAndOpenWhereNull(string? minimum, string? maximum, string version, bool contained)
    {
        var range = new VersionRange<SemanticVersion>(minimum is null ? null : new SemanticVersion(minimum),
            maximum is null ? null : new SemanticVersion(maximum), SemanticVersionComparer.Instance);

        Assert.Equal(contained, range.Contains(new SemanticVersion(version)));
    }
}
