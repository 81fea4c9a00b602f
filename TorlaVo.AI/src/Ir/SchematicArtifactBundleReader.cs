/*
 * Strictly reads a bundle of KiCad schematic files and, only if every check passes, builds a model
 * of its screens and sheet occurrences. Each file must have the exact suffix, decode as strict
 * UTF-8, parse, and reserialize to the identical text. Once every file passes, UUID, child-path,
 * reachability and cycle checks all add to one shared issue list. Any recorded issue yields an
 * indeterminate result. Otherwise a hash identity is made for each screen, and a walk of the sheet
 * hierarchy from the root produces the occurrence aliases, expectation and screen inventory of the
 * complete result.
 */
using System.Collections.Immutable;
using System.Text;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

internal static class SchematicArtifactBundleReader
{
    internal const string PolicyIdentity = "schematic-artifact-bundle-reader/strict-hierarchy-v1";
    /// <summary>
    /// With throwOnInvalidBytes set, malformed byte sequences raise DecoderFallbackException
    /// instead of becoming replacement characters; Read reports that exception as InvalidUtf8.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static SchematicArtifactBundleReadResult Read(SchematicArtifactBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var issues = new List<SchematicArtifactBundleReadIssue>();
        var parsed = new Dictionary<string, Schematic>(StringComparer.Ordinal);
        // Each per-file check records an issue and skips to the next file, so a file lands in
        // parsed only if it passes all four checks.
        foreach (var file in bundle.Files)
        {
            if (!file.RelativePath.EndsWith(".kicad_sch", StringComparison.Ordinal))
            {
                issues.Add(Issue(
                    SchematicArtifactBundleReadIssueCode.UnsupportedFileType,
                    file.RelativePath,
                    "Every file in a schematic bundle must use the exact '.kicad_sch' suffix."));
                continue;
            }

            string text;
            try { text = DecodeExact(file.ExactBytes); }
            catch (DecoderFallbackException)
            {
                issues.Add(Issue(
                    SchematicArtifactBundleReadIssueCode.InvalidUtf8,
                    file.RelativePath,
                    "The exact schematic bytes are not strict UTF-8."));
                continue;
            }
            Schematic schematic;
            // Only these three exception types become ParseFailed issues; any other exception from
            // the parser propagates out of Read.
            try { schematic = KicadSchParser.Parse(text); }
            catch (Exception ex) when (ex is ParseException or FormatException or InvalidOperationException)
            {
                issues.Add(Issue(
                    SchematicArtifactBundleReadIssueCode.ParseFailed,
                    file.RelativePath,
                    "The exact schematic bytes could not be parsed (" + ex.GetType().Name + ")."));
                continue;
            }
            // The round-trip comparison accepts only text already in the serializer's exact output
            // form, so a file that parses but differs by even one whitespace character is
            // rejected.
            if (!string.Equals(text, KicadSchSerializer.Serialize(schematic), StringComparison.Ordinal))
            {
                issues.Add(Issue(
                    SchematicArtifactBundleReadIssueCode.CanonicalReadBackMismatch,
                    file.RelativePath,
                    "Fresh parse and canonical reserialization did not reproduce the exact bytes."));
                continue;
            }
            parsed.Add(file.RelativePath, schematic);
        }
        // The structural checks below index parsed by every bundle path, so they run only when
        // every file was parsed; otherwise the per-file issues are returned alone.
        if (parsed.Count != bundle.Files.Length)
            return SchematicArtifactBundleReadResult.Indeterminate(issues);

        // These four checks all run before issues is tested, so one result reports every
        // structural problem at once; the graph must be built before the closure and cycle checks
        // that walk it.
        ValidateUuidClosure(parsed, issues);
        var graph = BuildPhysicalGraph(bundle, parsed, issues);
        ValidateFileClosure(bundle, graph, issues);
        ValidateAcyclic(bundle.RootRelativePath, graph, issues);
        if (issues.Count > 0)
            return SchematicArtifactBundleReadResult.Indeterminate(issues);

