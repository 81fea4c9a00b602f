/*
 * Finds, for each intent block, the owner pins that share a net with each support part and records
 * which sides of the owner's body those pins lie outside. It then measures, from a candidate's
 * layout plan, how far each requested support's symbol-box centre landed from its owner pin. Read
 * uses the owner symbol at the origin, unrotated and unmirrored. DescribePlannedPlacements uses
 * the positions, orientations and mirrors from the plan. Both pick a block's owner through
 * BlockTemplateRealizer.OwnerPart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Specification;

internal static class SpecificationLayoutAnchors
{
    /// <summary>
    /// Divides schematic internal units to get millimetres, so an offset of 25,400 units reports as
    /// 2.54 mm.
    /// </summary>
    private const decimal SchematicIuPerMm = 10_000m;

    /// <summary>
    /// One owner pin whose net is also on a support part; PinEdges lists the owner-body sides
    /// ("Left", "Right", "Above", "Below") that the pin lies beyond.
    /// </summary>
    internal sealed record Anchor(string Block, string SupportRef, string OwnerRef, string OwnerPin, string Net, IReadOnlyList<string> PinEdges);

    internal static IReadOnlyList<Anchor> Read(BoardDesign circuit, IPinGeometry geometry)
    {
        List<Anchor> anchors = new();
        // Blocks are ordered by Id, and supports and pins by ordinal string order, so the anchor
        // list comes out in the same order on every run.
        foreach ((string blockSignature, IReadOnlyList<DesignPart> blockParts) in SchematicEngineFacade.IntentBlocks(circuit).OrderBy(block => block.Id, StringComparer.Ordinal))
        {
            DesignPart owner = BlockTemplateRealizer.OwnerPart(blockParts);
            Box2L ownerBox = geometry.SymbolGraphicalBodyBox(owner, Vector2L.Zero, 0, MirrorDirection.None);
            IEnumerable<DesignPart> supports = blockParts.Where(part => part.RefDes != owner.RefDes).OrderBy(part => part.RefDes, StringComparer.Ordinal);
            foreach (DesignPart support in supports)
            {
                // An owner pin is shared when its net is on any of the support's pins; blank owner
                // nets are skipped so unconnected pins never match each other.
                HashSet<string> supportNets = support.PinNets.Values.ToHashSet(StringComparer.Ordinal);
                IEnumerable<KeyValuePair<string, string>> sharedPins = owner.PinNets
                    .Where(pin => !string.IsNullOrWhiteSpace(pin.Value) && supportNets.Contains(pin.Value))
                    .OrderBy(pin => pin.Key, StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> pin in sharedPins)
                {
                    Vector2L pinPosition = geometry.PinPosition(owner, pin.Key, Vector2L.Zero, 0, MirrorDirection.None);
                    List<string> edges = new();
                    // A box with zero width or height leaves the edge list empty. Otherwise a pin
                    // at X=-5,000 against a box starting at X=0 gets "Left".
                    if (ownerBox.Size.X > 0 && ownerBox.Size.Y > 0)
                    {
                        if (pinPosition.X < ownerBox.Position.X) edges.Add("Left");
                        if (pinPosition.X > ownerBox.Right) edges.Add("Right");
                        if (pinPosition.Y < ownerBox.Position.Y) edges.Add("Above");
                        if (pinPosition.Y > ownerBox.Bottom) edges.Add("Below");
                    }
                    anchors.Add(new Anchor(blockSignature, support.RefDes, owner.RefDes, pin.Key, pin.Value, edges));
                }
            }
        }
        return anchors;
    }

    /// <summary>
    /// Post-hoc observation of a CANDIDATE's output: what did each anchored support actually
    /// land where? Measured from the candidate's own plan — an observation, not a guarantee.
    /// </summary>
    internal static IReadOnlyList<string> DescribePlannedPlacements(BoardDesign circuit, ReconciledIntent intent, SchematicLayoutPlan plan, IPinGeometry geometry, string candidateId)
    {
        List<string> lines = new();
        List<(string Signature, IReadOnlyList<DesignPart> Parts)> blocks = SchematicEngineFacade.IntentBlocks(circuit);
        foreach (BlockLayoutTemplate template in intent.Templates)
        {
            foreach (SupportPlacement placement in template.SupportPlacements)
            {
                (string Signature, IReadOnlyList<DesignPart> Parts) block = blocks.FirstOrDefault(
                    block => block.Parts.Any(part => part.RefDes == placement.SupportRef)
                        && ChannelIsomorphism.Signature(block.Parts) == template.Signature);
                // When no block both holds the support and has the template's signature,
                // FirstOrDefault returns a default tuple whose Parts is null, so that placement is
                // skipped.
                if (block.Parts is null) continue;
                DesignPart owner = BlockTemplateRealizer.OwnerPart(block.Parts);
                PlacedSymbol? supportSymbol = plan.Symbols.SingleOrDefault(symbol => symbol.Part.RefDes == placement.SupportRef);
                PlacedSymbol? ownerSymbol = plan.Symbols.SingleOrDefault(symbol => symbol.Part.RefDes == owner.RefDes);
                // A placement whose support or owner is not in the plan produces no line.
                if (supportSymbol is null || ownerSymbol is null) continue;
                Vector2L pin = geometry.PinPosition(ownerSymbol.Part, placement.OwnerPin, ownerSymbol.Position, ownerSymbol.Orientation, ownerSymbol.Mirror);
                Box2L body = geometry.SymbolBox(supportSymbol.Part, supportSymbol.Position, supportSymbol.Orientation, supportSymbol.Mirror);
                // Offset from the pin to the box centre, with right as positive. A box at
                // X=100,000 with width 20,000 and a pin at X=80,000 gives (100,000 + 10,000 -
                // 80,000) / 10,000 = 3 mm.
                decimal dxMm = ((decimal)body.Position.X + (decimal)body.Size.X / 2m - pin.X) / SchematicIuPerMm;
                decimal dyMm = ((decimal)body.Position.Y + (decimal)body.Size.Y / 2m - pin.Y) / SchematicIuPerMm;
                lines.Add(string.Create(CultureInfo.InvariantCulture, $"Layout observation ({candidateId}): requested {placement.SupportRef} {placement.Side} of {owner.RefDes} pin {placement.OwnerPin}; the planned support symbol-box centre is dx={dxMm:0.####} mm, dy={dyMm:0.####} mm from that pin (right/down positive)."));
            }
        }
        return lines;
    }
}
