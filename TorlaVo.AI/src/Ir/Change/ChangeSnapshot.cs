/*
 * Captures one schematic hierarchy for a request. A depth-first walk from the root records each
 * sheet instance as an occurrence whose path joins UUIDs with '/'. The walk also collects every
 * distinct loaded file in first-visit order and lists child sheets that have no loaded
 * subschematic. Every item in those files is then indexed by Id. Capture also hashes the files
 * into a revision id, while CaptureIndex skips the hash and leaves the id empty.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// <summary>Immutable capture of a loaded schematic tree for one request.</summary>
public sealed class ChangeSnapshot
{
    private ChangeSnapshot(
        Schematic root,
        IReadOnlyList<SheetOccurrence> occurrences,
        IReadOnlyList<Schematic> files,
        IReadOnlyDictionary<Guid, SchematicItem> items,
        IReadOnlyDictionary<Guid, Schematic> ownerFile,
        IReadOnlyList<Guid> duplicateItemIds,
        IReadOnlyList<(string InstancePath, string SheetFile)> missingSheetFiles,
        string revisionId)
    {
        Root = root;
        Occurrences = occurrences;
        Files = files;
        Items = items;
        OwnerFile = ownerFile;
        DuplicateItemIds = duplicateItemIds;
        MissingSheetFiles = missingSheetFiles;
        RevisionId = revisionId;
    }

    public Schematic Root { get; }
    public IReadOnlyList<SheetOccurrence> Occurrences { get; }
    public IReadOnlyList<Schematic> Files { get; }
    public IReadOnlyDictionary<Guid, SchematicItem> Items { get; }
    public IReadOnlyDictionary<Guid, Schematic> OwnerFile { get; }
    public IReadOnlyList<Guid> DuplicateItemIds { get; }
    public IReadOnlyList<(string InstancePath, string SheetFile)> MissingSheetFiles { get; }
    public string RevisionId { get; }

    /// <summary>Canonical hierarchical instance-path separator.</summary>
    private const char InstancePathSeparator = '/';

    public static ChangeSnapshot Capture(Schematic root, int historyDepth = 0) => Build(root, historyDepth, true);

    internal static ChangeSnapshot CaptureIndex(Schematic root) => Build(root, 0, false);

    private static ChangeSnapshot Build(Schematic root, int historyDepth, bool computeRevision)
    {
        ArgumentNullException.ThrowIfNull(root);
        var occurrences = new List<SheetOccurrence>();
        var files = new List<Schematic>();
        var missing = new List<(string, string)>();
        // The root path is the separator followed by the root UUID in hyphenated "D" form, and
        // each child path appends another separator and the child sheet's Id.
        Walk(new SheetOccurrence(InstancePathSeparator + root.Uuid.ToString("D"),
                root, null, null),
            occurrences, files, missing, new HashSet<Schematic>(ReferenceEqualityComparer.Instance));
        var items = new Dictionary<Guid, SchematicItem>();
        var owner = new Dictionary<Guid, Schematic>();
        var duplicates = new List<Guid>();
        // Files are deduplicated before this loop, so a sheet file reused by several occurrences
        // is indexed once. Its items are not reported as duplicates; only the same Id appearing in
        // two distinct files or twice in one file is. The first item seen wins the index and its
        // owner entry.
        foreach (var file in files)
            foreach (var item in file.AllItems())
                if (items.TryAdd(item.Id, item)) owner[item.Id] = file;
                else duplicates.Add(item.Id);
        return new ChangeSnapshot(root, occurrences, files, items, owner, duplicates, missing,
            computeRevision ? ComputeRevisionId(files, historyDepth) : string.Empty);
    }

    public static ChangeSnapshot Empty(Guid rootUuid, string paper = "A4")
    {
        var root = new Schematic { Uuid = rootUuid, FormatVersion = 20241209, Generator = "TorlaVo.AI", Paper = paper };
        root.MarkUuidForSerialization();
        return Capture(root);
    }

    /// <summary>Hash of canonical text for every loaded .kicad_sch file plus in-memory history marker.</summary>
    public static string ComputeRevisionId(IReadOnlyList<Schematic> files, int historyDepth)
    {
        ArgumentNullException.ThrowIfNull(files);
        var sb = new StringBuilder();
        foreach (var file in files)
        {
            // Only the file name goes into the hash, and CRLF is normalised to LF, so moving a
            // file to another directory or changing its line endings leaves the revision id
            // unchanged.
            sb.Append("file:").Append(Path.GetFileName(file.SourceFilePath ?? string.Empty)).Append('\n');
            sb.Append(KicadSchSerializer.Serialize(file).Replace("\r\n", "\n", StringComparison.Ordinal)).Append('\n');
        }

        // The history depth is hashed too, so identical file text at a different undo depth yields
        // a different id.
        sb.Append("history:").Append(historyDepth.ToString(CultureInfo.InvariantCulture));
        // Lowercase hex of a SHA-256 digest, always 64 characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// Uses an exact ordinal path match and returns null when no occurrence has that path.
    /// </summary>
    public SheetOccurrence? FindOccurrence(string path) => Occurrences.FirstOrDefault(o => string.Equals(o.Path, path, StringComparison.Ordinal));

    private static void Walk(
        SheetOccurrence current,
        List<SheetOccurrence> occurrences,
        List<Schematic> files,
        List<(string InstancePath, string SheetFile)> missing,
        HashSet<Schematic> ancestors)
    {
        // The ancestors set holds only the sheets on the current chain, compared by reference, so
        // only a true cycle throws.
        if (!ancestors.Add(current.Sheet))
            throw new InvalidDataException($"Sheet file recursion at {current.Path}.");
        occurrences.Add(current);
        if (!files.Contains(current.Sheet)) files.Add(current.Sheet);
        foreach (var child in current.Sheet.Sheets)
        {
            var childPath = current.Path + InstancePathSeparator + child.Id.ToString("D");
            var subschematic = child.SubSchematic;
            // A child without a loaded subschematic gets no occurrence, and its subtree is not
            // walked.
            if (subschematic is null) missing.Add((childPath, child.SheetFile));
            else Walk(new SheetOccurrence(childPath, subschematic, child, current), occurrences, files, missing, ancestors);
        }
        // Removing the sheet on the way back lets the same file appear again under a sibling
        // branch without being taken for recursion.
        ancestors.Remove(current.Sheet);
    }
}
