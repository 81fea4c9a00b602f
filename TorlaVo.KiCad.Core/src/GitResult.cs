/*
 * Pairs an integer exit code with a string of output.
 */
namespace TorlaVo.KiCad.Core;

public sealed record GitResult(int ExitCode, string Output);
