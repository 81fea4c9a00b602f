namespace TorlaVo.KiCad.Core;

/// <summary>
/// A component hit from a library search — just enough to draw a result row.
/// </summary>
/// <param name="Handle">Opaque key identifying the component.</param>
/// <param name="Name">Device name.</param>
/// <param name="LibraryName">Owning library.</param>
/// <param name="Kind">Kind of library item.</param>
/// <param name="SourceId">Wire-format source id.</param>
/// <param name="Release">Release of the component, when known.</param>
/// <param name="PinCount">Symbol pin count, when the result carries one.</param>
/// <param name="PadCount">Footprint pad count, when the result carries one.</param>
/// <param name="SizeBytes">Size in bytes.</param>
public sealed record LibraryComponent(
    string Handle,
    string Name,
    string LibraryName,
    string Kind,
    string SourceId,
    string? Release,
    int? PinCount,
    int? PadCount,
    long SizeBytes)
{
    /// <summary>
    /// Overrides the default record ToString so a result row shows only these four fields. A null
    /// Release prints as nothing, which leaves the last separator trailing at the end.
    /// </summary>
    public override string ToString() =>
        $"{Name}   ·   {LibraryName}   ·   {Kind}   ·   {Release}";
}
