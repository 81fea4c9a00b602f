/*
 * Bundles the five publication files for one successor revision with the read-back, verification
 * and DQA-precedence results that qualify it. The constructor rejects null parts and an unknown
 * successor hash, puts each file into a fixed slot after checking its role, and rejects duplicate
 * roles or paths. It also rejects the bundle unless every qualifying result reports success. Any
 * failure throws, so a constructed instance always holds a full, qualified set. The named file
 * properties read Files by slot index.
 */
using System.Collections.Immutable;
using TorlaVo.AI.Design.Verification;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>Complete transactional file set for one qualified placement successor.</summary>
internal sealed class SupportClusterPlacementPublicationBundle
{
    internal SupportClusterPlacementPublicationBundle(
        SupportClusterPlacementAdmissionModel admission,
        DesignRevisionRoot successorRoot,
        DesignRevisionHash successorRevisionHash,
        SupportClusterPlacementPublicationFile placedBoard,
        SupportClusterPlacementPublicationFile placementPlan,
        SupportClusterPlacementPublicationFile successorRevisionRoot,
        SupportClusterPlacementPublicationFile placementEvidence,
        SupportClusterPlacementPublicationFile placementVerificationReport,
        SupportClusterPlacementReadBackInput readBackInput,
        SupportClusterPlacementReadBackResult readBackResult,
        DesignVerificationInput verificationInput,
        VerificationReport verificationReport,
        SupportClusterDqaPrecedenceResult dqaPrecedence)
    {
        Admission = admission ?? throw new ArgumentNullException(nameof(admission));
        SuccessorRoot = successorRoot ?? throw new ArgumentNullException(nameof(successorRoot));
        if (!successorRevisionHash.IsKnown)
        {
            throw new ArgumentException("Publication successor hash must be known.", nameof(successorRevisionHash));
        }
        SuccessorRevisionHash = successorRevisionHash;
        ReadBackInput = readBackInput ?? throw new ArgumentNullException(nameof(readBackInput));
        ReadBackResult = readBackResult ?? throw new ArgumentNullException(nameof(readBackResult));
        VerificationInput = verificationInput ?? throw new ArgumentNullException(nameof(verificationInput));
        VerificationReport = verificationReport ?? throw new ArgumentNullException(nameof(verificationReport));
        DqaPrecedence = dqaPrecedence ?? throw new ArgumentNullException(nameof(dqaPrecedence));

        // Order here defines the slots read by the PlacedBoard through PlacementVerificationReport
        // properties, so reordering these arguments changes what each property returns.
        Files = ImmutableArray.Create(
            RequireRole(placedBoard, SupportClusterPlacementPublicationFileRoles.PlacedBoard),
            RequireRole(placementPlan, SupportClusterPlacementPublicationFileRoles.PlacementPlan),
            RequireRole(successorRevisionRoot, SupportClusterPlacementPublicationFileRoles.SuccessorRevisionRoot),
            RequireRole(placementEvidence, SupportClusterPlacementPublicationFileRoles.PlacementEvidence),
            RequireRole(placementVerificationReport,
                SupportClusterPlacementPublicationFileRoles.PlacementVerificationReport));
        // Paths are compared ignoring case, so two files at "Board.json" and "board.json" count as
        // the same path and the bundle is rejected.
        if (Files.Select(static file => file.Role).Distinct(StringComparer.Ordinal).Count() != Files.Length ||
            Files.Select(static file => file.Artifact.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != Files.Length)
        {
            throw new ArgumentException("Placement publication requires five unique file roles and paths.");
        }
        // Qualification requires a matched read-back and a matched DQA precedence. The report
        // status must be exactly "pass" by ordinal comparison, and the report must be qualifiable
        // with no hard failure.
        if (ReadBackResult.Outcome != SupportClusterPlacementReadBackOutcome.Matched ||
            !string.Equals(VerificationReport.Status, "pass", StringComparison.Ordinal) ||
            !VerificationReport.IsQualifiable ||
            VerificationReport.HasHardFailure ||
            DqaPrecedence.Outcome != SupportClusterDqaPrecedenceOutcome.Matched)
        {
            throw new ArgumentException("Only a fully qualified placement result may form a publication bundle.");
        }
    }

    internal SupportClusterPlacementAdmissionModel Admission { get; }
    internal DesignRevisionRoot SuccessorRoot { get; }
    internal DesignRevisionHash SuccessorRevisionHash { get; }
    internal ImmutableArray<SupportClusterPlacementPublicationFile> Files { get; }
    /// <summary>
    /// Index 0 is valid because the constructor always fills Files with exactly five entries.
    /// </summary>
    internal SupportClusterPlacementPublicationFile PlacedBoard => Files[0];
    internal SupportClusterPlacementPublicationFile PlacementPlan => Files[1];
    internal SupportClusterPlacementPublicationFile SuccessorRevisionRoot => Files[2];
    internal SupportClusterPlacementPublicationFile PlacementEvidence => Files[3];
    internal SupportClusterPlacementPublicationFile PlacementVerificationReport => Files[4];
    internal SupportClusterPlacementReadBackInput ReadBackInput { get; }
    internal SupportClusterPlacementReadBackResult ReadBackResult { get; }
    internal DesignVerificationInput VerificationInput { get; }
    internal VerificationReport VerificationReport { get; }
    internal SupportClusterDqaPrecedenceResult DqaPrecedence { get; }

    /// <summary>
    /// A null file throws ArgumentNullException and a role differing even in case throws
    /// ArgumentException; the same file is returned so the check can be used inline in
    /// ImmutableArray.Create.
    /// </summary>
    private static SupportClusterPlacementPublicationFile RequireRole(
        SupportClusterPlacementPublicationFile file,
        string expectedRole)
    {
        ArgumentNullException.ThrowIfNull(file, nameof(file));
        if (!string.Equals(file.Role, expectedRole, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Expected publication file role '{expectedRole}'.");
        }
        return file;
    }
}
