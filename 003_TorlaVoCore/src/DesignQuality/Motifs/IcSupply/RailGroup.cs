/*
 * Collects the IcRail occurrences that share one rail and cap set, in attach order.
 */
namespace TorlaVo.Core.DesignQuality.Motifs.IcSupply;

/// <summary>同じ rail / caps を共有する occurrence 群。先頭に登録された occurrence が代表。</summary>
internal sealed class RailGroup(
    SupplyNet rail,
    IReadOnlyList<SupplyCap> caps,
    IReadOnlyList<SupplyCap> sourceSideCaps)
{
    private readonly List<IcRail> _ics = [];

    public SupplyNet Rail { get; } = rail;
    public IReadOnlyList<SupplyCap> Caps { get; } = caps;

    public IReadOnlyList<SupplyCap> SourceSideCaps { get; } = sourceSideCaps;
    public IReadOnlyList<IcRail> Ics => _ics;
    /// <summary>
    /// This throws if it is read before any Attach call, because the list starts empty.
    /// </summary>
    public IcRail Representative => _ics[0];

    internal void Attach(IcRail occurrence) => _ics.Add(occurrence);
}
