/*
 * Immutable result of one policy check: its rule, finding code, blocking flag and message.
 */
namespace TorlaVo.KiCad.Core;

public sealed record LibraryPolicyFinding(
    LibraryPolicyRule Rule,
    LibraryPolicyFindingCode Code,
    bool IsBlocking,
    string Message);
