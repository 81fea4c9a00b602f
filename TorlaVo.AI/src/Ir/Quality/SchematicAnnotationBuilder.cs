using TorlaVo.AI.Ir.Blocks;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Layout.Engine.Strategies;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Quality;

/// <summary>
/// Curator-side annotation recorder and packager for the schematic clarity
/// quality metric. Three parts:
///
/// 1. <b>Recorders</b> capture region membership and component roles at the
///    moment the block generator knows the intent — <see cref="RecordFlatMembership"/>
///    for the whole-design flat sheet (one region per IR block instance), and
///    <see cref="RecordBlockFixture"/> for the per-block sheet. The recorded record is
///    JSON-serialisable and travels as the artifact's sidecar.
/// 2. <b>Reattach</b> rebuilds <see cref="SchematicQualityAnnotations"/> against a
///    freshly re-parsed sheet at judge time, re-resolving every member ref-des to
///    its symbol (bounding box = union of member symbols' full boxes).
/// 3. <see cref="BuildFromSheet"/> derives a single-region annotation from a sheet
///    alone, with its power symbols as the boundary.
/// </summary>
public static class SchematicAnnotationBuilder
{
   private const string PowerBlockInstance = "POWER";
   private const string AnchorBlockInstance = "ANCHOR";

   /// <summary>
   /// Fixture-only helper parts (anchor connectors and every <c>ANCHOR</c>/
   /// <c>POWER</c> block part) are excluded from region member lists.
   /// </summary>
   private static bool IsFixtureHelper(DesignPart part) =>
      part.IsAnchorConnector
      || part.BlockInstance.Equals(PowerBlockInstance, StringComparison.Ordinal)
      || part.BlockInstance.Equals(AnchorBlockInstance, StringComparison.Ordinal);

   /// <summary>
   /// Records one region per <see cref="BoardDesign.Parts"/> <c>BlockInstance</c>
   /// group, fixture helper parts excluded. The member <b>component</b> roles come
   /// from the placer's own classifier (<see cref="ComponentRoleClassifier"/>), with
   /// divider chains reclassified; <b>boundary ports</b> record the block's
   /// positive-rail/ground nets. The allowance is the bus pull-up strategy's
   /// crossing allowance for the block's parts.
   /// </summary>
   public static SchematicAnnotationRecord RecordFlatMembership(BoardDesign design)
   {
      ArgumentNullException.ThrowIfNull(design);

      // Group order: first appearance of each block instance in Parts order, so
      // the recorded regions stay deterministic across runs.
      var order = new List<string>();
      var groups = new Dictionary<string, List<DesignPart>>(StringComparer.Ordinal);
      foreach (var part in design.Parts.Where(p => !IsFixtureHelper(p)))
      {
         if (!groups.TryGetValue(part.BlockInstance, out var members))
         {
            // Membership comes from Parts order, and BuildRecordedRegion keeps that order for
            // members and roles.
            members = [];
            groups[part.BlockInstance] = members;
            order.Add(part.BlockInstance);
         }
         members.Add(part);
      }

      return new SchematicAnnotationRecord(
         order.Select(id => BuildRecordedRegion(id, groups[id])).ToList());
   }

