/*
 * Holds five hash tokens, each wrapping an ArtifactHash. Each is its own type, so a revision hash
 * cannot be passed where a state hash is expected. Each passes IsKnown and ToString through to the
 * wrapped hash. DesignTokenJsonConverter writes a token whose IsKnown is false as JSON null and a
 * known one as its text, and it reads text through ParseToken. Only DesignRevisionHash also has a
 * public Parse.
 */
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Core.Design.Serialization;

/// <summary>Hash identifying one exact design revision (see <see cref="DesignRevisionHasher"/>).</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRevisionHash>))]
public readonly record struct DesignRevisionHash(ArtifactHash Value) : IDesignToken<DesignRevisionHash>
{
    /// <summary>
    /// This comes from the wrapped hash. The converter writes null when it is false, and
    /// DesignRevisionHasher's Verify methods reject an expected hash for which it is false.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    public static DesignRevisionHash Parse(string text) => new(ArtifactHash.Parse(text));

    /// <summary>
    /// This is an explicit interface implementation, so the converter can parse through the static
    /// abstract member while callers use Parse. Both end in ArtifactHash.Parse.
    /// </summary>
    static DesignRevisionHash IDesignToken<DesignRevisionHash>.ParseToken(string text) => Parse(text);

    public override string ToString() => Value.ToString();
}

/// <summary>Canonical hash of the current state of one design object, used by preconditions.</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<StateHash>))]
public readonly record struct StateHash(ArtifactHash Value) : IDesignToken<StateHash>
{
    public bool IsKnown => Value.IsKnown;

    /// <summary>
    /// This can only be reached through the interface, so StateHash text is parsed by the JSON
    /// converter and there is no public method for it.
    /// </summary>
    static StateHash IDesignToken<StateHash>.ParseToken(string text) => new(ArtifactHash.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Canonical hash of a change proposal.</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<ProposalHash>))]
public readonly record struct ProposalHash(ArtifactHash Value) : IDesignToken<ProposalHash>
{
    public bool IsKnown => Value.IsKnown;

    static ProposalHash IDesignToken<ProposalHash>.ParseToken(string text) => new(ArtifactHash.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Canonical hash of one verification evidence record.</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<EvidenceRecordHash>))]
public readonly record struct EvidenceRecordHash(ArtifactHash Value) : IDesignToken<EvidenceRecordHash>
{
    public bool IsKnown => Value.IsKnown;

    static EvidenceRecordHash IDesignToken<EvidenceRecordHash>.ParseToken(string text) => new(ArtifactHash.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Canonical hash of a sealed design change set (see <see cref="Changes.DesignChangeSetHasher"/>).</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignChangeSetHash>))]
public readonly record struct DesignChangeSetHash(ArtifactHash Value) : IDesignToken<DesignChangeSetHash>
{
    public bool IsKnown => Value.IsKnown;

    static DesignChangeSetHash IDesignToken<DesignChangeSetHash>.ParseToken(string text) => new(ArtifactHash.Parse(text));

    public override string ToString() => Value.ToString();
}
