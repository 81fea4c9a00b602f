/*
 * Computes a versioned SHA-256 fingerprint of how each part of a design resolves to symbol boxes
 * and pin positions under every orientation and mirror setting. Create hashes a canonical string
 * built from nested Build calls. Each part contributes its reference designator, library id and
 * pin keys, then one record for each orientation and mirror pair. Each of those records probes
 * three origins. Every value is length-prefixed and every collection is sorted ordinally, so the
 * same geometry yields the same text whatever order the inputs are enumerated in.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

internal static class SchematicEffectiveGeometryProfileDigest
{
    internal const string SignatureVersionPrefix = "schematic-effective-geometry-profile/v2:";
    internal const string VersionPrefix = "schematic-effective-geometry-profile-sha256/v2:";

    static readonly int[] s_canonicalOrientations = { 0, 90, 180, 270 };
    /// <summary>
    /// Several origins, two far from zero, show whether positions relative to the origin shift with
    /// placement. Each probe also writes the origin itself.
    /// </summary>
    static readonly Vector2L[] s_probeOrigins =
    {
        Vector2L.Zero,
        new(1_234_567L, -7_654_321L),
        new(-2_468_013L, 1_357_921L),
    };

    public static string Create(
        BoardDesign design,
        IPinGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(geometry);

        // The signature prefix is part of the hashed text, so changing it changes every digest.
        string canonical = SignatureVersionPrefix + Build(writer =>
        {
            writer.AddCollection(design.Parts.Select(part => Part(part, geometry)));
        });
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        // SHA-256 gives 32 bytes, which become 64 lowercase hex characters after the version
        // prefix.
        return VersionPrefix + Convert.ToHexStringLower(digest);
    }

    static string Part(DesignPart part, IPinGeometry geometry)
    {
        return Build(writer =>
        {
            writer.Add(part.RefDes);
            writer.Add(part.SymbolLibId);
            writer.AddCollection(part.PinNets.Keys.Select(pinKey => Build(pinWriter => pinWriter.Add(pinKey))));
            // With four angles and the mirror values sorted by number, the records come out in a
            // fixed loop order. They are added one at a time rather than as a sorted collection.
            foreach (int orientation in s_canonicalOrientations)
            foreach (MirrorDirection mirror in Enum.GetValues<MirrorDirection>().OrderBy(value => (int)value))
                writer.Add(Transformation(part, geometry, orientation, mirror));
        });
    }

    static string Transformation(
        DesignPart part,
        IPinGeometry geometry,
        int orientation,
        MirrorDirection mirror)
    {
        return Build(writer =>
        {
            writer.Add(orientation);
            writer.Add((int)mirror);
            writer.AddCollection(s_probeOrigins.Select(origin =>
                OriginProbe(part, geometry, origin, orientation, mirror)));
        });
    }

    static string OriginProbe(
        DesignPart part,
        IPinGeometry geometry,
        Vector2L origin,
        int orientation,
        MirrorDirection mirror)
    {
        return Build(writer =>
        {
            writer.Add(Vector(origin));
            // Boxes are written as a relative position plus an absolute size, so moving the origin
            // alone leaves them unchanged.
            writer.Add(RelativeBox(geometry.SymbolBox(part, origin, orientation, mirror), origin));
            writer.Add(RelativeBox(
                geometry.SymbolGraphicalBodyBox(part, origin, orientation, mirror), origin));
            IReadOnlyList<Vector2L> allPins = geometry.AllPinPositions(
                part, origin, orientation, mirror);
            // Positions are sorted as strings, so the order of the returned list does not matter
            // but duplicate positions still count.
            writer.AddCollection(allPins.Select(point => RelativeVector(point, origin)));
            writer.AddCollection(part.PinNets.Keys.Select(pinKey => Build(pinWriter =>
            {
                pinWriter.Add(pinKey);
                pinWriter.Add(RelativeVector(geometry.PinPosition(
                    part, pinKey, origin, orientation, mirror), origin));
            })));
        });
    }

    static string RelativeBox(Box2L box, Vector2L origin) =>
        Build(writer =>
        {
            writer.Add(RelativeVector(box.Position, origin));
            writer.Add(Vector(box.Size));
        });

    static string RelativeVector(Vector2L point, Vector2L origin) =>
        Vector(point - origin);

    static string Vector(Vector2L point) =>
        Build(writer =>
        {
            writer.Add(point.X);
            writer.Add(point.Y);
        });

    static string Build(Action<CanonicalWriter> append)
    {
        var writer = new CanonicalWriter();
        append(writer);
        return writer.ToString();
    }

    sealed class CanonicalWriter
    {
        readonly StringBuilder _builder = new();

        /// <summary>
        /// A length prefix keeps nested records unambiguous even when they contain ';'. For
        /// example, "ab" becomes "2:ab;", null becomes "-;" and "-" becomes "1:-;".
        /// </summary>
        public void Add(string? value)
        {
            if (value == null)
            {
                _builder.Append("-;");
                return;
            }
            _builder.Append(value.Length.ToString(CultureInfo.InvariantCulture));
            _builder.Append(':');
            _builder.Append(value);
            _builder.Append(';');
        }

        public void Add(long value) =>
            Add(value.ToString(CultureInfo.InvariantCulture));

        public void Add(int value) =>
            Add(value.ToString(CultureInfo.InvariantCulture));

        public void AddCollection(IEnumerable<string> values)
        {
            // The count is written first and sorting is ordinal, so {"b","a"} becomes
            // "1:2;1:a;1:b;" on any culture.
            string[] ordered = values.OrderBy(value => value, StringComparer.Ordinal).ToArray();
            Add(ordered.Length);
            foreach (string value in ordered)
                Add(value);
        }

        public override string ToString() => _builder.ToString();
    }
}