   /// <summary>
   /// Records a block's <b>per-block isolation sheet</b>
   /// (the block-level regime): the same recording as the flat design, with the spec's declared
   /// rail ports merged ahead of the first region's generic rail ports.
   /// </summary>
   public static SchematicAnnotationRecord RecordBlockFixture(BlockSpec spec, BoardDesign design)
   {
      ArgumentNullException.ThrowIfNull(spec);
      ArgumentNullException.ThrowIfNull(design);

      // The per-block sheet is the block instance alone, so its record is the same
      // recording the flat design yields, taken straight off `Parts`.
      var record = RecordFlatMembership(design);
      // The spec's rail boundary: one port per declared power port with a
      // voltage, resolved against the non-fixture parts.
      var members = design.Parts.Where(p => !IsFixtureHelper(p)).ToList();
      var railPorts = RailBoundaryPorts(spec, members);
      // If the spec declares no powered rail port, or the design has only fixture helpers, the
      // flat record is returned unchanged.
      if (railPorts.Count == 0 || record.Regions.Count == 0)
      {
         return record;
      }

      var regions = new List<RecordedRegion>(record.Regions.Count);
      for (var i = 0; i < record.Regions.Count; i++)
      {
         // Only the first region takes the spec's rail ports. A per-block sheet is expected to
         // yield a single region, so later regions are copied as recorded.
         regions.Add(i == 0
            ? record.Regions[i] with { BoundaryPorts = MergeRailPorts(record.Regions[i].BoundaryPorts, railPorts) }
            : record.Regions[i]);
      }
      return new SchematicAnnotationRecord(regions);
   }

   private static RecordedRegion BuildRecordedRegion(string id, IReadOnlyList<DesignPart> parts)
   {
      var members = parts.Select(p => p.RefDes).ToList();
      // Parts with no classified role drop out here. The role list can be shorter than the member
      // list, and SetRoleKind then skips refs it can't find.
      var roles = parts.Select(DeriveComponentRole).OfType<QualityComponentRole>().ToList();
      // This must run after the roles list is built, because it rewrites entries in place by
      // reference.
      ReclassifyDividerChains(parts, roles);
      var boundaryPorts = PowerBoundaryPorts(parts);

      // The allowance is computed from the block's non-fixture parts only. Anchor and POWER parts
      // never count toward it.
      var allowance = BusPullUpBetweenConnectorsStrategy.CrossingAllowance(parts);
      return new RecordedRegion(id, members, roles, boundaryPorts, allowance);
   }

   /// <summary>
   /// Sub-classifies two-resistor <b>divider chains</b>. A resistor spanning the
   /// positive rail and an interior mid net is the divider's <b>top</b>; a
   /// ground-strapped resistor on that same mid net (whose net carries exactly
   /// three endpoints, the third on a ≥3-pin part) is its <b>bottom</b>. Both
   /// reclassify to <see cref="QualityComponentRoleKind.PowerConditioning"/>.
   /// </summary>
   private static void ReclassifyDividerChains(IReadOnlyList<DesignPart> parts, List<QualityComponentRole> roles)
   {
      var netEndpoints = new Dictionary<string, int>(StringComparer.Ordinal);
      foreach (var net in parts.SelectMany(p => p.PinNets.Values))
      {
         // Each pin counts once. A part with two pins on the same net adds two endpoints, so it
         // can push the mid net off the exact count of three.
         netEndpoints[net] = netEndpoints.GetValueOrDefault(net) + 1;
      }

      foreach (var rTop in parts.Where(IsTwoPinResistor))
      {
         // FirstOrDefault takes the first matching pin in the dictionary's enumeration order. A
         // resistor spanning two interior nets can therefore take either one as its mid.
         var posNet = rTop.PinNets.Values.FirstOrDefault(LayoutNets.IsPositiveRail);
         var mid = rTop.PinNets.Values.FirstOrDefault(n =>
            !LayoutNets.IsPositiveRail(n) && !LayoutNets.IsGround(n));
         if (posNet is null || mid is null)
         {
            continue;
         }
         // Only the first ground-strapped resistor on the mid net is tried as the bottom. If it
         // fails the checks below, no other candidate is considered for this top.
         var rBot = parts.FirstOrDefault(p => p != rTop
            && IsTwoPinResistor(p)
            && p.PinNets.Values.Contains(mid, StringComparer.Ordinal)
            && p.PinNets.Values.Any(LayoutNets.IsGround));
         // The mid net must carry exactly three endpoints: top, bottom and one tap. With a fourth
         // load on the node the pair is not reclassified, and if the pair is missing the count
         // never matters.
         if (rBot is null || netEndpoints.GetValueOrDefault(mid) != 3)
         {
            continue;
         }
         // The mid node's third endpoint must sit on a ≥3-pin part (the tap the
         // divider feeds); otherwise the pair is not treated as a divider.
         var midHasHeavy = parts.Any(p => p != rTop && p != rBot
            && p.PinNets.Count >= 3
            && p.PinNets.Values.Contains(mid, StringComparer.Ordinal));
         if (!midHasHeavy)
         {
            continue;
         }
         SetRoleKind(roles, rTop.RefDes, QualityComponentRoleKind.PowerConditioning);
         SetRoleKind(roles, rBot.RefDes, QualityComponentRoleKind.PowerConditioning);
      }
   }

