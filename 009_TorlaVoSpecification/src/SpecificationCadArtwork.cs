/*
 * Turns a rendered SVG of a board or schematic into a preview whose view box also covers every
 * target point. The SVG is loaded as XML with DTD processing ignored and no resolver. For a board,
 * its first group translation is folded into the view origin. The view box is then widened by a
 * margin around each target and copied onto the root size and the backdrop rectangle. The view is
 * also converted back to world units, and the result is stored as a size-limited base64 data URI.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.Specification;

/// <summary>
/// An SVG preview of a CAD source, widened so that every target fits, together with the world bounds of that view.
/// </summary>
public sealed class SpecificationCadArtwork
{
    private SpecificationCadArtwork(
        SpecificationCadInstance instance, Schematic? schematic, Board? board,
        IReadOnlyList<LayerId> layers, IReadOnlyList<SpecificationCadArtworkTarget> targets,
        IReadOnlyList<string> gaps, string svg)
    {
        Instance = instance;
        Schematic = schematic;
        Board = board;
        Layers = layers;
        Targets = targets;
        Gaps = gaps;
        // World units per SVG unit: 10,000 for a schematic and 1,000,000 when no schematic is
        // given.
        long scale = schematic is null ? 1_000_000 : 10_000;
        StringReader reader = new(svg);
        XmlReaderSettings reading = new() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using XmlReader xml = XmlReader.Create(reader, reading);
        System.Xml.Linq.XDocument document = System.Xml.Linq.XDocument.Load(xml);
        System.Xml.Linq.XElement root = document.Root!;
        double[] Parse(string text) => [.. text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(value => double.Parse(value, CultureInfo.InvariantCulture))];
        string Format(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
        double[] view = Parse(root.Attribute("viewBox")!.Value);
        if (board is not null)
        {
            System.Xml.Linq.XElement translation = root.Elements(root.Name.Namespace + "g").First();
            string transform = translation.Attribute("transform")!.Value;
            // The 10-character "translate(" prefix is skipped up to the closing parenthesis. For
            // translate(-50 -30), the view origin becomes (50, 30), and the group is reset to
            // identity so its contents stay in raw coordinates.
            double[] origin = Parse(transform[10..transform.IndexOf(')')]);
            view[0] = -origin[0];
            view[1] = -origin[1];
            translation.SetAttributeValue("transform", "scale(1 1)");
        }
        // x and y hold the right and bottom edges, so the origin can move left or up without
        // losing the far side.
        double x = view[0] + view[2], y = view[1] + view[3];
        foreach (Vector2L position in targets.Select(target => target.Position))
        {
            // For a schematic, a target at (1,230,000, 450,000) maps to (123, 45), and the view
            // must then reach from 121 to 125 across and from 43 to 47 down.
            double px = position.X / Math.Max(scale, 0.01), py = position.Y / Math.Max(scale, 0.01);
            const double margin = 2.0;
            view[0] = Math.Min(view[0], px - margin);
            view[1] = Math.Min(view[1], py - margin);
            x = Math.Max(x, px + margin);
            y = Math.Max(y, py + margin);
        }
        // The width and height are kept to at least 1 unit.
        view[2] = Math.Max(1, x - view[0]);
        view[3] = Math.Max(1, y - view[1]);
        root.SetAttributeValue("viewBox", string.Join(' ', view.Select(Format)));
        root.SetAttributeValue("width", Format(view[2]) + "mm");
        root.SetAttributeValue("height", Format(view[3]) + "mm");
        // The first rect is the backdrop and is resized to cover the widened view.
        System.Xml.Linq.XElement backdrop = root.Elements(root.Name.Namespace + "rect").First();
        backdrop.SetAttributeValue("x", Format(view[0]));
        backdrop.SetAttributeValue("y", Format(view[1]));
        backdrop.SetAttributeValue("width", Format(view[2]));
        backdrop.SetAttributeValue("height", Format(view[3]));
        checked
        {
            // The origin and the size are each scaled back to world units, with the casts
            // truncating toward zero. The checked block throws OverflowException if a value does
            // not fit in a long.
            WorldBounds = new(new Vector2L((long)(view[0] * scale), (long)(view[1] * scale)),
                new Vector2L((long)(view[2] * scale), (long)(view[3] * scale)));
        }
        string text = document.ToString(SaveOptions.DisableFormatting);
        // The limit is 16 MiB of UTF-8 text, checked before the base64 form, which is about a
        // third larger.
        if (Encoding.UTF8.GetByteCount(text) > 16_777_216)
            throw new InvalidDataException("The artwork exceeds the preview size limit. Inspect a smaller source sheet.");
        SvgDataUri = "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }
    public SpecificationCadInstance Instance { get; }
    public Schematic? Schematic { get; }
    public Board? Board { get; }
    public IReadOnlyList<LayerId> Layers { get; }
    public IReadOnlyList<SpecificationCadArtworkTarget> Targets { get; }
    public IReadOnlyList<string> Gaps { get; }
    public Box2L WorldBounds { get; }
    public string SvgDataUri { get; }
}
