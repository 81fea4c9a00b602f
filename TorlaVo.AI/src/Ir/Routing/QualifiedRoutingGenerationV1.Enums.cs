/*
 * Declares a two-way generation outcome and the issue codes for qualified routing generation,
 * covering hash, source, router and geometry failures.
 */
using System.Security.Cryptography;

namespace TorlaVo.AI.Ir.Routing;

internal enum QualifiedRoutingGenerationOutcome
{
    Completed,
    Indeterminate
}

internal enum QualifiedRoutingGenerationIssueCode
{
    ProblemHashMismatch,
    SourcePcbHashMismatch,
    SourcePcbInvalid,
    SourcePcbRecoveryRequired,
    SourceBindingInvalid,
    RouterBindingInvalid,
    RouterFailure,
    SourceMutationDetected,
    GeneratedGeometryInvalid
}