   private static void SetRoleKind(List<QualityComponentRole> roles, string refDes, QualityComponentRoleKind kind)
   {
      var at = roles.FindIndex(r => string.Equals(r.Reference, refDes, StringComparison.Ordinal));
      // Only the first role carrying the reference is changed. A reference that appears twice in
      // the region keeps its second entry as classified.
      if (at >= 0 && roles[at].Kind != kind)
      {
         roles[at] = roles[at] with { Kind = kind };
      }
   }

   private static bool IsTwoPinResistor(DesignPart part)
   {
      if (part.PinNets.Count != 2)
      {
         return false;
      }
      // Only the name after the last ':' in the library id is tested. 'Device:R_Small' counts as a
      // resistor, and so does any other name starting with R.
      var sep = part.SymbolLibId.LastIndexOf(':');
      var name = sep >= 0 ? part.SymbolLibId[(sep + 1)..] : part.SymbolLibId;
      return name.StartsWith('R') || name.StartsWith('r');
   }

   /// <summary>
   /// Derives a member part's role via <see cref="ComponentRoleClassifier.ClassifyJudging"/>,
   /// or <c>null</c> when it has none. The primary pins are all of the part's pin
   /// numbers (<see cref="DesignPart.PinNets"/> keys) in ordinal order, so the record
   /// is deterministic; no polarities or flow axis are recorded.
   /// </summary>
   private static QualityComponentRole? DeriveComponentRole(DesignPart part)
   {
      var kind = ComponentRoleClassifier.ClassifyJudging(part);
      if (kind is null)
      {
         return null;
      }
      var primaryPins = part.PinNets.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
      return new QualityComponentRole(part.RefDes, kind.Value, primaryPins, [], null);
   }

   /// <summary>
   /// One power-role boundary port per distinct positive rail and ground net the
   /// parts touch, in first-appearance order. A rail port records its single ≥3-pin
   /// attach pin, if any, and every member pin on the rail; a ground port carries
   /// neither.
   /// </summary>
   private static List<RecordedBoundaryPort> PowerBoundaryPorts(IReadOnlyList<DesignPart> parts)
   {
      var seen = new HashSet<string>(StringComparer.Ordinal);
      var ports = new List<RecordedBoundaryPort>();
      foreach (var net in parts.SelectMany(p => p.PinNets.Values))
      {
         if (LayoutNets.IsPositiveRail(net) && seen.Add(net))
         {
            // Ground ports skip this and record no attach or member pins. RefinePortRole therefore
            // always leaves them as Power.
            var attached = RailAttachedPin(parts, net);
            ports.Add(new RecordedBoundaryPort(
               Net: net,
               Role: QualityPortRole.Power,
               EndpointType: QualityPortEndpoint.PowerSymbol,
               Reference: attached?.Reference,
               Pin: attached?.Pin,
               MemberPins: MemberPinsOnNet(parts, net)));
         }
         else if (LayoutNets.IsGround(net) && seen.Add(net))
         {
            ports.Add(new RecordedBoundaryPort(net, QualityPortRole.Power, QualityPortEndpoint.PowerSymbol));
         }
      }
      return ports;
   }

