using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Routing.Intent;

namespace TorlaVo.Core.Routing.Strategy;

/// <summary>
/// A validated autoroute plan: the hard nets' codes in routing order, the track width of every
/// net, the copper layers the board enables, and what was done with each intent item.
/// </summary>
public sealed record AutoroutePlan(
    IReadOnlyList<int> HardNetCodes,
    IReadOnlyDictionary<int, long> TrackWidthsNm,
    long DefaultTrackWidthNm,
    LayerSet CopperLayers,
    IReadOnlyList<IntentItemDisposition> IntentDispositions);
