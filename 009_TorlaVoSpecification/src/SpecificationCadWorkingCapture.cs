/*
 * Captures the board or schematic documents open in the editor as UTF-8 text from the native
 * serializers, then either overlays them on the CAD sources retained in a snapshot or compares
 * them with those sources. Board yields one file. Schematic walks the sheet hierarchy depth first,
 * enforcing visit, depth, file-count, size and cycle limits, and records a note for each sheet
 * that is not loaded. MergeWith replaces retained files by case-insensitive name and passes the
 * merged set to SpecificationCadDocument.Capture. CompareWith reserializes each retained file so
 * it can be compared as text with the working serialization.
 */
using System.Text;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.IO;

namespace TorlaVo.Specification;

/// <summary>An immutable snapshot of the editor documents currently open.
/// Unlike undo history, this uses the exact native serializer for .kicad_pcb
/// and .kicad_sch, admits unsaved edits, and never changes or writes an editor
/// document or retained working source.</summary>
public sealed class SpecificationCadWorkingCapture
{
    private readonly IReadOnlyList<SpecificationCadFile> _files;
    private SpecificationCadWorkingCapture(
        IReadOnlyList<SpecificationCadFile> files, IReadOnlyList<string> notes)
    {
        _files = files; Notes = notes;
        // SourceNames is built once from the file list, so it follows the order of _files.
        SourceNames = Array.AsReadOnly(files.Select(file => file.Name).ToArray());
    }
    public IReadOnlyList<string> SourceNames { get; }
    public IReadOnlyList<string> Notes { get; }
    public string Summary =>
        $"Captured {_files.Count} working source files: {string.Join(", ", SourceNames)}. " +
        "These are serialized editor snapshots, including unsaved edits. CAD files and undo " +
        "history are unchanged. Other retained sources are preserved. " + string.Join(" ", Notes);

    public static SpecificationCadWorkingCapture Board(string sourceName, Board board)
    {
        // Only the name is validated here; unlike schematic sheets, no file extension is checked.
        SpecificationCadDocument.ValidateName(sourceName);
        return new(new[] { Encode(sourceName, KicadPcbSerializer.Serialize(board)) }, Array.Empty<string>());
    }