   /// <summary>
   /// The pins of <b>every</b> member touching <paramref name="net"/>, in
   /// (reference, pin-number) order — empty when no member does.
   /// </summary>
   private static List<RecordedPortMemberPin> MemberPinsOnNet(IReadOnlyList<DesignPart> parts, string net)
      => parts
         .SelectMany(p => p.PinNets
            .Where(kv => kv.Value.Equals(net, StringComparison.Ordinal))
            .Select(kv => new RecordedPortMemberPin(p.RefDes, kv.Key)))
         .OrderBy(m => m.Reference, StringComparer.Ordinal)
         .ThenBy(m => m.Pin, StringComparer.Ordinal)
         .ToList();

   /// <summary>
   /// The spec's rail boundary:
   /// one port per declared power port with a voltage, on that voltage's rail net,
   /// with a role taken from the port's name, the rail's single ≥3-pin attach pin
   /// if any, and every member pin on the net.
   /// </summary>
   private static List<RecordedBoundaryPort> RailBoundaryPorts(BlockSpec spec, IReadOnlyList<DesignPart> members)
      => spec.Ports
         .Where(p => p.Direction == BlockPortDirection.Power && p.VoltageV.HasValue)
         .Select(p =>
         {
            // The rail net name comes only from the voltage. Two declared ports with the same
            // voltage yield two ports on one net, and MergeRailPorts keeps both.
            var net = BlockNets.PowerNetName(p.VoltageV!.Value);
            var attached = RailAttachedPin(members, net);
            return new RecordedBoundaryPort(
               Net: net,
               Role: RailPortRole(p.Name),
               EndpointType: QualityPortEndpoint.PowerSymbol,
               Reference: attached?.Reference,
               Pin: attached?.Pin,
               MemberPins: MemberPinsOnNet(members, net));
         })
         .ToList();

