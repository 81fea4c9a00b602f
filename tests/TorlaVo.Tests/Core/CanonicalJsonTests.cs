/*
 * Checks the canonical form and hashes of CanonicalDesignJson, and the parsing of ArtifactHash.
 * Canonical serialization sorts object members and drops whitespace, and a collection's
 * CanonicalCollection attribute decides whether its order counts. ArtifactHash text is an
 * algorithm prefix followed by a lower-case hex digest, and any other form is refused.
 */
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using Xunit;

namespace TorlaVo.Tests.Core;

public class CanonicalJsonTests
{
    /// <summary>
    /// Rows is a set keyed by reference, so reordering rows leaves the hash unchanged; Steps is
    /// ordered, so swapping steps changes it.
    /// </summary>
    private sealed record Census(
        string Board,
        [property: CanonicalCollection(CanonicalCollectionSemantics.SemanticSet, "reference")] IReadOnlyList<Row> Rows,
        [property: CanonicalCollection(CanonicalCollectionSemantics.Ordered)] IReadOnlyList<string> Steps);

    private sealed record Row(string Reference, int Count);

    [Fact]
    public void Canonical_hash_ignores_member_and_set_order_but_not_ordered_lists()
    {
        var left = JsonDocument.Parse("{\"b\":{\"y\":2,\"x\":[1,2]},\"a\":\"v\"}").RootElement;
        var right = JsonDocument.Parse("{ \"a\": \"v\", \"b\": { \"x\": [1, 2], \"y\": 2 } }").RootElement;
        // Members come out sorted by name at every level with no whitespace, while array items
        // keep their given order.
        Assert.Equal("{\"a\":\"v\",\"b\":{\"x\":[1,2],\"y\":2}}", CanonicalDesignJson.Serialize(left));
        Assert.Equal(CanonicalDesignJson.ComputeHash(left), CanonicalDesignJson.ComputeHash(right));

        var census = new Census("main", [new("R2", 1), new("C1", 3)], ["place", "route"]);
        var reordered = new Census("main", [new("C1", 3), new("R2", 1)], ["place", "route"]);
        var resequenced = census with { Steps = ["route", "place"] };
        Assert.Equal(CanonicalDesignJson.ComputeHash(census), CanonicalDesignJson.ComputeHash(reordered));
        Assert.NotEqual(CanonicalDesignJson.ComputeHash(census), CanonicalDesignJson.ComputeHash(resequenced));

        // Serializing, reading back and serializing again must produce the same bytes.
        var bytes = CanonicalDesignJson.SerializeToUtf8Bytes(census);
        var back = CanonicalDesignJson.Deserialize<Census>(System.Text.Encoding.UTF8.GetString(bytes));
        Assert.Equal(bytes, CanonicalDesignJson.SerializeToUtf8Bytes(back));
    }

    [Fact]
    public void Artifact_hash_round_trips_its_text_and_refuses_malformed_values()
    {
        var hash = ArtifactHash.Compute("abc"u8.ToArray());
        // The text form is the sha256: prefix followed by 64 lower-case hex digits, and Parse
        // turns it back into an equal value.
        Assert.Equal("sha256:ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", hash.ToString());
        Assert.Equal(hash, ArtifactHash.Parse(hash.ToString()));
        Assert.True(ArtifactHash.TryParse(hash.ToString(), out var parsed) && parsed == hash);

        // Upper-case hex, a short digest and an unknown algorithm are all refused, and the value
        // TryParse leaves behind reports IsKnown as false.
        Assert.False(ArtifactHash.TryParse("sha256:BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", out _));
        Assert.False(ArtifactHash.TryParse("sha256:ba7816bf", out _));
        Assert.False(ArtifactHash.TryParse("md5:900150983cd24fb0d6963f7d28e17f72", out var unknown));
        Assert.False(unknown.IsKnown);
        // Parse reports bad hex as FormatException, and JSON deserialization reports the same case
        // as JsonException.
        Assert.Throws<FormatException>(() => ArtifactHash.Parse("sha256:zz"));
        Assert.Throws<JsonException>(() => CanonicalDesignJson.Deserialize<ArtifactHash>("\"sha256:nothex\""));
    }
}
