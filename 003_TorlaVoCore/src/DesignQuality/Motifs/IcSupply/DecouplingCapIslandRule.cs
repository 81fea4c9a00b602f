using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.DesignQuality.Motifs.IcSupply;

/// <summary>
/// The decoupling capacitors an IC owns on one rail, split into islands: capacitors whose drawn
/// bodies lie within <see cref="IslandGapIu"/> of one another (directly or through a chain) are one
/// island, drawn together and read together.
/// </summary>
internal static class DecouplingCapIslandRule
{
    /// <summary>Largest gap between two capacitor bodies of one island (2.54 mm).</summary>
    public const long IslandGapIu = 25400;

    /// <summary>
    /// Islands of every IC rail with owned capacitors, in the analysis' rail order; within an island
    /// the capacitors keep their ownership order (nearest first).
    /// </summary>
    public static IEnumerable<(IcRail rail, List<OwnedCap> island)> Islands(IcSupplyAnalysis analysis, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        ArgumentNullException.ThrowIfNull(context);
        foreach (IcRail rail in analysis.Rails.Where(r => r.Caps.Count > 0))
        {
            List<Box2L> boxes = rail.Caps.Select(c => context.Geometry.SymbolGraphicalBodyBox(c.Cap.Symbol)).ToList();
            int[] parent = Enumerable.Range(0, boxes.Count).ToArray();
            int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
            for (int i = 0; i < boxes.Count; i++)
            {
                for (int j = i + 1; j < boxes.Count; j++)
                {
                    if (boxes[i].Inflate(IslandGapIu).IntersectsWith(boxes[j])) parent[Find(j)] = Find(i);
                }
            }

            foreach (var island in Enumerable.Range(0, boxes.Count).GroupBy(Find))
            {
                yield return (rail, island.Select(i => rail.Caps[i]).ToList());
            }
        }
    }
}
