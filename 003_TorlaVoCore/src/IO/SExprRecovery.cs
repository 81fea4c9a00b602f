namespace TorlaVo.Core.IO;

/// <summary>
/// A repair the s-expression parser made to read malformed text (a missing or stray parenthesis,
/// an unterminated string).
/// </summary>
public sealed record SExprRecovery(int Line, string Message);
