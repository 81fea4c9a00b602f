using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// Text boxes: where the stroke text of fields, labels and free texts is drawn, measured with
/// <see cref="SchematicItemOperations.MeasureStrokeTextWidth"/>.
/// </summary>
public sealed partial class SchematicGeometry
{
    /// <summary>Distance between the baselines of two lines of a multi-line text, per unit of text height.</summary>
    const double LinePitch = 1.62;

    /// <summary>
    /// The drawn boxes of an item's texts: a symbol's shown fields, a label's text (with the flag of
    /// a global or hierarchical label), one box per line of a free text, a text box's frame.
    /// </summary>
    public static IReadOnlyList<Box2L> TextBoxes(SchematicItem item) => item switch
    {
        SchSymbol symbol => [.. NamedTextBoxes(symbol).Select(t => t.Box)],
        SchLabelBase label => [LabelBox(label)],
        SchText text => TextLineBoxes(text.Value, text.Position, text.Orientation, text.TextWidth, text.TextHeight,
            text.JustifyH, TextJustifyV.Center),
        SchTextBox box => [Box2L.FromCorners(box.Start, box.End)],
        _ => [],
    };

    /// <summary>The drawn boxes of a symbol's shown, non-empty fields, each with its field's name.</summary>
    public static IReadOnlyList<NamedTextBox> NamedTextBoxes(SchSymbol symbol) =>
        [.. symbol.Fields.Where(f => !f.IsHidden && f.Value.Length > 0)
            .Select(f => new NamedTextBox(SchematicItemOperations.ComputeFieldBounds(f, symbol), f.Name))];

    /// <summary>The symbol's body, pin lines and shown fields; a zero box at its position when it draws nothing.</summary>
    public Box2L SymbolFullBox(SchSymbol symbol)
    {
        var boxes = TextBoxes(symbol).ToList();
        var body = SymbolGraphicalBodyBox(symbol);
        if (body.Size != Vector2L.Zero) boxes.Add(body);
        return boxes.Count == 0 ? new Box2L(symbol.Position, Vector2L.Zero) : boxes.Aggregate((a, b) => a.Union(b));
    }

    /// <summary>
    /// Boxes of the lines of a text anchored at <paramref name="at"/>, drawn at
    /// <paramref name="degrees"/> folded to a readable angle (KiCad never draws text upside down).
    /// </summary>
    internal static IReadOnlyList<Box2L> TextLineBoxes(string value, Vector2L at, double degrees, long glyphWidth,
        long height, TextJustifyH justifyH, TextJustifyV justifyV)
    {
        var lines = value.Split('\n');
        long pitch = (long)Math.Round(height * LinePitch);
        long block = height + (lines.Length - 1) * pitch;
        long top = justifyV switch
        {
            TextJustifyV.Top => 0,
            TextJustifyV.Bottom => -block,
            _ => -block / 2,
        };
        double drawn = (degrees % 180 + 180) % 180;
        var boxes = new List<Box2L>(lines.Length);
        for (int i = 0; i < lines.Length; i++)
        {
            long width = SchematicItemOperations.MeasureStrokeTextWidth(lines[i], glyphWidth);
            long left = justifyH switch
            {
                TextJustifyH.Left => 0,
                TextJustifyH.Right => -width,
                _ => -width / 2,
            };
            long y = top + i * pitch;
            Vector2L[] corners = [new(left, y), new(left + width, y), new(left, y + height), new(left + width, y + height)];
            var placed = corners.Select(c => at + Vector2L.Rotate(c, drawn)).ToList();
            boxes.Add(Box2L.FromCorners(
                new Vector2L(placed.Min(p => p.X), placed.Min(p => p.Y)),
                new Vector2L(placed.Max(p => p.X), placed.Max(p => p.Y))));
        }
        return boxes;
    }

    /// <summary>
    /// A label's text; a global or hierarchical label's flag adds one text height on the anchor
    /// side and a quarter height round the text.
    /// </summary>
    static Box2L LabelBox(SchLabelBase label)
    {
        var text = TextLineBoxes(label.Name, label.Position, label.Orientation, label.TextWidth, label.TextHeight,
            label.JustifyH, label.JustifyV).Aggregate((a, b) => a.Union(b));
        if (label is not (SchGlobalLabel or SchHierarchicalLabel)) return text;
        long side = label.JustifyH switch { TextJustifyH.Left => 1, TextJustifyH.Right => -1, _ => 0 };
        var shift = Vector2L.Rotate(new Vector2L(side * label.TextHeight, 0), (label.Orientation % 180 + 180) % 180);
        return new Box2L(text.Position + shift, text.Size).Union(new Box2L(label.Position, Vector2L.Zero))
            .Inflate(label.TextHeight / 4);
    }
}
