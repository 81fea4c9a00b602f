using TorlaVo.Core.Model;

namespace TorlaVo.Core.IO.Import;

/// <summary>A problem met while converting another CAD format, kept beside the imported document.</summary>
public sealed record ImportWarning(string Message, int Line = 0);

/// <summary>
/// A document imported from another CAD format, with the warnings raised while converting it.
/// </summary>
public sealed record ImportResult<T>(T Document, IReadOnlyList<ImportWarning> Warnings);

/// <summary>A board imported from another CAD format, with its conversion warnings.</summary>
public sealed record ImportResult(Board Board, IReadOnlyList<ImportWarning> Warnings);
