/*
 * Wraps StableDesignId in four distinct record-struct types, so report, finding, evidence-record
 * and gate-decision identities cannot be swapped for one another at compile time. Each type is
 * bound to DesignTokenJsonConverter and implements the static IDesignToken.ParseToken by parsing a
 * StableDesignId. Each takes IsKnown and ToString from the wrapped value. The first three also
 * offer Derive, which builds a package-scoped ID from the package, a private kind string and a
 * creation key.
 */
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Verification;

/// <summary>Stable identity of a verification report (kind "verification-report").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<VerificationReportId>))]
public readonly record struct VerificationReportId(StableDesignId Value) : IDesignToken<VerificationReportId>
{
    /// <summary>
    /// This kind text goes into StableIdDerivation.Derive together with the package scope and key.
    /// </summary>
    private const string IdKind = "verification-report";

    public bool IsKnown => Value.IsKnown;

    public static VerificationReportId Derive(PackageId packageId, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, IdentityScope.ForPackage(packageId), key));

    /// <summary>
    /// As an explicit static interface member, this is reachable only through the IDesignToken
    /// generic constraint, for example from the converter. Parse failures come from
    /// StableDesignId.Parse.
    /// </summary>
    static VerificationReportId IDesignToken<VerificationReportId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    /// <summary>
    /// The text form is the wrapped ID's own, which is the form ParseToken reads back.
    /// </summary>
    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a verification finding (kind "verification-finding").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<VerificationFindingId>))]
public readonly record struct VerificationFindingId(StableDesignId Value) : IDesignToken<VerificationFindingId>
{
    private const string IdKind = "verification-finding";

    public bool IsKnown => Value.IsKnown;

    public static VerificationFindingId Derive(PackageId packageId, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, IdentityScope.ForPackage(packageId), key));

    static VerificationFindingId IDesignToken<VerificationFindingId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of an evidence record (kind "evidence-record").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<EvidenceRecordId>))]
public readonly record struct EvidenceRecordId(StableDesignId Value) : IDesignToken<EvidenceRecordId>
{
    private const string IdKind = "evidence-record";

    public bool IsKnown => Value.IsKnown;

    public static EvidenceRecordId Derive(PackageId packageId, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, IdentityScope.ForPackage(packageId), key));

    static EvidenceRecordId IDesignToken<EvidenceRecordId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a gate decision (kind "gate-decision").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<GateDecisionId>))]
public readonly record struct GateDecisionId(StableDesignId Value) : IDesignToken<GateDecisionId>
{
    /// <summary>
    /// GateDecision's constructor uses this to refuse a decision whose ID is not known.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    static GateDecisionId IDesignToken<GateDecisionId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}
