using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.AI.Ir.Synthesis.Packaging;

/// <summary>
/// Measures <see cref="FootprintGeometry"/> from the library's parsed <c>.kicad_mod</c> files,
/// resolved through the real <see cref="LibraryService"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this resolves through <see cref="LibraryService"/>: a read of a guessed directory layout
/// would silently find nothing.</b>
/// </para>
/// <para>
/// <b>A budget refusal is measured over its <c>SMD</c> copper.</b> The package budget is about
/// solderability, so mechanical through-hole pads are left out; a footprint with no SMD copper at all
/// is measured over every pad it has.
/// </para>
/// </remarks>
public sealed class KicadModFootprintGeometryReader : IFootprintGeometryReader
{
    /// <summary>
    /// The service is the only source of footprints; every read goes through it.
    /// </summary>
    public KicadModFootprintGeometryReader(LibraryService library) { klc = library; }

    private LibraryService klc;

    /// <inheritdoc/>
    public FootprintGeometry TryRead(string footprintLibId, string projectDir)
    {
        // Any failure, including a null id or a fault from the library lookup, ends as null, so
        // callers never see an exception from a read.
        try { return TryReadCore(footprintLibId); }
        catch (Exception) { return null; }   // a footprint that can't be read or resolved is exactly the case to decline, not throw
    }

    private FootprintGeometry TryReadCore(string footprintLibId)
    {
        // "Library:Footprint" — the one split KiCad library ids have.
        int at = footprintLibId.LastIndexOf(':');
        // Rejects an id with no colon, an empty library part (":X") or an empty footprint part
        // ("Lib:"), since each half must name something.
        if (at <= 0 || at == footprintLibId.Length - 1) return null;

        string library = footprintLibId.Substring(0, at), footprint = footprintLibId.Substring(at + 1);

        // The library's own resolution rather than a guessed path.
        Footprint resolved = klc.GetFootprintAsync(library, footprint).GetAwaiter().GetResult();
        // A footprint with no pads gives null rather than a zero geometry.
        return resolved != null && resolved.Pads.Count > 0 ? Measure(resolved.Pads) : null;
    }

    /// <summary>The measurement itself is internal static, so the arithmetic the budget decides on is testable without a file.</summary>
    internal static FootprintGeometry Measure(IReadOnlyList<Pad> pads)
    {
        // Exposed (SMD) copper is what a lump check shows; hole-only pads are mechanical.
        List<Pad> copper = pads.Where(pad => pad.Attribute == PadMountType.Smd).ToList();
        // Falls back to every pad so a pure through-hole part still gets a pitch and area instead
        // of nothing.
        List<Pad> body = copper.Count > 0 ? copper : pads.ToList();   // no SMD copper → measure what exists

        List<Vector2L> lands = body.ConvertAll(pad => pad.AbsolutePosition);
        // Stays infinite with fewer than two lands and is reported as 0.
        double pitch = double.PositiveInfinity;
        // Compares every pair once, so the cost grows with the square of the pad count.
        for (int i = 0; i < lands.Count; i++)
            for (int j = i + 1; j < lands.Count; j++)
            {
                // A pair 650,000 nm apart gives 0.65 mm.
                double apart = lands[i].DistanceTo(lands[j]) / 1_000_000;   // nm → mm at the boundary; the spec stays in mm
                pitch = Math.Min(pitch, apart);
            }

        // The land's envelope, from its pad shape when the layer names one.
        long minX = long.MaxValue, maxX = long.MinValue, minY = long.MaxValue, maxY = long.MinValue;
        foreach (Pad pad in body)
        {
            // A pad with no front-copper properties counts as a point at its centre, contributing
            // its position only.
            Vector2L size = pad.Padstack.GetCopperProps(LayerId.FCu)?.Shape.Size ?? default;
            long halfX = size.X / 2, halfY = size.Y / 2;
            minX = Math.Min(minX, pad.AbsolutePosition.X - halfX); maxX = Math.Max(maxX, pad.AbsolutePosition.X + halfX);
            minY = Math.Min(minY, pad.AbsolutePosition.Y - halfY); maxY = Math.Max(maxY, pad.AbsolutePosition.Y + halfY);
        }

        // Lands spanning 0 to 5,000,000 nm in X and 0 to 3,000,000 nm in Y give 5 × 3 = 15 mm².
        double areaMm2 = (maxX - minX) / 1_000_000.0 * ((maxY - minY) / 1_000_000.0);
        return new FootprintGeometry(lands.Count, double.IsPositiveInfinity(pitch) ? 0 : pitch, areaMm2);
    }
}
