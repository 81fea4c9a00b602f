/*
 * Produces the logical differences between two verified library revisions and saves CSV text as a
 * download. Compare walks the symbol and footprint trees through CompareNode, which matches list
 * children by the keys Children builds and compares plain atoms in their Canonical form. It then
 * compares 3D models by plain SHA-256 for each path. Every difference goes through Add, which
 * enforces the count limit, truncates the display text and hashes the full text.
 * LibraryUsageCsvDelivery encodes CSV as UTF-8 with a byte order mark and hands it to
 * ProjectFileDownload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TorlaVo.KiCad.Core;

public static class LibraryRevisionComparer
{
    /// <summary>
    /// Once this many differences are recorded, Add throws, so the comparison fails as a whole
    /// instead of returning a partial list.
    /// </summary>
    public const int MaximumDifferences = 16_384;
    /// <summary>
    /// Text longer than this is cut for display, while the hash still covers the full text and a
    /// flag records the cut.
    /// </summary>
    public const int MaximumDisplayedCharacters = 8_192;

    /// <summary>
    /// Compares two verified packages and returns every logical difference without
    /// materializing a whole-file diff.
    /// </summary>
    public static LibraryRevisionComparison Compare(
        VerifiedLibraryPackage before,
        VerifiedLibraryPackage after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var changes = new List<LibraryRevisionDifference>();
        // ignoreName skips the root's name atom, so renaming the symbol or footprint alone is not
        // reported.
        CompareNode(before.Symbol, after.Symbol, "/symbol", changes, ignoreName: true);
        CompareNode(before.Footprint, after.Footprint, "/footprint", changes, ignoreName: true);
        // ToDictionary throws if two Model3D assets share a path.
        var beforeModels = before.Package.Assets.Where(asset => asset.Role == "Model3D")
            .ToDictionary(asset => asset.ProjectRelativePath);
        var afterModels = after.Package.Assets.Where(asset => asset.Role == "Model3D")
            .ToDictionary(asset => asset.ProjectRelativePath);
        // Ordinal ordering keeps the difference order the same from run to run. A path found on
        // only one side yields null on the other side, which counts as a change.
        foreach (var path in beforeModels.Keys.Union(afterModels.Keys).Order(StringComparer.Ordinal))
        {
            var left = beforeModels.GetValueOrDefault(path)?.PlainSha256;
            var right = afterModels.GetValueOrDefault(path)?.PlainSha256;
            if (left != right) Add(changes, "Model", "/models/" + path, left, right);
        }
        return new LibraryRevisionComparison(
            before.Package.ComponentId,
            before.Package.RevisionId,
            after.Package.ComponentId,
            after.Package.RevisionId,
            before.Package.EngineeringFingerprint != after.Package.EngineeringFingerprint,
            changes.AsReadOnly());
    }

    private static void CompareNode(
        LibraryCadNode? before,
        LibraryCadNode? after,
        string path,
        List<LibraryRevisionDifference> changes,
        bool ignoreName = false)
    {
        if (before is null && after is null) return;
        if (before is null || after is null)
        {
            // When one side is missing, the category comes from whichever node exists and the
            // missing side is recorded as null.
            Add(changes, Category(before?.Keyword ?? after!.Keyword), path, before?.Raw, after?.Raw);
            return;
        }
        if (before.Keyword != after.Keyword)
        {
            // A reordered child remains keyword-addressable.  A keyword change is a
            // direct logical distinction and must not be hidden by child alignment.
            Add(changes, "Unknown", path, before.Raw, after.Raw);
            return;
        }
        // Pins, pads and properties are compared as whole canonical text and reported as one
        // difference at this path, without recursing.
        if (before.Keyword is "pin" or "pad" or "property")
        {
            if (Canonical(before) != Canonical(after)) Add(changes, Category(before.Keyword), path, before.Raw, after.Raw);
            return;
        }
        var start = ignoreName ? 2 : 1;
        // Only non-list children are compared here, position by position. List children are
        // matched by key below.
        var beforeAtoms = before.Children.Skip(start).Where(node => !node.IsList).Select(Canonical).ToArray();
        var afterAtoms = after.Children.Skip(start).Where(node => !node.IsList).Select(Canonical).ToArray();
        if (!beforeAtoms.SequenceEqual(afterAtoms))
            Add(changes, Category(before.Keyword), path + "/atoms", string.Join(' ', beforeAtoms), string.Join(' ', afterAtoms));
        var beforeChildren = Children(before);
        var afterChildren = Children(after);
        foreach (var key in beforeChildren.Keys.Union(afterChildren.Keys).Order(StringComparer.Ordinal))
        {
            var left = beforeChildren.GetValueOrDefault(key);
            var right = afterChildren.GetValueOrDefault(key);
            // Nested symbol units also skip their name atom.
            CompareNode(left, right, path + "/" + key, changes, ignoreName: left?.Keyword == "symbol" || right?.Keyword == "symbol");
        }
    }

    /// <summary>
    /// Keys list children by identity plus occurrence index, so reordering siblings does not
    /// produce differences. For example, two fp_line children become "fp_line[0]" and "fp_line[1]",
    /// and a pin numbered 3 becomes "pin-3[0]". Because uuid and tstamp children are dropped,
    /// differing identifiers never show up as differences.
    /// </summary>
    private static Dictionary<string, LibraryCadNode> Children(LibraryCadNode parent)
    {
        var ordinals = new Dictionary<string, int>(StringComparer.Ordinal);
        var result = new Dictionary<string, LibraryCadNode>(StringComparer.Ordinal);
        foreach (var child in parent.Children.Where(node => node.IsList && node.Keyword is not ("uuid" or "tstamp")))
        {
            var basic = child.Keyword switch
            {
                "symbol" => "unit-" + LibraryEngineeringFingerprint.Unit(child).Item1 + "-style-" + LibraryEngineeringFingerprint.Unit(child).Item2,
                "property" => "property-" + child.Atom(1),
                "pin" => "pin-" + child.Child("number")?.Atom(1),
                "pad" => "pad-" + child.Atom(1),
                _ => child.Keyword,
            };
            // A key not seen before gets 0, so the first occurrence is index 0.
            var ordinal = ordinals.GetValueOrDefault(basic);
            ordinals[basic] = ordinal + 1;
            result.Add($"{basic}[{ordinal.ToString(CultureInfo.InvariantCulture)}]", child);
        }
        return result;
    }

    /// <summary>
    /// Numeric atoms are normalised through decimal "G29", so "1.500" and "1.5" both become "1.5"
    /// and "1e2" becomes "100". Quoted atoms are re-quoted without parsing, so a quoted "1.5" stays
    /// distinct from a bare 1.5.
    /// </summary>
    private static string Canonical(LibraryCadNode node)
    {
        if (!node.IsList)
        {
            if (node.IsQuoted) return LibraryCadSyntax.Quote(node.Value ?? string.Empty);
            return decimal.TryParse(node.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number.ToString("G29", CultureInfo.InvariantCulture)
                : node.Value ?? string.Empty;
        }
        // Lists are canonicalised recursively with uuid and tstamp children removed at every
        // level.
        return "(" + string.Join(' ', node.Children.Where(child => child.Keyword is not ("uuid" or "tstamp")).Select(Canonical)) + ")";
    }

    /// <summary>
    /// Any keyword not listed maps to "Unknown".
    /// </summary>
    private static string Category(string keyword) => keyword switch
    {
        "pin" or "alternate" => "Pin",
        "pad" => "Pad",
        "property" => "Property",
        "mid" or "arc" or "pts" or "end" or "rectangle" or "fp_circle" or "polyline" or "circle" or "center" or "bezier" or "fp_arc" or "radius" or "length" or "text" or "size" or "fp_line" or "fp_rect" or "fp_poly" or "fp_text" or "at" or "xy" or "start" => "Geometry",
        "pin_names" or "on_board" or "in_bom" or "power" or "in_pos_files" or "exclude_from_sim" or "pin_numbers" => "Attribute",
        "model" => "Model",
        _ => "Unknown",
    };

    private static void Add(
        List<LibraryRevisionDifference> changes,
        string category,
        string path,
        string? before,
        string? after)
    {
        // The check runs before adding, so the list never holds more than MaximumDifferences
        // entries.
        if (changes.Count >= MaximumDifferences)
            throw new PluginException(
                "The revision comparison exceeds the supported difference limit; no update was prepared.");
        changes.Add(new LibraryRevisionDifference(
            category,
            path,
            Bound(before),
            Bound(after),
            Hash(before),
            Hash(after),
            before?.Length > MaximumDisplayedCharacters || after?.Length > MaximumDisplayedCharacters));
    }

    /// <summary>
    /// Hashes the full, untruncated text as lowercase hex, so differences can still be told apart
    /// when their display text is cut.
    /// </summary>
    internal static string? Hash(string? value) => value is null ? null :
        Convert.ToHexStringLower(SHA256.HashData(LibraryCadSyntax.StrictUtf8.GetBytes(value)));
    internal static string? Bound(string? value) => value?.Length > MaximumDisplayedCharacters
        ? value[..MaximumDisplayedCharacters]
        : value;
}

public static class LibraryUsageCsvDelivery
{
    public static Task<CloudDownloadResult> SaveAsync(
        string destination,
        Func<CancellationToken, Task<string>> readCsv,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(readCsv);
        return ProjectFileDownload.SaveAsync(
            destination,
            async (Stream stream, CancellationToken token) =>
            {
                // The CSV is read inside the write callback, using the token that
                // ProjectFileDownload passes in.
                var csv = await readCsv(token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                ArgumentNullException.ThrowIfNull(csv);
                // The encoding emits a byte order mark, and throwOnInvalidBytes makes unpaired
                // surrogates in the text throw instead of being replaced.
                var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true);
                var preamble = encoding.GetPreamble();
                // The buffer is sized exactly for the preamble plus the encoded text. checked
                // turns a size overflow into an OverflowException.
                var content = new byte[checked(preamble.Length + encoding.GetByteCount(csv))];
                preamble.CopyTo(content, 0);
                encoding.GetBytes(csv.AsSpan(), content.AsSpan(preamble.Length));
                token.ThrowIfCancellationRequested();
                await stream.WriteAsync(content, token).ConfigureAwait(false);
                // Both the length and the hash include the byte order mark. For example, "a,b"
                // gives 3 + 3 = 6 bytes.
                return new CloudDownloadResult(content.LongLength, Convert.ToHexStringLower(SHA256.HashData(content)));
            },
            cancellationToken);
    }
}
