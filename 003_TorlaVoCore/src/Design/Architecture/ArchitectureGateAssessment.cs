/*
 * Holds one gate's outcome for one proposal, validated when it is built. The public constructor
 * always sets the deterministic-gate flag to false, so assessments built through it are never
 * authoritative. Only the internal CreateVerified sets the flag, and it throws unless the result
 * is authoritative. IsAuthoritative ties the verifier to the catalog entry for the gate kind, the
 * evidence producer to the verifier, and the evidence inputs to the proposal hash. The evaluator
 * reports non-authoritative assessments as GateAssessmentInvalid.
 */
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Core.Design.Architecture;

/// <summary>
/// Typed result of one independently verified architecture gate.
/// </summary>
public sealed record ArchitectureGateAssessment
{
    /// <summary>
    /// Any caller can build an assessment this way, but it is marked as not issued by a
    /// deterministic gate.
    /// </summary>
    public ArchitectureGateAssessment(
        string proposalId,
        ArtifactHash proposalHash,
        ArchitectureGateKind gateKind,
        ArchitectureGateOutcome outcome,
        string verifierId,
        string verifierVersion,
        ArtifactRef evidenceArtifact)
        : this(
            proposalId,
            proposalHash,
            gateKind,
            outcome,
            verifierId,
            verifierVersion,
            evidenceArtifact,
            false)
    {
    }

    private ArchitectureGateAssessment(
        string proposalId,
        ArtifactHash proposalHash,
        ArchitectureGateKind gateKind,
        ArchitectureGateOutcome outcome,
        string verifierId,
        string verifierVersion,
        ArtifactRef evidenceArtifact,
        bool issuedByDeterministicGate)
    {
        // Text fields go through the shared guard with a limit of 128.
        ProposalId = ArchitectureContractGuards.RequireText(proposalId, nameof(proposalId), 128);
        // An unknown proposal hash is refused because the evaluator binds assessments to proposals
        // by exact hash.
        if (!proposalHash.IsKnown)
        {
            throw new ArgumentException(
                "Gate assessment requires an exact proposal hash.",
                nameof(proposalHash));
        }

        // Enum.IsDefined rejects integers cast to the enum that name no member, such as
        // (ArchitectureGateKind)999.
        if (!Enum.IsDefined(gateKind))
        {
            throw new ArgumentOutOfRangeException(nameof(gateKind), "Architecture gate kind is not supported.");
        }

        if (!Enum.IsDefined(outcome))
        {
            throw new ArgumentOutOfRangeException(nameof(outcome), "Architecture gate outcome is not supported.");
        }

        ProposalHash = proposalHash;
        GateKind = gateKind;
        Outcome = outcome;
        VerifierId = ArchitectureContractGuards.RequireText(verifierId, nameof(verifierId), 128);
        VerifierVersion = ArchitectureContractGuards.RequireText(
            verifierVersion,
            nameof(verifierVersion),
            128);
        // A null evidence artifact throws here; the checks below then read its producer fields and
        // input hashes without null checks.
        EvidenceArtifact = evidenceArtifact ??
                           throw new ArgumentNullException(nameof(evidenceArtifact));
        _issuedByDeterministicGate = issuedByDeterministicGate;
    }

    /// <summary>
    /// This flag is set only through the private constructor and is the first condition of
    /// IsAuthoritative.
    /// </summary>
    private readonly bool _issuedByDeterministicGate;

    /// <summary>
    /// This value is derived from the other fields on every read and is left out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsAuthoritative =>
        _issuedByDeterministicGate &&
        string.Equals(
            VerifierId,
            ArchitectureGateCatalog.VerifierId(GateKind),
            StringComparison.Ordinal) &&
        string.Equals(
            VerifierVersion,
            ArchitectureGateCatalog.VerifierVersion(GateKind),
            StringComparison.Ordinal) &&
        string.Equals(
            EvidenceArtifact.ProducerId,
            VerifierId,
            StringComparison.Ordinal) &&
        string.Equals(
            EvidenceArtifact.ProducerVersion,
            VerifierVersion,
            StringComparison.Ordinal) &&
        EvidenceArtifact.InputHashes.Contains(ProposalHash);

    /// <summary>
    /// This is the only path that sets the flag to true, and it returns only assessments that pass
    /// IsAuthoritative.
    /// </summary>
    internal static ArchitectureGateAssessment CreateVerified(
        string proposalId,
        ArtifactHash proposalHash,
        ArchitectureGateKind gateKind,
        ArchitectureGateOutcome outcome,
        string verifierId,
        string verifierVersion,
        ArtifactRef evidenceArtifact)
    {
        var assessment = new ArchitectureGateAssessment(
            proposalId,
            proposalHash,
            gateKind,
            outcome,
            verifierId,
            verifierVersion,
            evidenceArtifact,
            true);
        // Evidence from the wrong producer, a verifier version the catalog does not name, or
        // inputs that lack the proposal hash all throw here.
        if (!assessment.IsAuthoritative)
        {
            throw new ArgumentException(
                "Verified gate evidence must bind the closed verifier and exact proposal hash.",
                nameof(evidenceArtifact));
        }

        return assessment;
    }

    public string ProposalId { get; }

    public ArtifactHash ProposalHash { get; }

    public ArchitectureGateKind GateKind { get; }

    public ArchitectureGateOutcome Outcome { get; }

    public string VerifierId { get; }

    public string VerifierVersion { get; }

    public ArtifactRef EvidenceArtifact { get; }
}