        try
        {
            var screens = bundle.Files.Select(file =>
            {
                var schematic = parsed[file.RelativePath];
                // A screen's identity hashes the file's stable identity together with its
                // schematic UUID under a versioned prefix.
                var identity = StableIdentityHash.Create(
                    "schematic-artifact-bundle-read-screen-sha256/v1:",
                    writer =>
                    {
                        writer.Add(file.StableIdentity);
                        writer.Add(schematic.Uuid.ToString("D"));
                    });
                return new SchematicArtifactBundleReadScreen(
                    file.RelativePath,
                    schematic.Uuid,
                    file.StableIdentity,
                    file.ContentHash,
                    identity);
            }).ToArray();
            var screensByPath = screens.ToDictionary(screen => screen.RelativePath, StringComparer.Ordinal);
            var rootSchematic = parsed[bundle.RootRelativePath];
            // Occurrence paths start at "/" plus the root UUID; each sheet level appends "/" plus
            // that sheet's UUID, giving "/root/sheetA/sheetB".
            var rootOccurrencePath = "/" + rootSchematic.Uuid.ToString("D");
            var aliases = new List<SchematicFinalistOccurrenceAlias>
            {
                new(rootOccurrencePath, screensByPath[bundle.RootRelativePath].ScreenIdentity),
            };
            EnumerateOccurrences(bundle.RootRelativePath, rootOccurrencePath, parsed, graph, screensByPath, aliases);
            var occurrenceExpectation = new SchematicFinalistOccurrenceExpectation(
                rootOccurrencePath,
                aliases.Select(alias => alias.OccurrencePath).ToArray());
            var materialization = new SchematicFinalistOccurrenceMaterialization(aliases);
            // Each inventory entry pairs a screen identity with its content hash in bare hex form,
            // with the "sha256:" prefix removed.
            var inventory = new SchematicFinalistScreenInventory(
                screensByPath[bundle.RootRelativePath].ScreenIdentity,
                screens.Select(screen => new SchematicFinalistMaterializedScreen(
                    screen.ScreenIdentity,
                    ExactSha256(screen.ExactBytesHash))).ToArray());
            return SchematicArtifactBundleReadResult.Complete(new SchematicArtifactBundleReadModel(
                bundle,
                screens,
                occurrenceExpectation,
                materialization,
                inventory));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            issues.Add(Issue(
                SchematicArtifactBundleReadIssueCode.OccurrenceCensusInvalid,
                bundle.RootRelativePath,
                "The complete occurrence census could not be formed (" + ex.GetType().Name + ")."));
            return SchematicArtifactBundleReadResult.Indeterminate(issues);
        }
    }

    internal static string DecodeExact(ImmutableArray<byte> exactBytes) => StrictUtf8.GetString(exactBytes.AsSpan());

    /// <summary>
    /// Builds the graph from each file's path to its child file paths, in the same order as that
    /// file's sheets.
    /// </summary>
    private static Dictionary<string, ImmutableArray<string>> BuildPhysicalGraph(
        SchematicArtifactBundle bundle,
        Dictionary<string, Schematic> parsed,
        List<SchematicArtifactBundleReadIssue> issues)
    {
        var graph = new Dictionary<string, ImmutableArray<string>>(StringComparer.Ordinal);
        foreach (var relativePath in bundle.Files.Select(file => file.RelativePath))
        {
            var children = new List<string>();
            foreach (var sheet in parsed[relativePath].Sheets)
            {
                string childPath;
                // ResolveChildPath throws ArgumentException for a non-portable path, and that
                // exception is reported here.
                try { childPath = ResolveChildPath(relativePath, sheet.SheetFile); }
                catch (ArgumentException)
                {
                    issues.Add(Issue(
                        SchematicArtifactBundleReadIssueCode.InvalidChildPath,
                        relativePath,
                        "Sheet '" + sheet.SheetName + "' has a non-portable child path."));
                    continue;
                }
                // A child counts as missing only when its resolved path was not among the files in
                // parsed.
                if (!parsed.ContainsKey(childPath))
                {
                    issues.Add(Issue(
                        SchematicArtifactBundleReadIssueCode.MissingChildFile,
                        childPath,
                        "Sheet '" + sheet.SheetName + "' references a child absent from the exact bundle."));
                    continue;
                }
                children.Add(childPath);
            }
            // If a sheet was skipped, the children list is shorter than the sheet list; such a
            // skip always adds an issue, so EnumerateOccurrences never sees that mismatch.
            graph.Add(relativePath, ImmutableArray.ToImmutableArray(children));
        }
        return graph;
    }

    private static void ValidateFileClosure(
        SchematicArtifactBundle bundle,
        Dictionary<string, ImmutableArray<string>> graph,
        List<SchematicArtifactBundleReadIssue> issues)
    {
        // An iterative depth-first search from the root; the reachable set stops files referenced
        // more than once from being expanded again.
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        stack.Push(bundle.RootRelativePath);
        while (stack.TryPop(out var current))
        {
            if (!reachable.Add(current)) continue;
            foreach (var child in graph[current])
                stack.Push(child);
        }
        // Any bundle file the search never reaches is reported, including a file that only an
        // unreachable file references.
        foreach (var extra in bundle.Files.Where(file => !reachable.Contains(file.RelativePath)))
            issues.Add(Issue(
                SchematicArtifactBundleReadIssueCode.UnreferencedExtraFile,
                extra.RelativePath,
                "A non-root schematic file is not referenced by any sheet symbol."));
    }

    private static void ValidateAcyclic(
        string rootPath,
        Dictionary<string, ImmutableArray<string>> graph,
        List<SchematicArtifactBundleReadIssue> issues)
    {
        // Three-state DFS: visiting holds the files on the current descent path and visited holds
        // finished files. Reaching a file that is still in visiting means a cycle.
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        void Visit(string path)
        {
            // A file reached twice through different parents is already finished, so shared
            // children are not reported as cycles.
            if (visited.Contains(path)) return;
            if (!visiting.Add(path))
            {
                issues.Add(Issue(
                    SchematicArtifactBundleReadIssueCode.HierarchyCycle,
                    path,
                    "The physical schematic-file graph contains a cycle."));
                // Returning here, instead of descending, prevents infinite recursion once a cycle
                // is found.
                return;
            }
            foreach (var child in graph[path]) Visit(child);
            visiting.Remove(path);
            visited.Add(path);
        }
        Visit(rootPath);
    }

    private static void ValidateUuidClosure(
        IReadOnlyDictionary<string, Schematic> parsed,
        List<SchematicArtifactBundleReadIssue> issues)
    {
        // The map records the first path where each UUID was seen. Paths are read in ordinal
        // order, so a duplicate is reported against the later path, e.g. "a.kicad_sch" before
        // "b.kicad_sch".
        var first = new Dictionary<Guid, string>();
        foreach (var (path, schematic) in parsed.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var identities = new List<(Guid Id, bool Explicit, string Owner)>
            {
                (schematic.Uuid, schematic.HasExplicitUuid, "root"),
            };
            identities.AddRange(schematic.AllItems().Select(item =>
                (item.Id, item.HasExplicitUuid, item.GetType().Name)));
            // Symbol pins are counted as explicit without checking a flag, so only their value can
            // fail the empty check.
            identities.AddRange(schematic.Symbols.SelectMany(symbol => symbol.Pins)
                .Select(pin => (pin.Id, true, nameof(SchPin))));
            identities.AddRange(schematic.Sheets.SelectMany(sheet => sheet.Pins)
                .Select(pin => (pin.Id, pin.HasExplicitUuid, nameof(SchSheetPin))));
            foreach (var identity in identities)
            {
                // Empty or implicit UUIDs are reported and never enter the duplicate map, so they
                // cannot also trigger DuplicateUuid.
                if (identity.Id == Guid.Empty || !identity.Explicit)
                {
                    issues.Add(Issue(
                        SchematicArtifactBundleReadIssueCode.InvalidOrMissingUuid,
                        path,
                        "A " + identity.Owner + " object lacks a non-empty explicitly serialized UUID."));
                }
                else if (!first.TryAdd(identity.Id, path))
                {
                    issues.Add(Issue(
                        SchematicArtifactBundleReadIssueCode.DuplicateUuid,
                        path,
                        "A UUID is duplicated within or across physical schematic screens."));
                }
            }
        }
    }

    /// <summary>
    /// Recursively adds one alias per sheet instance. A file used by two sheets gets two occurrence
    /// paths aliasing the same screen identity. The recursion ends because Read calls this only
    /// after the cycle check found no issues.
    /// </summary>
    private static void EnumerateOccurrences(
        string physicalPath,
        string occurrencePath,
        IReadOnlyDictionary<string, Schematic> parsed,
        IReadOnlyDictionary<string, ImmutableArray<string>> graph,
        IReadOnlyDictionary<string, SchematicArtifactBundleReadScreen> screensByPath,
        List<SchematicFinalistOccurrenceAlias> aliases)
    {
        var schematic = parsed[physicalPath];
        for (var index = 0; index < schematic.Sheets.Count; index++)
        {
            var sheet = schematic.Sheets[index];
            // The graph entry at this index is this sheet's child, because the graph lists
            // children in sheet order and has no skipped sheets here.
            var childPath = graph[physicalPath][index];
            var childOccurrencePath = occurrencePath + "/" + ((SchematicItem)sheet).Id.ToString("D");
            aliases.Add(new SchematicFinalistOccurrenceAlias(
                childOccurrencePath,
                screensByPath[childPath].ScreenIdentity));
            EnumerateOccurrences(childPath, childOccurrencePath, parsed, graph, screensByPath, aliases);
        }
    }

    /// <summary>
    /// Resolves sheetFile against the parent's directory. For example, parent "sub/a.kicad_sch" and
    /// sheet file "b.kicad_sch" give "sub/b.kicad_sch". A parent with no slash takes the child path
    /// unchanged.
    /// </summary>
    internal static string ResolveChildPath(string parentPath, string sheetFile)
    {
        var child = TorlaVo.Core.Design.Artifacts.ArtifactRef.ValidatePortableRelativePath(sheetFile);
        var slash = parentPath.LastIndexOf('/');
        // The joined path is validated again, since a child that is portable alone can still give
        // a non-portable combined path.
        var candidate = slash < 0 ? child : parentPath[..(slash + 1)] + child;
        return TorlaVo.Core.Design.Artifacts.ArtifactRef.ValidatePortableRelativePath(candidate);
    }

    private static string ExactSha256(TorlaVo.Core.Design.Artifacts.ArtifactHash hash)
    {
        var rendered = hash.ToString();
        // For example, "sha256:ab12" yields "ab12"; any other algorithm prefix throws, and Read
        // reports the exception as OccurrenceCensusInvalid.
        if (!rendered.StartsWith("sha256:", StringComparison.Ordinal))
            throw new ArgumentException("A schematic file requires a SHA-256 content hash.", nameof(hash));
        return rendered["sha256:".Length..];
    }

    private static SchematicArtifactBundleReadIssue Issue(
        SchematicArtifactBundleReadIssueCode code, string relativePath, string diagnostic)
        => new(code, relativePath, diagnostic);
}
