using TorlaVo.AI.Ir.Placement;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

public sealed partial class LocalAdditionComposer
{
    private sealed partial class Composition
    {
        /// <summary>Grid steps a seeded member pin stands off its owner's pin.</summary>
        private const int SeedStandOffSteps = 2;

        // The poses a human would try first for a part its admitted edge ties to an owner: the
        // member pin two grid steps out from each owner pin it maps to, in every orientation that
        // keeps the rest of the part on the far side of that pin (hanging away from the owner
        // rather than back across it). A part with no admitted edge, or whose owner pins are not
        // drawn yet, has no seeds and falls through to the rings.
        private IEnumerable<(Vector2L Position, double Orientation)> Seeds(NewPart part)
        {
            AdmittedEdge? edge = _graph.Admitted.FirstOrDefault(e => e.Edge.Member == part.Reference);
            if (edge is null || !_parts.TryGetValue(part.Reference, out DesignPart? design))
                yield break;
            List<(Vector2L World, string MemberPin)>? targets = OwnerTargets(edge);
            if (targets is null)
                yield break;
            var seen = new HashSet<(Vector2L, double)>();
            foreach ((Vector2L ownerPin, string memberPin) in targets)
            {
                Vector2L outward = OwnerOutward(edge.Edge.Owner, ownerPin);
                Vector2L point = ownerPin + new Vector2L(outward.X * SeedStandOffSteps * 25400L, outward.Y * SeedStandOffSteps * 25400L);
                foreach (double orientation in new double[] { 0, 90, 180, 270 })
                {
                    Vector2L at = Snap(point - _projection!.Geometry.PinPosition(design, memberPin, default, orientation, MirrorDirection.None));
                    Vector2L landed = _projection.Geometry.PinPosition(design, memberPin, at, orientation, MirrorDirection.None);
                    bool away = _projection.Geometry.AllPinPositions(design, at, orientation, MirrorDirection.None)
                        .All(p => (p.X - landed.X) * outward.X + (p.Y - landed.Y) * outward.Y >= 0);
                    if (away && seen.Add((at, orientation)))
                        yield return (at, orientation);
                }
            }
        }
    }
}
