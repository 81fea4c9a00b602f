/*
 * Builds a deterministic text signature of a schematic layout plan. Each element is written
 * through a length-prefixed writer, and nested records are first built into their own strings.
 * Every collection is sorted ordinally before it is written, so the order of elements in the plan
 * does not change the result. One plan-wide flag picks the version prefix and also decides whether
 * the extended symbol fields are written, so plans without those fields keep the v3 form.
 */
using System.Globalization;
using System.Text;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>Stable semantic signature of a schematic layout plan.</summary>
internal static class SchematicLayoutPlanSemanticSignature
{
    internal const string VersionPrefix = "schematic-layout-plan-semantic/v3:";

    public static string Create(SchematicLayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // This is computed once for the whole plan. If any one symbol has extended data, every
        // symbol writes the extended fields, even when its own are null or empty, so all symbol
        // strings keep the same field layout.
        var hasExtendedFields = plan.Symbols.Any(symbol =>
            symbol.Part.SourceSymbolLibId is not null || symbol.Part.HiddenFields.Count > 0);
        var versionPrefix = hasExtendedFields ? "schematic-layout-plan-semantic/v4:" : VersionPrefix;
        return versionPrefix + Build(writer =>
        {
            writer.AddCollection(plan.Symbols.Select(symbol => Symbol(symbol, hasExtendedFields)));
            writer.AddCollection(plan.Wires.Select(Wire));
            writer.AddCollection(plan.Junctions.Select(junction => Vector(junction.Position)));
            writer.AddCollection(plan.PowerSymbols.Select(PowerSymbol));
            writer.AddCollection(plan.BoundaryLabels.Select(BoundaryLabel));
            writer.AddCollection(plan.FlagAnchors.Select(FlagAnchor));
            writer.AddCollection(plan.Labels.Select(Label));
            writer.AddCollection(plan.NoConnects.Select(noConnect => Vector(noConnect.Position)));
        });
    }

    private static string Symbol(PlacedSymbol symbol, bool hasExtendedFields) =>
        Build(writer =>
        {
            DesignPart part = symbol.Part;
            writer.Add(part.RefDes);
            writer.Add(part.Value);
            writer.Add(part.SymbolLibId);
            if (hasExtendedFields)
            {
                writer.Add(part.SourceSymbolLibId);
                writer.AddCollection(part.HiddenFields.Select(field => Build(fieldWriter =>
                {
                    fieldWriter.Add(field.Key);
                    fieldWriter.Add(field.Value);
                })));
            }
            writer.Add(part.FootprintLibId);
            writer.Add(part.BlockInstance);
            writer.Add(part.Description);
            writer.Add(part.IsAnchorConnector);
            // The presence flag is written before the owner fields. Without it, a symbol with no
            // owner would differ from one with an owner only by a missing run of fields.
            writer.Add(part.DecouplingOwner is not null);
            if (part.DecouplingOwner is { } owner)
            {
                writer.Add(owner.OwnerRefDes);
                writer.Add(owner.Provenance.Id);
                writer.Add(owner.Provenance.Description);
                writer.Add(owner.Provenance.Type);
                writer.Add(owner.Provenance.Status);
                writer.Add(owner.Provenance.Source);
            }
            // Each pin/net pair becomes its own string before sorting, so the enumeration order of
            // the pin map cannot change the signature.
            writer.AddCollection(part.PinNets.Select(pair => Build(pinWriter =>
            {
                pinWriter.Add(pair.Key);
                pinWriter.Add(pair.Value);
            })));
            writer.Add(Vector(symbol.Position));
            writer.AddAngle(symbol.Orientation);
            writer.Add((int)symbol.Mirror);
            writer.Add(Vector(symbol.Text.ReferenceOffset));
            writer.Add(Vector(symbol.Text.ValueOffset));
            writer.Add(symbol.HideValue);
        });

    private static string Wire(PlannedWire wire)
    {
        TorlaVo.Core.Geometry.Vector2L first = wire.Start;
        TorlaVo.Core.Geometry.Vector2L second = wire.End;
        // Swaps the endpoints into ascending order so wire direction does not matter. For example,
        // a wire from (5,0) to (1,2) and one from (1,2) to (5,0) both write (1,2) then (5,0).
        if (Compare(second, first) < 0)
        {
            (first, second) = (second, first);
        }

        return Build(writer =>
        {
            writer.Add(Vector(first));
            writer.Add(Vector(second));
            writer.Add(wire.Net);
        });
    }