    public static SpecificationCadWorkingCapture Schematic(string rootSource, Schematic root)
    {
        // files and screens are keyed case-insensitively. screens tracks which Schematic instances
        // were already serialized under each name, compared by reference. active holds the names
        // on the current recursion path.
        var files = new Dictionary<string, SpecificationCadFile>(StringComparer.OrdinalIgnoreCase);
        var screens = new Dictionary<string, HashSet<Schematic>>(StringComparer.OrdinalIgnoreCase);
        var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var notes = new List<string>();
        int visits = 0, totalBytes = 0;
        Visit(rootSource, root, depth: 0);
        return new SpecificationCadWorkingCapture(files.Values.ToArray(), notes.AsReadOnly());

        void Visit(string name, Schematic? schematic, int depth)
        {
            // Every call counts, including unloaded sheets and repeat visits, so the 257th call
            // throws. The root is depth 0, so depth 17 throws.
            if (++visits > 256 || depth > 16)
                throw new InvalidDataException(
                    "The working hierarchy exceeds the source exploration size or depth limit.");
            SpecificationCadDocument.ValidateName(name);
            if (!name.EndsWith(".kicad_sch", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A working sheet must reference a schematic source.");
            // An unloaded sheet adds no file and stops descent, but it has already passed the name
            // checks and counted as a visit.
            if (schematic is null)
            {
                notes.Add("Working sheet " + name + " is not loaded; any previously retained file remains unchanged.");
                return;
            }
            // A name that is still on the recursion path means a sheet reaches itself. This check
            // comes after the null check, so a cycle through an unloaded sheet only produces a
            // note.
            if (active.Contains(name)) throw new InvalidDataException(
                "The working hierarchy contains a cyclic sheet reference: " + name + ".");
            // The same instance already serialized under this name is skipped, so a sheet object
            // reused by several parents is encoded once.
            if (screens.TryGetValue(name, out var seen) && seen.Contains(schematic)) return;
            var file = Encode(name, KicadSchSerializer.Serialize(schematic));
            // A different instance under an existing name is accepted only if it serializes to
            // byte-identical content.
            if (files.TryGetValue(name, out var existing))
            {
                if (!existing.Content.AsSpan().SequenceEqual(file.Content))
                    throw new InvalidDataException(
                        "The working hierarchy contains conflicting copies of " + name +
                        ". Resolve them before capturing this source set.");
            }
            else
            {
                // The size is added before the check, and the count check runs before the add.
                // With 32 files already held, a 33rd distinct name throws.
                totalBytes += file.Content.Length;
                if (files.Count >= 32 ||
                    totalBytes > 8 * 1024 * 1024)
                    throw new InvalidDataException(
                        "The working source set exceeds 32 files or 8 MiB.");
                files.Add(name, file);
                screens.Add(name, new HashSet<Schematic>(ReferenceEqualityComparer.Instance));
            }
            screens[name].Add(schematic);
            active.Add(name);
            // Child references are resolved against the current sheet name and the root source,
            // and an unresolvable reference throws. Removing the name afterwards lets sibling
            // branches reach the same sheet without a cycle error.
            foreach (var sheet in schematic.Sheets)
                Visit(SpecificationCadHierarchy.ResolveSourceReference(name, sheet.SheetFile, rootSource) ??
                    throw new InvalidDataException(
                    "The working sheet reference '" + sheet.SheetFile +
                    "' cannot be represented inside the retained source set."), sheet.SubSchematic,
                    depth + 1);
            active.Remove(name);
        }
    }

    public IReadOnlyList<SpecificationCadFile> MergeWith(SpecificationSnapshot snapshot)
    {
        // A snapshot without a CAD document contributes no retained sources. Each retained
        // source's bytes are looked up by its artifact path.
        var document = SpecificationCadDocument.Read(snapshot);
        var retained = snapshot.ExportFiles();
        var merged = (document?.Sources ?? Array.Empty<SpecificationCadSource>()).ToDictionary(
            source => source.Name,
            source => new SpecificationCadFile(source.Name, retained[source.Artifact.RelativePath].ToArray()),
            StringComparer.OrdinalIgnoreCase);
        // Working files overwrite retained entries of the same name, and retained sources that
        // were not captured are kept.
        foreach (var file in _files)
            merged[file.Name] = new SpecificationCadFile(file.Name, file.Content.ToArray());
        var files = merged.Values.ToArray();
        SpecificationCadDocument.Capture(files);
        return files;
    }

    public SpecificationCadWorkingReport CompareWith(
        SpecificationSnapshot snapshot, CancellationToken token = default)
    {
        var retainedSources = (SpecificationCadDocument.Read(snapshot)?.Sources ??
            Array.Empty<SpecificationCadSource>())
            .ToDictionary(source => source.Name, StringComparer.OrdinalIgnoreCase);
        var retained = snapshot.ExportFiles();
        var statuses = new List<SpecificationCadWorkingFileStatus>();
        var notes = Notes.ToList();
        foreach (var file in _files)
        {
            token.ThrowIfCancellationRequested();
            var status = "New working source";
            if (retainedSources.TryGetValue(file.Name, out var source))
            {
                // Retained bytes are decoded strictly, so invalid UTF-8 throws rather than being
                // replaced, and a leading byte order mark is removed.
                var retainedText = new UTF8Encoding(false, true)
                    .GetString(retained[source.Artifact.RelativePath]).TrimStart('\uFEFF');
                // Retained text is parsed and reserialized with the same serializer used for the
                // working capture, so formatting differences in the stored file do not count as
                // changes.
                string Normalize() => file.Name.EndsWith(".kicad_pcb", StringComparison.OrdinalIgnoreCase) ?
                    KicadPcbSerializer.Serialize(KicadPcbParser.Parse(retainedText)) :
                    KicadSchSerializer.Serialize(KicadSchParser.Parse(retainedText));
                var normalized = Normalize();
                token.ThrowIfCancellationRequested();
                // Normalize runs twice. If the two outputs differ, the serialization is not
                // deterministic, so the file is marked incomplete instead of being compared.
                if (normalized != Normalize())
                {
                    status = "Comparison incomplete";
                    notes.Add(file.Name + " does not produce a stable serialized comparison, " +
                        "for example because native identities are missing. Inspect a " +
                        "working capture before deciding what changed.");
                }
                else status = Encoding.UTF8.GetString(file.Content) == normalized ?
                    "Unchanged serialized CAD" : "Changed serialized CAD";
            }
            // A working file with no retained source of the same name keeps the status "New
            // working source".
            statuses.Add(new SpecificationCadWorkingFileStatus(file.Name, status));
        }
        token.ThrowIfCancellationRequested();
        return new SpecificationCadWorkingReport(
            snapshot.RevisionHash,
            statuses.AsReadOnly(),
            notes.AsReadOnly());
    }

    private static SpecificationCadFile Encode(string name, string text)
    {
        // The encoded byte length is checked before allocating. The limit is 8,388,608 bytes per
        // file, separate from the hierarchy total enforced in Schematic.
        if (Encoding.UTF8.GetByteCount(text) > 8 * 1024 * 1024)
            throw new InvalidDataException("The working source exceeds 8 MiB.");
        return new(name, Encoding.UTF8.GetBytes(text));
    }
}
