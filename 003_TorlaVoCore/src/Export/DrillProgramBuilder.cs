/*
 * Turns a board's pad drills and vias into a DrillProgram, or into the list of reasons it cannot.
 * EvaluateStrict first settles the origin. It then sends each PTH or NPTH pad drill and each via
 * through MakeHit, which checks size and grid and either returns a hit or records an issue. Each
 * accepted hit is tagged with the file suffix, plating, process and layer span it belongs to. Only
 * when no issue was collected does BuildFile group the tagged hits into files and numbered tools.
 * Issues are gathered across the whole board, not just up to the first one.
 */
using System.Collections.Immutable;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Export;

/// <summary>
/// Reasons a board yields no program; EvaluateStrict reports every one it meets across all pads and
/// vias in one pass.
/// </summary>
public enum DrillProgramIssueCode
{
    OriginUnavailable,
    DrillSizeInvalid,
    ViaSpanInvalid,
    CoordinateOffGrid,
}

public sealed record DrillProgramIssue(DrillProgramIssueCode Code, string Message);

public sealed record DrillProgramQualification(DrillProgram? Program, IReadOnlyList<DrillProgramIssue> Issues)
{
    /// <summary>
    /// EvaluateStrict returns either a program with an empty issue list or a null program with at
    /// least one issue, so this is true exactly in the first case.
    /// </summary>
    public bool IsQualified => Program is not null && Issues.Count == 0;
}

/// <summary>
/// Collects every pad drill and via of a board into its drill program: plated through holes (pads
/// and through vias) in "PTH", non-plated pad holes in "NPTH", and each blind, buried or micro via
/// span in its own file named by its layers. Tools are numbered per file by diameter (component
/// holes before vias at one diameter); hits keep board order within a tool. Strict: every size and
/// coordinate must sit on the 1 µm grid the three-decimal Excellon format can carry.
/// </summary>
public static class DrillProgramBuilder
{
    /// <summary>
    /// Three-decimal millimetre coordinates resolve 1 µm, which is 1_000 nm; MakeHit rejects any
    /// size, position or slot offset that is not a multiple of it.
    /// </summary>
    private const long GridNm = 1_000;

    public static DrillProgramQualification EvaluateStrict(Board board, QualifiedPhysicalStackup stackup, bool useDrillPlaceFileOrigin)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(stackup);
        var issues = new List<DrillProgramIssue>();
        // Without the aux-axis origin the program keeps (0,0), so exported coordinates stay plain
        // board coordinates.
        Vector2L origin = default;
        if (useDrillPlaceFileOrigin)
        {
            if (board.Setup.AuxAxisOrigin is { } aux) origin = aux;
            else issues.Add(new(DrillProgramIssueCode.OriginUnavailable, "The drill/place file origin is selected but the board defines none."));
        }

        // The first and last copper layers bound the through-hole files; a stackup with no copper
        // layer makes these indexes throw.
        LayerId front = stackup.CopperLayers[0], back = stackup.CopperLayers[^1];
        var hits = new List<(string Suffix, DrillProgramPlating Plating, DrillProgramProcess Process, LayerId Start, LayerId End, DrillProgramHit Hit)>();
        foreach (var footprint in board.Footprints)
        {
            foreach (var pad in footprint.Pads)
            {
                var drill = pad.Padstack.Drill;
                // Only PTH and NPTH pads drill. A pad whose drill is non-positive on both axes is
                // skipped without an issue, while one positive axis still reaches MakeHit.
                if (pad.Attribute is not (PadMountType.Pth or PadMountType.Npth) || drill.Size.X <= 0 && drill.Size.Y <= 0) continue;
                var hit = MakeHit(pad.Id, DrillProgramFunction.Component, drill, pad.AbsolutePosition, pad.Orientation,
                    footprint.Id, footprint.Reference, pad.Number, null, null, null, issues);
                if (hit is null) continue;
                bool plated = pad.Attribute == PadMountType.Pth;
                hits.Add((plated ? "PTH" : "NPTH", plated ? DrillProgramPlating.Plated : DrillProgramPlating.NonPlated, DrillProgramProcess.Through, front, back, hit));
            }
        }

        foreach (var via in board.Vias)
        {
            // A via must start and end on qualified copper with its top strictly above its bottom
            // in stack order; a reversed or single-layer span is reported, not swapped.
            if (!stackup.CopperLayers.Contains(via.TopLayer) || !stackup.CopperLayers.Contains(via.BottomLayer)
                || PhysicalStackupQualifier.StackOrder(via.TopLayer) >= PhysicalStackupQualifier.StackOrder(via.BottomLayer))
            {
                issues.Add(new(DrillProgramIssueCode.ViaSpanInvalid, $"Via {via.Id} spans {via.TopLayer} to {via.BottomLayer}, outside the qualified copper stack."));
                continue;
            }

            // Vias are drilled round: the shape is forced to Circle and Y is set to X, so MakeHit
            // never treats a via as a slot.
            var drill = via.Padstack.Drill with { Shape = PadDrillShape.Circle, Size = new(via.Padstack.Drill.Size.X, via.Padstack.Drill.Size.X) };
            var hit = MakeHit(via.Id, DrillProgramFunction.Via, drill, via.Position, Angle.Zero, null, null, null, via.ViaType, via.TopLayer, via.BottomLayer, issues);
            if (hit is null) continue;
            // Only a via spanning the full stack joins the PTH file; any other span gets its own
            // suffix built from the two layer ids' text, with Microvia or BlindBuried chosen by
            // via type.
            bool through = via.TopLayer == front && via.BottomLayer == back;
            if (through)
                hits.Add(("PTH", DrillProgramPlating.Plated, DrillProgramProcess.Through, front, back, hit));
            else
                hits.Add(($"{via.TopLayer}-{via.BottomLayer}", DrillProgramPlating.Plated,
                    via.ViaType == ViaType.Micro ? DrillProgramProcess.Microvia : DrillProgramProcess.BlindBuried, via.TopLayer, via.BottomLayer, hit));
        }

