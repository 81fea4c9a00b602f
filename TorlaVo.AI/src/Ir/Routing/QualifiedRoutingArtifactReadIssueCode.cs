/*
 * Declares the issue codes for reading a qualified routing artifact, from reference and byte-hash
 * checks through document validity to bindings against source, plan, nets and constraints.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaVo.AI.Ir.Routing;

internal enum QualifiedRoutingArtifactReadIssueCode
{
    ArtifactReferenceInvalid,
    ArtifactReferenceBindingMismatch,
    ExactBytesHashMismatch,
    DocumentInvalidOrNonCanonical,
    BodySealMismatch,
    UnsupportedSchema,
    PackageMismatch,
    SourceRevisionMismatch,
    SourceBoardMismatch,
    BoardPlanMismatch,
    RoutingIntentMismatch,
    PlanBindingMismatch,
    AffectedNetCensusMismatch,
    DependencyBindingMismatch,
    ConstraintClosureMismatch
}