   /// <summary>The single <c>(reference, pin)</c> at which a ≥3-pin member touches
   /// <paramref name="net"/>, or <c>null</c> when none or more than one do. 2-pin
   /// helpers (resistors, decoupling caps) are excluded.</summary>
   private static (string Reference, string Pin)? RailAttachedPin(IReadOnlyList<DesignPart> members, string net)
   {
      var touches = members
         .Where(p => p.PinNets.Count >= 3)
         .SelectMany(p => p.PinNets
            .Where(kv => kv.Value.Equals(net, StringComparison.Ordinal))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => (Reference: p.RefDes, Pin: kv.Key)))
         .ToList();
      // Ambiguous as the sole attach: multiple ≥3-pin touches resolve no single
      // boundary pin — leave unattributed rather than guess.
      return touches.Count == 1 ? touches[0] : null;
   }

   /// <summary>
   /// Merges the spec's rail ports with the generic per-block rail boundary: the
   /// rail ports come first, followed by the generic ports on nets they don't cover,
   /// in their original order.
   /// </summary>
   private static List<RecordedBoundaryPort> MergeRailPorts(
      IReadOnlyList<RecordedBoundaryPort> generic,
      List<RecordedBoundaryPort> railPorts)
   {
      var railNets = railPorts.Select(p => p.Net).ToHashSet(StringComparer.Ordinal);
      // The spec ports keep their own order, and a generic port on the same net is discarded
      // rather than merged. Example: spec ports on two rails plus generic ports on one of those
      // rails and on a ground net give three ports, the spec's two followed by the ground port.
      var merged = new List<RecordedBoundaryPort>(railPorts);
      merged.AddRange(generic.Where(g => !railNets.Contains(g.Net)));
      return merged;
   }

   /// <summary>
   /// The port role for a block's declared rail port, by its name through
   /// <see cref="ComponentRoleClassifier.IsInputPortName"/> and
   /// <see cref="ComponentRoleClassifier.IsOutputPortName"/>; otherwise a power port.
   /// </summary>
   private static QualityPortRole RailPortRole(string portName)
      => ComponentRoleClassifier.IsInputPortName(portName) ? QualityPortRole.Input
         : ComponentRoleClassifier.IsOutputPortName(portName) ? QualityPortRole.Output
         : QualityPortRole.Power;

   /// <summary>
   /// Whether <paramref name="symbol"/> resolves the exact pin identifier
   /// <paramref name="pin"/>: by <c>SchPin.Number</c> on the re-parsed sheet copy,
   /// or as a pin of the symbol's geometry (<see cref="PinOnSymbol"/>).
   /// </summary>
   private static bool PinResolves(SchematicGeometry geometry, SchSymbol symbol, string pin)
      => symbol.Pins.Any(p => string.Equals(p.Number, pin, StringComparison.Ordinal))
         || PinOnSymbol(geometry, symbol, pin);

   /// <summary>
   /// Resolves a recorded boundary port against the re-parsed sheet.
   /// A recorded
   /// reference/pin that no longer resolves to a geometry pin (by number or name)
   /// is dropped, leaving the port unattributed. The port is anchored at the
   /// nearest power symbol or label carrying its net; failing that, at the recorded
   /// geometry pin; failing both, it resolves to <c>null</c>.
   /// </summary>
   private static QualityPort? ResolvePort(
      RecordedBoundaryPort port,
      Schematic reparsed,
      SchematicGeometry geometry,
      Dictionary<string, SchSymbol> symbolsByRef,
      Box2L regionBounds)
   {
      var reference = port.Reference;
      var pin = port.Pin;
      // The recorded attach must match a geometry pin by number or name. A SchPin.Number match
      // alone, as PinResolves allows, doesn't keep it. When either half was never recorded,
      // nothing is checked or cleared.
      if (reference is not null && pin is not null
          && (!symbolsByRef.TryGetValue(reference, out var refSymbol) || !PinOnSymbol(geometry, refSymbol, pin)))
      {
         // A recorded pin the sheet no longer carries as a geometry pin identifier
         // — hold the port to its net and role rather than losing the boundary.
         reference = null;
         pin = null;
      }

      // The role is refined from all recorded member pins, independent of whether the attach pin
      // survived above.
      var role = RefinePortRole(port, geometry, symbolsByRef);

      // A power symbol or label on the net takes precedence over the recorded pin, even when the
      // pin still resolves.
      var located = LocateNetBoundary(reparsed, port.Net, regionBounds);
      if (located is not null)
      {
         // A power symbol or label carrying the net anchors the port.
         return new QualityPort(port.Net, located.Value.Position, role, located.Value.Endpoint, reference, pin);
      }

      // The geometry fallback is only reachable when both halves of the attach survived the check
      // above. Ground ports, which record neither, therefore resolve to null when the sheet has no
      // symbol or label for their net.
      if (reference is null || pin is null || !symbolsByRef.TryGetValue(reference, out var symbol))
      {
         return null;
      }
      return geometry.Pins(symbol)
         .Where(p => string.Equals(p.PinNumber, pin, StringComparison.Ordinal)
                     || string.Equals(p.PinName, pin, StringComparison.Ordinal))
         .Select(p => new QualityPort(port.Net, p.World, role, port.EndpointType, reference, pin))
         .FirstOrDefault();
   }

   /// <summary>
   /// Refines a power port's direction from its member pins' electrical types on the
   /// re-parsed sheet: any
   /// power-output pin makes it an <see cref="QualityPortRole.Output"/>; otherwise any
   /// power-input pin makes it an <see cref="QualityPortRole.Input"/>. Non-power ports,
   /// ports without member pins and ports with neither keep the recorded role.
   /// </summary>
   private static QualityPortRole RefinePortRole(
      RecordedBoundaryPort port,
      SchematicGeometry geometry,
      Dictionary<string, SchSymbol> symbolsByRef)
   {
      // Roles recorded as Input or Output stay fixed. This includes spec rail ports named through
      // RailPortRole, which are never refined from pin types.
      if (port.Role != QualityPortRole.Power || port.MemberPins is not { Count: > 0 })
      {
         return port.Role;
      }

      var anyPowerInput = false;
      foreach (var member in port.MemberPins)
      {
         // Member pins whose reference is missing from the sheet are skipped. They neither drive
         // nor consume the net.
         if (!symbolsByRef.TryGetValue(member.Reference, out var sym))
         {
            continue;
         }
         var type = geometry.Pins(sym)
            .Where(p => string.Equals(p.PinNumber, member.Pin, StringComparison.Ordinal)
                        || string.Equals(p.PinName, member.Pin, StringComparison.Ordinal))
            .Select(p => (PinElectricalType?)p.Type)
            .FirstOrDefault();
         // Any member pin driving the net makes it an output.
         if (type == PinElectricalType.PowerOut)
         {
            // A single PowerOutput wins at once, whatever order the member pins come in. Member
            // pins are sorted by (reference, pin), so the result doesn't depend on part order.
            return QualityPortRole.Output;
         }
         anyPowerInput |= type == PinElectricalType.PowerIn;
      }
      // No driver, but a member consuming the rail: an input.
      return anyPowerInput ? QualityPortRole.Input : port.Role;
   }

   /// <summary>Whether any pin of <paramref name="symbol"/>'s geometry definition
   /// carries the exact pin number or name <paramref name="pin"/>.</summary>
   private static bool PinOnSymbol(SchematicGeometry geometry, SchSymbol symbol, string pin)
      => geometry.Pins(symbol)
         .Any(p => string.Equals(p.PinNumber, pin, StringComparison.Ordinal)
                   || string.Equals(p.PinName, pin, StringComparison.Ordinal));

   /// <summary>
   /// Locates a boundary net's attachment on the sheet:
   /// a power symbol, then a
   /// global label, then an ordinary label bearing the net name, each the nearest to
   /// the region bounds (<see cref="NearestTo"/>). Located by <b>name</b>, not pin
   /// electrical type. The endpoint is the attachment's own kind. Returns
   /// <c>null</c> when the net has no attachment.
   /// </summary>
   private static (Vector2L Position, QualityPortEndpoint Endpoint)? LocateNetBoundary(
      Schematic reparsed,
      string net,
      Box2L regionBounds)
   {
      // Power symbols are matched by lib id 'power:' plus the exact net name. A power symbol whose
      // name differs from the net doesn't anchor the port.
      var powerLibId = "power:" + net;
      var powerSymbol = NearestTo(regionBounds,
         reparsed.Symbols.Where(s => string.Equals(s.LibId, powerLibId, StringComparison.Ordinal))
            .Select(s => s.Position));
      if (powerSymbol is not null)
      {
         return (powerSymbol.Value, QualityPortEndpoint.PowerSymbol);
      }
      var global = NearestTo(regionBounds,
         reparsed.GlobalLabels.Where(l => string.Equals(l.Name, net, StringComparison.Ordinal))
            .Select(l => l.Position));
      if (global is not null)
      {
         return (global.Value, QualityPortEndpoint.Label);
      }
      var label = NearestTo(regionBounds,
         reparsed.Labels.Where(l => string.Equals(l.Name, net, StringComparison.Ordinal))
            .Select(l => l.Position));
      return label is null ? null : (label.Value, QualityPortEndpoint.Label);
   }

   /// <summary>
   /// The candidate nearest to <paramref name="bounds"/> (squared distance from the
   /// rectangle, 0 inside or on an edge); ties go to the smaller X, then the smaller
   /// Y. <c>null</c> for no candidates.
   /// </summary>
   private static Vector2L? NearestTo(Box2L bounds, IEnumerable<Vector2L> candidates)
   {
      Vector2L? best = null;
      var bestDistance = long.MaxValue;
      foreach (var c in candidates)
      {
         // Distance is measured from the rectangle rather than its centre, so every candidate
         // inside or on an edge scores 0. Example: bounds at (0,0) size (10,10) and a candidate at
         // (13,14) give dx=3, dy=4, distance 25.
         var dx = Math.Max(0L, Math.Max(bounds.Position.X - c.X, c.X - bounds.Right));
         var dy = Math.Max(0L, Math.Max(bounds.Position.Y - c.Y, c.Y - bounds.Bottom));
         var distance = dx * dx + dy * dy;
         // Ties only swap when best is already set. The first candidate always wins through the
         // strict less-than, because bestDistance starts at long.MaxValue.
         if (distance < bestDistance
             || (distance == bestDistance && best is not null
                 && (c.X < best.Value.X || (c.X == best.Value.X && c.Y < best.Value.Y))))
         {
            best = c;
            bestDistance = distance;
         }
      }
      return best;
   }

   /// <summary>
   /// The sheet's boundary ports: one power port per distinct power-symbol net
   /// (power flags excluded), in first-appearance order, anchored at that symbol.
   /// </summary>
   private static List<QualityPort> SheetPowerBoundaryPorts(Schematic sheet)
   {
      var nets = new List<QualityPort>();
      var seen = new HashSet<string>(StringComparer.Ordinal);
      foreach (var symbol in sheet.Symbols.Where(IsPowerSymbol))
      {
         // This can't throw, because IsPowerSymbol guarantees the 'power:' prefix. The length
         // check drops a bare 'power:' id.
         var net = symbol.LibId["power:".Length..];
         // Nets are deduplicated by the first symbol seen. Later copies of the same rail don't add
         // ports or move the anchor.
         if (net.Length > 0 && !net.Equals("PWR_FLAG", StringComparison.Ordinal) && seen.Add(net))
         {
            nets.Add(new QualityPort(net, symbol.Position, QualityPortRole.Power, QualityPortEndpoint.PowerSymbol));
         }
      }
      return nets;
   }

   private static bool IsPowerSymbol(SchSymbol symbol)
      => symbol.LibId.StartsWith("power:", StringComparison.Ordinal);

   /// <summary>
   /// Union of the member symbols' full boxes. A symbol whose full box
   /// is the zero default (a hand-built fixture, as in the metric tests) falls
   /// back to its anchor position.
   /// </summary>
   private static Box2L UnionMemberBoxes(SchematicGeometry geometry, IReadOnlyList<SchSymbol> members)
   {
      long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
      foreach (var sym in members)
      {
         var box = geometry.SymbolFullBox(sym);
         // Zero extents mean no real box (a hand-built fixture); fall back to the
         // anchor position.
         if (box.Size.X == 0 && box.Size.Y == 0)
         {
            box = new Box2L(sym.Position, Vector2L.Zero);
         }
         minX = Math.Min(minX, box.Position.X);
         minY = Math.Min(minY, box.Position.Y);
         maxX = Math.Max(maxX, box.Right);
         maxY = Math.Max(maxY, box.Bottom);
      }
      // With no members, this would produce an inverted box built from long.MinValue and
      // long.MaxValue. Both callers return or skip before reaching it.
      return new Box2L(new Vector2L(minX, minY), new Vector2L(maxX - minX, maxY - minY));
   }

   /// <summary>
   /// Rebuilds artifact annotations against the re-parsed sheet. Each region's
   /// members resolve to the first symbol carrying their reference; members that
   /// resolve no symbol contribute nothing, and a region with no resolved member is
   /// dropped.
   ///
   /// Bounding box = union of member symbols' full boxes
   /// (<c>SchematicGeometry.SymbolFullBox</c>). Boundary ports re-resolve through
   /// <see cref="ResolvePort"/>; ports that resolve to nothing are dropped. Each
   /// region carries its recorded <see cref="QualityRegion.AllowedCrossings"/>
   /// unchanged. A recorded role is kept as recorded when its reference resolves a
   /// symbol and every primary pin resolves on it; otherwise it is dropped.
   /// </summary>
   public static SchematicQualityAnnotations Reattach(SchematicAnnotationRecord record, Schematic reparsed)
   {
      ArgumentNullException.ThrowIfNull(record);
      ArgumentNullException.ThrowIfNull(reparsed);

      var geometry = SchematicGeometry.Build(reparsed);
      // Reference indexing: each reference maps to the first symbol carrying it.
      var symbolsByRef = reparsed.Symbols
         .Where(s => !string.IsNullOrEmpty(s.Reference))
         .GroupBy(s => s.Reference, StringComparer.Ordinal)
         .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

      var regions = new List<QualityRegion>();
      var roles = new List<QualityComponentRole>();
      foreach (var region in record.Regions)
      {
         // Members resolving no symbol are left out of both the bounds and the member list. The
         // region keeps its recorded id even when only some members survive.
         var members = region.Members
            .Where(symbolsByRef.ContainsKey)
            .Select(m => symbolsByRef[m])
            .ToList();
         if (members.Count == 0)
         {
            continue;
         }
         var bounds = UnionMemberBoxes(geometry, members);
         var memberRefs = members.Select(s => s.Reference).ToList();
         // Ports resolve against the bounds of the surviving members only. Dropped members do not
         // pull the nearest-anchor search.
         var ports = region.BoundaryPorts
            .Select(bp => ResolvePort(bp, reparsed, geometry, symbolsByRef, bounds))
            .OfType<QualityPort>()
            .ToList();
         regions.Add(new QualityRegion(region.Id, bounds, memberRefs, ports, region.AllowedCrossings));

         // Roles resolve against the symbol carrying the recorded reference;
         // unresolvable references are dropped.
         foreach (var role in region.ComponentRoles)
         {
            if (!symbolsByRef.TryGetValue(role.Reference, out var sym))
            {
               continue;
            }
            // A role any of whose primary pins the re-parsed symbol no longer
            // carries is dropped.
            if (!role.PrimaryPins.All(pin => PinResolves(geometry, sym, pin)))
            {
               continue;
            }
            // Roles are collected sheet-wide, not per region. A reference recorded in two regions
            // yields its role twice.
            roles.Add(role);
         }
      }

      return new SchematicQualityAnnotations(regions, roles);
   }

   /// <summary>
   /// Builds a single-region annotation straight from a sheet: every referenced
   /// non-power symbol is a member, the bounds are their union, and the boundary is
   /// the sheet's power symbols (<see cref="SheetPowerBoundaryPorts"/>). No roles are
   /// recorded. A sheet without such symbols yields
   /// <see cref="SchematicQualityAnnotations.Empty"/>.
   /// </summary>
   public static SchematicQualityAnnotations BuildFromSheet(Schematic sheet, string regionId)
   {
      ArgumentNullException.ThrowIfNull(sheet);
      ArgumentException.ThrowIfNullOrWhiteSpace(regionId);

      var geometry = SchematicGeometry.Build(sheet);
      var members = sheet.Symbols
         .Where(s => !IsPowerSymbol(s) && !string.IsNullOrEmpty(s.Reference))
         .ToList();
      if (members.Count == 0)
      {
         return SchematicQualityAnnotations.Empty;
      }
      var bounds = UnionMemberBoxes(geometry, members);
      // Bounds use every member symbol, including repeated units of one reference. The reference
      // list is deduplicated in first-appearance order.
      var memberRefs = members.Select(s => s.Reference).Distinct(StringComparer.Ordinal).ToList();
      var ports = SheetPowerBoundaryPorts(sheet);
      return new SchematicQualityAnnotations(
         [new QualityRegion(regionId, bounds, memberRefs, ports, 0)],
         []);
   }
}