        // One bad hole withholds the whole program, and every issue found so far is returned with
        // it.
        if (issues.Count > 0) return new(null, issues.AsReadOnly());

        var files = ImmutableArray.CreateBuilder<DrillProgramFile>();
        // PTH and NPTH files are added even when they have no tools; span files exist only for
        // spans with at least one via, ordered by start layer and then end layer in stack order.
        files.Add(BuildFile("PTH", DrillProgramPlating.Plated, DrillProgramProcess.Through, front, back, hits));
        files.Add(BuildFile("NPTH", DrillProgramPlating.NonPlated, DrillProgramProcess.Through, front, back, hits));
        foreach (var span in hits.Where(hit => hit.Suffix is not ("PTH" or "NPTH"))
                     .Select(hit => (hit.Suffix, hit.Process, hit.Start, hit.End)).Distinct()
                     .OrderBy(span => PhysicalStackupQualifier.StackOrder(span.Start)).ThenBy(span => PhysicalStackupQualifier.StackOrder(span.End)))
        {
            files.Add(BuildFile(span.Suffix, DrillProgramPlating.Plated, span.Process, span.Start, span.End, hits));
        }

        return new(new DrillProgram(origin, files.ToImmutable()), []);
    }

    private static DrillProgramFile BuildFile(
        string suffix, DrillProgramPlating plating, DrillProgramProcess process, LayerId start, LayerId end,
        IEnumerable<(string Suffix, DrillProgramPlating Plating, DrillProgramProcess Process, LayerId Start, LayerId End, DrillProgramHit Hit)> hits)
    {
        // Hits are selected by suffix alone. Grouping keeps each tool's hits in collection order,
        // pads before vias. Tools sort by diameter and then by function, Component before Via.
        // Example: PTH hits of a 0.8 mm via, a 0.8 mm pad and a 1.0 mm pad become T1 0.8
        // component, T2 0.8 via and T3 1.0 component.
        var tools = hits.Where(hit => hit.Suffix == suffix).Select(hit => hit.Hit)
            .GroupBy(hit => (hit.DiameterNm, hit.Function))
            .OrderBy(group => group.Key.DiameterNm).ThenBy(group => group.Key.Function)
            .Select((group, index) => new DrillProgramTool(index + 1, group.Key.DiameterNm, group.Key.Function, [.. group]))
            .ToImmutableArray();
        return new(suffix, plating, process, start, end, tools);
    }

    private static DrillProgramHit? MakeHit(
        Guid id, DrillProgramFunction function, DrillProps drill, Vector2L position, Angle orientation,
        Guid? ownerId, string? ownerReference, string? padNumber, ViaType? viaType, LayerId? start, LayerId? end,
        List<DrillProgramIssue> issues)
    {
        // A missing Y size means a round hole at the X size. An oblong with equal sides counts as
        // a circle. Otherwise the smaller side is the cutter diameter and the larger the slot's
        // overall length.
        long sizeX = drill.Size.X, sizeY = drill.Size.Y > 0 ? drill.Size.Y : drill.Size.X;
        bool slot = drill.Shape == PadDrillShape.Oblong && sizeX != sizeY;
        long diameter = slot ? Math.Min(sizeX, sizeY) : sizeX;
        long major = slot ? Math.Max(sizeX, sizeY) : diameter;
        // A zero or negative diameter is reported and yields no hit.
        if (diameter <= 0)
        {
            issues.Add(new(DrillProgramIssueCode.DrillSizeInvalid, $"Drill {id} has no positive diameter."));
            return null;
        }

        Vector2L offset = default;
        if (slot)
        {
            // Half the centre-line length along the long axis, turned with the pad (counter-clockwise
            // in the board's Y-down frame).
            double half = (major - diameter) / 2.0;
            // Example: a 0.6 × 1.2 mm oblong has half = 300_000 nm along Y; at 90° the formula
            // turns the offset into (300_000, 0).
            double radians = orientation.Degrees * Math.PI / 180.0;
            (double dx, double dy) = sizeX > sizeY ? (half, 0.0) : (0.0, half);
            offset = new(
                (long)Math.Round(dx * Math.Cos(radians) + dy * Math.Sin(radians)),
                (long)Math.Round(-dx * Math.Sin(radians) + dy * Math.Cos(radians)));
        }

        // At 45° that same slot's offset is 212_132 nm on each axis, which is not a whole
        // micrometre, so the drill is reported as off grid.
        if (diameter % GridNm != 0 || position.X % GridNm != 0 || position.Y % GridNm != 0 || offset.X % GridNm != 0 || offset.Y % GridNm != 0)
        {
            issues.Add(new(DrillProgramIssueCode.CoordinateOffGrid, $"Drill {id} does not sit on the 1 µm Excellon grid."));
            return null;
        }

        // Any non-slot drill is written as Circle, whatever its source shape, with its major
        // dimension equal to its diameter.
        return new(id, function, slot ? PadDrillShape.Oblong : PadDrillShape.Circle, position, offset, diameter, major,
            ownerId, ownerReference, padNumber, viaType, start, end);
    }
}
