/*
 * Declares the plan finalization outcome, where NoHardPass stands apart from Indeterminate, and
 * its three issue codes.
 */
using System.Security.Cryptography;

namespace TorlaVo.AI.Ir.Routing;

internal enum QualifiedRoutingPlanFinalizationOutcome
{
    Finalized,
    NoHardPass,
    Indeterminate
}

internal enum QualifiedRoutingPlanFinalizationIssueCode
{
    SearchLineageInvalid,
    SelectedCandidateMissing,
    PlanConstructionFailed
}
