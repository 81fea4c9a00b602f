using TorlaVo.Core.Model;

namespace TorlaVo.Core.DesignQuality.Motifs.IcSupply;

/// <summary>1 cap が、この IC のどの pin を所有しているか。
/// DistanceIu はその pin からの距離 (10000 IU = 1 mm)。</summary>
internal sealed record OwnedCap(SupplyCap Cap, NetPinRef OwnPin, long DistanceIu)
{
    /// <summary>距離 (mm)。</summary>
    public double DistanceMm => DistanceIu / 10000.0;

    /// <summary>順位付け用の key。mm 単位の距離を小数 2 桁に丸めたもの。</summary>
    public decimal DistanceRankKey => Math.Round(DistanceIu / 10000m, 2, MidpointRounding.AwayFromZero);
}
