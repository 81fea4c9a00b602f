/*
 * Gives artifact-set hashes their own token type around an ArtifactHash. Parsing and text both
 * reuse ArtifactHash, so the same sha256 rules apply.
 */
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Artifacts;

/// <summary>Canonical hash of a set of artifact references.</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<ArtifactSetHash>))]
public readonly record struct ArtifactSetHash(ArtifactHash Value) : IDesignToken<ArtifactSetHash>
{
    /// <summary>
    /// This is false whenever the wrapped hash is the default.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    static ArtifactSetHash IDesignToken<ArtifactSetHash>.ParseToken(string text) => new(ArtifactHash.Parse(text));

    public override string ToString() => Value.ToString();
}
