/*
 * Declares the verification outcome and issue codes for qualified routing verification. The codes
 * span hash and census checks against generation, source board validity, physical closure and
 * verifier failure.
 */
using System.Security.Cryptography;

namespace TorlaVo.AI.Ir.Routing;

internal enum QualifiedRoutingVerificationOutcome
{
    Completed,
    Indeterminate
}

internal enum QualifiedRoutingVerificationIssueCode
{
    ProblemHashMismatch,
    SourcePcbHashMismatch,
    GenerationProblemHashMismatch,
    GenerationSourcePcbHashMismatch,
    GenerationCandidateSetHashMismatch,
    GenerationCandidateCensusMismatch,
    SourcePcbInvalid,
    SourcePcbRecoveryRequired,
    SourceBindingInvalid,
    PhysicalClosureInvalid,
    VerifierFailure
}