    private static string PowerSymbol(PlannedPowerSymbol power) =>
        Build(writer =>
        {
            writer.Add(power.Net);
            writer.Add(Vector(power.At));
            writer.Add(Vector(power.HostToSymbolDir));
            // A zero orientation writes nothing, and since -0.0 equals 0 it is skipped too. Such a
            // power symbol's string therefore has three fields, and any non-zero angle adds a
            // fourth.
            if (power.Orientation != 0)
            {
                writer.AddAngle(power.Orientation);
            }
        });

    private static string BoundaryLabel(PlannedBoundaryLabel label) =>
        Build(writer =>
        {
            writer.Add(label.Net);
            writer.Add(Vector(label.At));
            writer.AddAngle(label.Orientation);
            writer.Add((int)label.Shape);
        });

    private static string FlagAnchor(PlannedFlagAnchor flag) =>
        Build(writer =>
        {
            writer.Add(flag.Net);
            writer.Add(Vector(flag.FlagOrigin));
            writer.AddAngle(flag.Orientation);
            writer.Add(Vector(flag.RailPoint));
        });

    private static string Label(PlannedLabel label) =>
        Build(writer =>
        {
            writer.Add(label.Net);
            writer.Add(Vector(label.Position));
            writer.AddAngle(label.Orientation);
            writer.Add((int)label.JustifyH);
            // Vertical justification is written only when it is non-zero, and a marker string is
            // placed before its value.
            if (label.JustifyV != 0)
            {
                writer.Add("justify-v");
                writer.Add((int)label.JustifyV);
            }
        });

    private static string Vector(TorlaVo.Core.Geometry.Vector2L point) =>
        Build(writer =>
        {
            writer.Add(point.X);
            writer.Add(point.Y);
        });

    /// <summary>
    /// Orders points by X first and then by Y, using the same comparison as the wire endpoint swap.
    /// </summary>
    private static int Compare(TorlaVo.Core.Geometry.Vector2L left, TorlaVo.Core.Geometry.Vector2L right)
    {
        int x = left.X.CompareTo(right.X);
        return x != 0 ? x : left.Y.CompareTo(right.Y);
    }

    /// <summary>
    /// Each call uses a fresh writer. The returned string is then added to its parent as one
    /// length-prefixed value, which keeps nesting unambiguous.
    /// </summary>
    private static string Build(Action<CanonicalWriter> append)
    {
        var writer = new CanonicalWriter();
        append(writer);
        return writer.ToString();
    }

    private sealed class CanonicalWriter
    {
        private readonly StringBuilder _builder = new();

        /// <summary>
        /// A null is written as "-;", and any other value as length, colon, value and semicolon, so
        /// "ab" becomes "2:ab;". The length prefix stops ':' or ';' inside a value from shifting
        /// field boundaries.
        /// </summary>
        public void Add(string? value)
        {
            if (value is null)
            {
                _builder.Append("-;");
                return;
            }

            _builder.Append(value.Length.ToString(CultureInfo.InvariantCulture));
            _builder.Append(':');
            _builder.Append(value);
            _builder.Append(';');
        }

        public void Add(long value) => Add(value.ToString(CultureInfo.InvariantCulture));
        public void Add(int value) => Add(value.ToString(CultureInfo.InvariantCulture));
        public void Add(bool value) => Add(value ? "1" : "0");

        /// <summary>
        /// Writes the raw IEEE bit pattern as a decimal long, so angles are compared exactly with
        /// no rounding. The mask ignores the sign bit when testing for zero, so +0.0 and -0.0 both
        /// write 0.
        /// </summary>
        public void AddAngle(double value)
        {
            long bits = BitConverter.DoubleToInt64Bits(value);
            long canonical = (bits & 0x7fff_ffff_ffff_ffffL) == 0 ? 0 : bits;
            Add(canonical);
        }

        public void AddCollection(IEnumerable<string> values)
        {
            // Ordinal sorting makes the output independent of culture and of input order. The
            // count is written first, so an empty collection writes just "1:0;".
            string[] sorted = values.OrderBy(value => value, StringComparer.Ordinal).ToArray();
            Add(sorted.Length);
            foreach (string value in sorted)
            {
                Add(value);
            }
        }

        public override string ToString() => _builder.ToString();
    }
}
