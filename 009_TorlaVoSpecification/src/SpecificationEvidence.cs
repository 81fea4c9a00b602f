/*
 * Captures user-supplied review evidence for an unqualified specification draft and checks that
 * retained evidence stays intact across revisions. Append validates the input and builds a sealed
 * evidence record bound to the viewed revision hash. It writes the source file, a canonical
 * serialization of the revision root and the record into the exported file set, extends the ledger
 * and manifest, and reopens a snapshot from those files. ValidateRetained re-derives every
 * artifact reference from owned records in the live ledger and in archived ledgers, and requires
 * each evidence file to be bound by a record and the file set to fit the size budgets.
 * ArchiveCurrent and ValidateSuccessor keep earlier ledgers byte-identical across revisions, and
 * Read merges live and archived records into views.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.Specification;

/// <summary>Creates externally sourced review evidence without implying physical verification.</summary>
public static class SpecificationEvidence
{
    /// <summary>
    /// Kind and Producer together mark records this class owns (see IsOwned). Producer is also
    /// written as the tool id and as the producer of every artifact reference, and ValidateRetained
    /// rejects records where any of these differ.
    /// </summary>
    public const string Kind = "specification-user-observation", Producer = "specification-evidence-capture";
    /// <summary>
    /// The per-source limits apply to the raw content length. MaximumRecords caps one ledger, both
    /// when Append adds a record and when ValidateRetained reads an archived ledger.
    /// </summary>
    public const int MaximumSourceBytes = 8 * 1024 * 1024, MaximumPdfBytes = 16 * 1024 * 1024,
        MaximumRecords = 256;
    /// <summary>
    /// Appended to the input error message, so it has to agree with MaximumPdfBytes and
    /// MaximumSourceBytes above.
    /// </summary>
    public const string SourceLimitDescription = "PDFs up to 16 MiB; other sources up to 8 MiB";
    /// <summary>
    /// Compared against the sum of every file's byte length plus its UTF-8 path length, and only
    /// when at least one evidence path is bound.
    /// </summary>
    public const long MaximumSnapshotBytes = 80L * 1024 * 1024;
    /// <summary>
    /// Compared against the length of the canonical JSON serialization of the whole file
    /// dictionary, checked alongside the raw total.
    /// </summary>
    public const long MaximumSerializedSnapshotBytes = 112L * 1024 * 1024;
    /// <summary>
    /// Prefix holds captured sources and sealed records, ContextPrefix holds serialized revision
    /// roots, and HistoryPrefix holds archived ledgers named revision-N.json. Any file under the
    /// first two must be bound by some record, or ValidateRetained throws.
    /// </summary>
    private const string Prefix = "evidence/specification/", ContextPrefix = "materializations/specification-context/",
        HistoryPrefix = "history/specification-evidence/";
    /// <summary>The user-facing interpretation recorded for reviewed evidence.</summary>
    public static IReadOnlyList<string> Outcomes { get; } = ["Supports intent", "Contradicts intent", "Inconclusive"];
    /// <summary>
    /// Lookup ignores case, so "report.PDF" passes ValidateInput. Append lowercases the extension
    /// before lookup and path building, so stored source paths always end in lowercase. ".txt" and
    /// ".md" share text/plain.
    /// </summary>
    private static readonly Dictionary<string, string> MediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf", [".txt"] = "text/plain", [".md"] = "text/plain", [".csv"] = "text/csv",
        [".json"] = "application/json", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg"
    };

    /// <summary>Returns this file's user-facing size limit; it is checked separately from the overall archive budget.</summary>
    public static int SourceByteLimit(string fileName) =>
        Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? MaximumPdfBytes : MaximumSourceBytes;

    /// <summary>Identifies what accounts for opaque preserved history and the largest retained files in an actionable error.</summary>
    public static string DescribeRetained(IReadOnlyDictionary<string, byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Each file counts its content bytes plus its UTF-8 path bytes, the same measure as the
        // budget in ValidateRetained. The group sizes below count content bytes only, so they can
        // sum to less than this total.
        long total = files.Sum(pair => (long)pair.Value.Length + Encoding.UTF8.GetByteCount(pair.Key));
        // Groups files by the RetainedGroup label and keeps the three largest groups by content
        // bytes, with ordinal label order breaking ties.
        var groups = files.GroupBy(pair => RetainedGroup(pair.Key), StringComparer.Ordinal)
            .Select(group => (
                Label: group.Key,
                Bytes: group.Sum(pair => (long)pair.Value.Length),
                Count: group.Count()))
            .OrderByDescending(group => group.Bytes).ThenBy(group => group.Label, StringComparer.Ordinal).Take(3)
            .ToArray();
        // Invariant culture keeps the decimal separator a dot whatever the current culture is.
        string summary = string.Create(CultureInfo.InvariantCulture,
            $"{total / 1024d / 1024d:0.0} MiB retained");
        // Two 1,048,576-byte files under the sources folder with 40-byte paths give a total of
        // 2,097,232 bytes. That prints as "2.0 MiB retained: captured sources 2.0 MiB in 2 files."
        // An empty dictionary gives "0.0 MiB retained."
        return groups.Length == 0
            ? summary + "."
            : summary + ": " + string.Join(", ", groups.Select(group => string.Create(CultureInfo.InvariantCulture,
                $"{group.Label} {group.Bytes / 1024d / 1024d:0.0} MiB in {group.Count} file{(group.Count == 1 ? "" : "s")}"))) + ".";
    }

    /// <summary>
    /// The first matching arm wins, so symbol and footprint inputs are classified before generic
    /// inputs/. Archived ledgers and revision roots both fall under "retained history". Sealed
    /// records, context files and anything else end up as "specification records".
    /// </summary>
    private static string RetainedGroup(string path) => path switch
    {
        var value when value.StartsWith(Prefix + "sources/", StringComparison.Ordinal) => "captured sources",
        var value when value.StartsWith("inputs/electrical/symbol-", StringComparison.Ordinal) => "accepted symbol libraries",
        var value when value.StartsWith("inputs/electrical/footprint-", StringComparison.Ordinal) => "accepted footprints",
        var value when value.StartsWith("history/", StringComparison.Ordinal) => "retained history",
        var value when value.StartsWith("inputs/", StringComparison.Ordinal) => "reviewed inputs",
        _ => "specification records"
    };

    /// <summary>Appends immutable evidence to the current revision's ledger and manifest.</summary>
    public static SpecificationSnapshot Append(SpecificationSnapshot before, DesignRevisionHash expectedHash,
        SpecificationEvidenceInput input, string reviewer, Guid operationId)
    {
        ArgumentNullException.ThrowIfNull(before); ArgumentNullException.ThrowIfNull(input);
        // Evidence is only added to a snapshot that passes RequireUnqualifiedDraft.
        before.RequireUnqualifiedDraft();
        // The caller must pass the hash of the revision it viewed, so a capture made against a
        // stale view is rejected. An empty operation id is refused because the record id is
        // derived from it.
        if (before.RevisionHash != expectedHash || operationId == Guid.Empty)
            throw new InvalidOperationException("Evidence capture requires the exact viewed revision and an operation identity.");
        ValidateInput(before.Root, input); Text(reviewer, 1000);
        // These three file names also go through their component's Read against the current
        // snapshot. The results are discarded here.
        if (input.FileName == "source-page-reading.json")
            SpecificationSourceReading.Read(before, input.Content);
        if (input.FileName == "bom-comparison.json")
            SpecificationBomComparison.Read(before, input.Content);
        if (input.FileName == "bom-cad-comparison.json")
            SpecificationBomCadComparison.Read(before, input.Content);
        var ledger = before.Package.EvidenceLedger;
        // Checked before any record is built, so the 257th capture on one revision fails without
        // touching files.
        if (ledger.EvidenceRecords.Count >= MaximumRecords)
            throw new InvalidOperationException("This revision supports up to 256 evidence captures.");
        // The id depends only on the package id and operation id, so resubmitting the same
        // operation derives the same id and is stopped by the duplicate check below instead of
        // adding a second record.
        var id = EvidenceRecordId.Derive(before.Root.PackageId, new CreationKey("specification-evidence-" + operationId.ToString("N")));
        if (ledger.EvidenceRecords.Any(record => record.Id == id))
            throw new InvalidOperationException("This evidence operation already exists. Reopen its saved receipt.");
        // An ordinal-keyed copy of every exported file. Append edits this copy and reopens a
        // snapshot from it, so the input snapshot is left unchanged.
        var files = before.ExportFiles().ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Evidence paths are content-derived, so a path may be written again only with identical
        // bytes. A copy of the bytes is stored.
        void Put(ArtifactRef artifact, byte[] bytes)
        {
            if (files.TryGetValue(artifact.RelativePath, out var old) && !old.SequenceEqual(bytes))
                throw new InvalidDataException("A retained evidence path cannot change its bytes.");
            files[artifact.RelativePath] = bytes.ToArray();
        }
        // ValidateInput already confirmed a media type exists for this extension, so the
        // dictionary index cannot miss.
        string extension = Path.GetExtension(input.FileName).ToLowerInvariant();
        // The path is built from the content digest, so two captures of identical bytes share one
        // source file and Put accepts the second write.
        var source = Artifact(Prefix + "sources/" + Digest(input.Content) + extension, input.Content, MediaTypes[extension]);
        // The context is the canonical JSON of the revision root. ContextArtifact derives its path
        // from these bytes, so every capture on the same root reuses one context file.
        var context = CanonicalDesignJson.SerializeToUtf8Bytes(before.Root);
        var contextRef = ContextArtifact(before.Root, context);
        // The record shape must match what ValidateRetained accepts. That means one artifact input
        // for the context, one "interpretation" claim linked to the related objects and the
        // "outcome" result, five text results, no calculations and one source attachment. Seal is
        // called before RecordArtifact reads the record hash for the file name.
        var record = new EvidenceRecord("torlavo.design.evidence-record", "v1", id, before.Root.PackageId,
            before.Root.Revision, before.RevisionHash, Kind, [new EvidenceInput("artifact", contextRef)],
            Producer, "v1", Producer, "v1",
            [new EvidenceClaim("interpretation", input.Statement,
            input.RelatedObjectIds.Select(StableDesignId.Parse).ToArray(), ["outcome"])], [],
            [Result("title", input.Title), Result("locator", input.Locator), Result("outcome", input.Outcome),
                Result("reviewer", reviewer), Result("file-name", input.FileName)], [source],
            input.ReviewedAt).Seal();
        var recordBytes = CanonicalDesignJson.SerializeToUtf8Bytes(record);
        var recordRef = RecordArtifact(record, recordBytes);
        // Files are written only after the record is sealed and serialized. Any collision with
        // different existing bytes throws before the ledger or manifest is rebuilt.
        Put(source, input.Content); Put(contextRef, context); Put(recordRef, recordBytes);
        // The extended ledger keeps the earlier header values and records, adds the new one, and
        // is built with empty verification reports and gate decisions and two null trailing
        // values. ValidateAppendOf then checks it against the previous ledger.
        var extended = new EvidenceLedger(ledger.SchemaId, ledger.SchemaVersion, ledger.Id,
            ledger.PackageId, ledger.PackageRevision, ledger.DesignRevisionHash,
            ledger.EvidenceRecords.Concat([record]).ToArray(),
            Array.Empty<VerificationReport>(), Array.Empty<GateDecision>(),
            null, null);
        extended.ValidateAppendOf(ledger);
        var manifestBefore = before.Package.ArtifactManifest;
        var entries = Entries(record, contextRef);
        // DistinctBy keeps the first entry per path, so an existing entry for a shared source or
        // context file stays unchanged and only new paths gain entries.
        var manifest = new ArtifactManifest(manifestBefore.SchemaId, manifestBefore.SchemaVersion,
            manifestBefore.Id, manifestBefore.PackageId, manifestBefore.PackageRevision,
            manifestBefore.DesignRevisionHash,
            manifestBefore.Entries.Concat(entries).DistinctBy(entry => entry.Artifact.RelativePath).ToArray());
        var package = before.Package;
        // The package is rebuilt around the new manifest and ledger, with empty arrays for
        // artifact sets, proposals, artifact refs, qualifications and legacy provenance.
        var withPackage = new DesignPackage(package.SchemaId, package.SchemaVersion, package.PackageId,
            package.Revision, package.ParentRevision, package.ParentDesignRevisionHash, package.DesignRevisionHash,
            package.RevisionRoot, manifest, Array.Empty<ArtifactSet>(), extended, package.ApprovalLedger,
            Array.Empty<TorlaVo.Core.Design.Changes.DesignProposal>(), Array.Empty<ArtifactRef>(),
            Array.Empty<ArtifactQualification>(), Array.Empty<LegacyPackageHashProvenance>());
        // Both JSON documents are replaced in the copy and the snapshot is reopened from the
        // complete file set, so Open sees the record, its files and the updated manifest together.
        files["design-package.json"] = CanonicalDesignJson.SerializeToUtf8Bytes(withPackage);
        files["artifact-manifest.json"] = CanonicalDesignJson.SerializeToUtf8Bytes(manifest);
        return SpecificationSnapshot.Open(files);
    }

    /// <summary>
    /// Returns views newest first by RecordedAt, then by ordinal id. It combines owned records from
    /// the live ledger with every record from archived ledgers.
    /// </summary>
    public static IReadOnlyList<SpecificationEvidenceView> Read(SpecificationSnapshot snapshot)
    {
        var files = snapshot.ExportFiles();
        var selections = new SpecificationSupportingInputScope(snapshot);
        var records = snapshot.Package.EvidenceLedger.EvidenceRecords.Where(IsOwned).ToList();
        // Archived ledgers are read in ordinal path order, although the final order comes from the
        // sort below.
        foreach (string path in files.Keys.Where(path => path.StartsWith(HistoryPrefix, StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)) records.AddRange(ReadLedger(files[path]).EvidenceRecords);
        return records.OrderByDescending(record => record.RecordedAt).ThenBy(record => record.Id.ToString(), StringComparer.Ordinal)
            .Select(record =>
            {
                // Collects the titles of supporting inputs the scope reports as replacing this
                // record's source for its linked subjects.
                string[] updates = selections.Replacing(record.Attachments[0], record.Claims.SelectMany(claim => claim.SubjectIds)
                    .Select(id => id.ToString())).Select(item => item.Title).ToArray();
                // The final flag is true when the record was bound to a revision hash other than
                // the snapshot's, as archived records are, or when any source updates were found.
                return new SpecificationEvidenceView(record,
                    Value(record, "title"), Value(record, "locator"), record.Claims[0].Statement, Value(record, "outcome"),
                    Value(record, "reviewer"), record.Attachments[0], record.DesignRevisionHash != snapshot.RevisionHash ||
                        updates.Length != 0) { SourceUpdates = updates };
            })
            .ToArray();
    }

    /// <summary>Counts the distinct retained evidence paths, or -1 when the ledger holds records this capture does not own.</summary>
    internal static int EditableManifestAdditionCount(DesignPackage package,
        IReadOnlyDictionary<string, byte[]> files)
    {
        // The -1 result signals a ledger holding records this class does not own. In that case
        // retention is not validated.
        if (package.EvidenceLedger.EvidenceRecords.Any(record => !IsOwned(record))) return -1;
        ValidateRetained(package, files);
        // Counts the union of input, attachment and record paths. For example, two records on one
        // root sharing a source give 1 context + 1 source + 2 records = 4.
        return package.EvidenceLedger.EvidenceRecords.SelectMany(record =>
            record.Inputs.Select(input => input.Artifact.RelativePath).Concat(record.Attachments.Select(artifact => artifact.RelativePath))
                .Append(RecordArtifact(record, CanonicalDesignJson.SerializeToUtf8Bytes(record)).RelativePath))
            .Distinct(StringComparer.Ordinal).Count();
    }

    internal static void ArchiveCurrent(SpecificationSnapshot snapshot, IDictionary<string, byte[]> files)
    {
        // An empty ledger leaves no history file, which matches ValidateSuccessor skipping the
        // archive check in that case.
        if (snapshot.Package.EvidenceLedger.EvidenceRecords.Count == 0) return;
        string path = HistoryPath(snapshot.Root.Revision);
        var bytes = CanonicalDesignJson.SerializeToUtf8Bytes(snapshot.Package.EvidenceLedger);
        // Rewriting the same revision's archive is allowed only with identical bytes, so archiving
        // twice is idempotent.
        if (files.TryGetValue(path, out var old) && !old.SequenceEqual(bytes))
            throw new InvalidDataException("An archived evidence ledger cannot change.");
        files[path] = bytes;
    }

    public static void ValidateSuccessor(SpecificationSnapshot before, SpecificationSnapshot after)
    {
        var beforeFiles = before.ExportFiles();
        var afterFiles = after.ExportFiles();
        // RetainedPaths validates the earlier snapshot first. Every one of its evidence, context
        // and history files must then exist with identical bytes in the successor.
        foreach (var path in RetainedPaths(before))
            if (!afterFiles.TryGetValue(path, out var bytes) || !beforeFiles[path].SequenceEqual(bytes))
                throw new InvalidDataException("Specification history must retain every earlier evidence file exactly.");
        // Within one revision hash, the successor's ledger may only append to the earlier ledger.
        if (before.RevisionHash == after.RevisionHash)
        {
            after.Package.EvidenceLedger.ValidateAppendOf(before.Package.EvidenceLedger);
            return;
        }
        if (before.Package.EvidenceLedger.EvidenceRecords.Count == 0) return;
        // A new revision must carry the earlier ledger archived at the earlier revision's history
        // path, serialized exactly as ArchiveCurrent writes it.
        if (!afterFiles.TryGetValue(HistoryPath(before.Root.Revision), out var archived) ||
            !archived.SequenceEqual(CanonicalDesignJson.SerializeToUtf8Bytes(before.Package.EvidenceLedger)))
            throw new InvalidDataException("A specification successor must retain its previous evidence ledger exactly.");
    }

    public static IReadOnlyList<string> RetainedPaths(SpecificationSnapshot snapshot)
    {
        var files = snapshot.ExportFiles();
        // Validation runs first, so every path returned is bound by some record and passes the
        // size budgets.
        ValidateRetained(snapshot.Package, files);
        return files.Keys.Where(path => path.StartsWith(Prefix, StringComparison.Ordinal) ||
            path.StartsWith(ContextPrefix, StringComparison.Ordinal) || path.StartsWith(HistoryPrefix, StringComparison.Ordinal)).ToArray();
    }

    internal static void ValidateRetained(DesignPackage package, IReadOnlyDictionary<string, byte[]> files)
    {
        // Collects every path bound by a live or archived record. The orphan check at the end
        // rejects evidence or context files missing from this set.
        var required = new HashSet<string>(StringComparer.Ordinal);
        // verifyManifest is true only for the live ledger. Archived records are checked for their
        // bytes but not for manifest entries.
        void ValidateRecords(IReadOnlyList<EvidenceRecord> records, DesignRevisionRoot root, bool verifyManifest)
        {
            if (records.Count == 0) return;
            var live = root.EnumerateLiveStableIds().ToHashSet();
            var context = ContextArtifact(root, CanonicalDesignJson.SerializeToUtf8Bytes(root));
            // Revision 1 hashes its root directly, while later revisions need the stored lineage
            // to compute the successor hash that Append would have recorded.
            var expected = root.Revision == 1 ? DesignRevisionHasher.Compute(root) : Successor(root);
            foreach (var record in records)
            {
                // Mirrors the exact record shape Append produces; any extra claim, result, input,
                // attachment, signature or position is refused.
                if (!record.IsQualifiable || !IsOwned(record) || record.ProducerVersion != "v1" ||
                    record.ToolId != Producer || record.ToolVersion != "v1" || record.PackageId != root.PackageId ||
                    record.PackageRevision != root.Revision || record.Claims.Count != 1 ||
                    record.Claims[0].ClaimId != "interpretation" || record.Claims[0].ResultIds.Count != 1 ||
                    record.Claims[0].ResultIds[0] != "outcome" ||
                    record.Results.Count != 5 || record.Calculations.Count != 0 || record.Inputs.Count != 1 ||
                    record.Attachments.Count != 1 || record.Signature is not null || record.LedgerPosition is not null ||
                    record.ProposalGeneration is not null || !record.RecordedAt.IsKnown)
                    throw new InvalidDataException("Unsupported specification evidence capture.");
                // Same limits ValidateInput applies at capture time: 1000 characters for the
                // reviewer, 200 for the file name, 8000 for the rest.
                foreach (string key in new[] { "title", "locator", "outcome", "reviewer", "file-name" })
                    Text(Value(record, key), key switch { "reviewer" => 1000, "file-name" => 200, _ => 8000 });
                Text(record.Claims[0].Statement, 8000);
                if (Value(record, "file-name").IndexOfAny(['/', '\\', ':']) >= 0)
                    throw new InvalidDataException("Evidence source names must not contain paths.");
                if (!Outcomes.Contains(Value(record, "outcome")))
                    throw new InvalidDataException("Unknown evidence interpretation.");
                // Subject ids must be 1–128 distinct ids that are live in the root the record was
                // captured against.
                if (record.Claims[0].SubjectIds.Count is < 1 or > 128 ||
                    record.Claims[0].SubjectIds.Any(id => !live.Contains(id)) ||
                    record.Claims[0].SubjectIds.Distinct().Count() != record.Claims[0].SubjectIds.Count)
                    throw new InvalidDataException("Evidence links must resolve in the captured specification.");
                if (record.DesignRevisionHash != expected) throw new InvalidDataException("Evidence binds different intent.");
                var sourceRef = record.Attachments[0];
                // The record's input must be the context artifact recomputed from the root here. A
                // record can only be validated against the exact root it was captured from.
                if (!record.Inputs.All(input => input.Kind == "artifact" && input.Artifact is not null) ||
                    !record.Inputs.Any(input => SpecificationMeasurement.SameSource(input.Artifact!, context)))
                    throw new InvalidDataException("Evidence must bind its source and exact specification context.");
                // Source, context and record files must all be present with matching content
                // hashes. Each path is then marked as bound.
                foreach (var artifact in new[] { sourceRef, context, RecordArtifact(record, CanonicalDesignJson.SerializeToUtf8Bytes(record)) })
                {
                    if (!files.TryGetValue(artifact.RelativePath, out var bytes) ||
                        ArtifactHash.Compute(bytes) != artifact.ContentHash)
                        throw new InvalidDataException("Missing or altered retained evidence bytes.");
                    required.Add(artifact.RelativePath);
                }
                // Re-derives the source reference from the stored bytes: the media type for the
                // lowercase extension, the producer, the content-hash path, a size of 1 byte up to
                // the per-type limit, and SameSource against a freshly built reference.
                var extension = Path.GetExtension(Value(record, "file-name")).ToLowerInvariant();
                if (!MediaTypes.TryGetValue(extension, out var media) || sourceRef.ProducerId != Producer ||
                    sourceRef.ProducerVersion != "v1" || sourceRef.MediaType != media ||
                    sourceRef.RelativePath != Prefix + "sources/" + sourceRef.ContentHash.ToString()[7..] + extension ||
                    files[sourceRef.RelativePath].Length is < 1 || files[sourceRef.RelativePath].Length > SourceByteLimit(Value(record, "file-name")) ||
                    !SpecificationMeasurement.SameSource(sourceRef, Artifact(sourceRef.RelativePath,
                        files[sourceRef.RelativePath], media)))
                    throw new InvalidDataException("Unsupported retained source file.");
                if (!verifyManifest) continue;
                foreach (var entry in Entries(record, context))
                {
                    // SingleOrDefault throws if two manifest entries share a path. Otherwise the
                    // entry must serialize identically to the one Entries rebuilds.
                    var matching = package.ArtifactManifest.Entries.SingleOrDefault(value =>
                        value.Artifact.RelativePath == entry.Artifact.RelativePath);
                    if (matching is null || CanonicalDesignJson.Serialize(matching) != CanonicalDesignJson.Serialize(entry))
                        throw new InvalidDataException("An evidence manifest entry does not match its record.");
                }
            }
        }
        // For a root at revision 3, this loads history/revision-1.json and revision-2.json and
        // calls ComputeSuccessor(rev 2, root, [rev 1]). A missing revision file throws.
        DesignRevisionHash Successor(DesignRevisionRoot root)
        {
            var lineage = new List<DesignRevisionRoot>();
            for (long revision = 1; revision < root.Revision; revision++)
            {
                if (!files.TryGetValue($"history/revision-{revision}.json", out var bytes))
                    throw new InvalidDataException("Evidence needs the complete specification lineage.");
                lineage.Add(CanonicalDesignJson.Deserialize<DesignRevisionRoot>(Encoding.UTF8.GetString(bytes)));
            }
            return DesignRevisionHasher.ComputeSuccessor(lineage[^1], root, lineage.Take(lineage.Count - 1).ToArray());
        }
        // The live ledger is checked first, against the current revision root and with manifest
        // checks.
        ValidateRecords([.. package.EvidenceLedger.EvidenceRecords.Where(IsOwned)], package.RevisionRoot, true);
        foreach (string path in files.Keys.Where(path => path.StartsWith(HistoryPrefix, StringComparison.Ordinal)))
        {
            var ledger = ReadLedger(files[path]);
            // Each archive must belong to this package and an earlier revision, sit at the path
            // for its own revision, and hold 1–256 owned records. It may have no reports,
            // decisions, trace index or extension data.
            if (!ledger.IsSupportedForQualification || ledger.PackageId != package.PackageId ||
                ledger.PackageRevision >= package.Revision || path != HistoryPath(ledger.PackageRevision) ||
                ledger.EvidenceRecords.Count is < 1 or > MaximumRecords ||
                ledger.EvidenceRecords.Any(record => !IsOwned(record)) || ledger.VerificationReports.Count != 0 ||
                ledger.GateDecisions.Count != 0 || ledger.EvidenceTraceIndex is not null || ledger.ExtensionData.Count != 0)
                throw new InvalidDataException("Unsupported archived specification evidence ledger.");
            // Archived records are checked against the historical root stored for their revision,
            // not the current one.
            string predecessor = $"history/revision-{ledger.PackageRevision}.json";
            if (!files.TryGetValue(predecessor, out var intentBytes))
                throw new InvalidDataException("Archived evidence needs its exact historical intent.");
            var root = CanonicalDesignJson.Deserialize<DesignRevisionRoot>(Encoding.UTF8.GetString(intentBytes));
            ValidateRecords(ledger.EvidenceRecords, root, false);
        }
        // History files are exempt from the orphan check; only evidence and context files must be
        // bound.
        if (files.Keys.Any(path => (path.StartsWith(Prefix, StringComparison.Ordinal) ||
            path.StartsWith(ContextPrefix, StringComparison.Ordinal)) && !required.Contains(path)))
            throw new InvalidDataException("An evidence file has no retained record binding.");
        // The byte budgets apply only when some evidence is bound. The error message appends
        // DescribeRetained so the user sees what takes the space.
        if (required.Count > 0)
        {
            long total = files.Sum(pair => (long)pair.Value.Length + Encoding.UTF8.GetByteCount(pair.Key));
            if (total > MaximumSnapshotBytes || CanonicalDesignJson.SerializeToUtf8Bytes(files).Length > MaximumSerializedSnapshotBytes)
                throw new InvalidDataException("Specification files with evidence must fit within 80 MiB including retained history, so draft and frozen-version responses remain readable. " + DescribeRetained(files));
        }
    }

    private static void ValidateInput(DesignRevisionRoot root, SpecificationEvidenceInput input)
    {
        Text(input.Title, 8000); Text(input.Locator, 8000); Text(input.Statement, 8000); Text(input.FileName, 200);
        // The extension check ignores case through MediaTypes. Content must be 1 byte up to the
        // limit for its extension, and the outcome must be one of Outcomes.
        if (input.FileName.IndexOfAny(['/', '\\', ':']) >= 0 || !MediaTypes.ContainsKey(Path.GetExtension(input.FileName)) ||
            input.Content is null || input.Content.Length is < 1 || input.Content.Length > SourceByteLimit(input.FileName) ||
            !Outcomes.Contains(input.Outcome) || !input.ReviewedAt.IsKnown)
            throw new ArgumentException("Choose a PDF, text, CSV, JSON, PNG or JPEG source and an evidence interpretation. " + SourceLimitDescription + ".");
        var live = root.EnumerateLiveStableIds().Select(id => id.ToString()).ToHashSet(StringComparer.Ordinal);
        // Ids are compared as ordinal strings against the live stable ids of the viewed root.
        // Duplicates or unknown ids are rejected.
        if (input.RelatedObjectIds is not { Count: >= 1 and <= 128 } ||
            input.RelatedObjectIds.Distinct(StringComparer.Ordinal).Count() != input.RelatedObjectIds.Count ||
            input.RelatedObjectIds.Any(id => !live.Contains(id)))
            throw new ArgumentException("Link evidence to 1–128 distinct objects in this specification.");
    }

    /// <summary>
    /// Both values must match; a record with this kind but another producer is treated as foreign.
    /// </summary>
    private static bool IsOwned(EvidenceRecord record) => record.EvidenceKind == Kind && record.ProducerId == Producer;
    /// <summary>
    /// Requires exactly one text result with this id. A missing result throws InvalidDataException,
    /// and duplicates make SingleOrDefault throw.
    /// </summary>
    private static string Value(EvidenceRecord record, string key) => record.Results.SingleOrDefault(result =>
        result.ResultId == key && result.ValueKind == "text")?.TextValue ?? throw new InvalidDataException("Evidence capture is missing its typed review metadata.");
    private static void Text(string? value, int maximum)
    {
        // Whitespace-only text is rejected. Length is counted in UTF-16 characters.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum)
            throw new ArgumentException($"Evidence text must contain 1–{maximum} characters.");
    }
    /// <summary>
    /// The key fills both of the first two fields, and only the text value is set.
    /// </summary>
    private static EvidenceResult Result(string key, string value) => new(key, key, "text", null, value, null, null, null);
    /// <summary>
    /// The manifest rows for one record: its source, its context and the record file carrying
    /// subject ids, record id and record hash. ValidateRetained compares stored entries against
    /// exactly these.
    /// </summary>
    private static ArtifactManifestEntry[] Entries(EvidenceRecord record, ArtifactRef context) =>
    [
        new("source-document", "evidence-attachment", record.Attachments[0]),
        new("specification-context", "materialization", context),
        new(Kind, "evidence-record", RecordArtifact(record, CanonicalDesignJson.SerializeToUtf8Bytes(record)),
            record.Claims[0].SubjectIds, record.Id.Value, record.EvidenceRecordHash.Value.Value)
    ];
    private static EvidenceLedger ReadLedger(byte[] bytes) =>
        CanonicalDesignJson.Deserialize<EvidenceLedger>(Encoding.UTF8.GetString(bytes));
    private static string HistoryPath(long revision) => $"{HistoryPrefix}revision-{revision}.json";
    /// <summary>
    /// The file-name text taken from the content hash string starting at index 7. ValidateRetained
    /// applies the same slice when it checks source paths.
    /// </summary>
    private static string Digest(byte[] bytes) => ArtifactHash.Compute(bytes).ToString()[7..];
    private static ArtifactRef Artifact(string path, byte[] bytes, string mediaType) =>
        new(path, ArtifactHash.Compute(bytes), mediaType, Producer, "v1");
    /// <summary>
    /// Besides the byte hash, the reference carries canonical hashes of the root's contract, graph,
    /// constraints, physical plan and trace graph.
    /// </summary>
    private static ArtifactRef ContextArtifact(DesignRevisionRoot root, byte[] bytes) =>
        new(ContextPrefix + Digest(bytes) + ".json", ArtifactHash.Compute(bytes), "application/json", Producer, "v1",
            new object[] { root.DesignContract, root.LogicalDesignGraph, root.ConstraintSet,
                root.PhysicalDesignPlan, root.TraceGraph }.Select(CanonicalDesignJson.ComputeHash).ToArray());
    /// <summary>
    /// The file name comes from the sealed record hash, while the content hash comes from the
    /// serialized bytes.
    /// </summary>
    private static ArtifactRef RecordArtifact(EvidenceRecord record, byte[] bytes) =>
        Artifact(Prefix + "records/" + record.EvidenceRecordHash.Value.ToString()[7..] + ".json", bytes, "application/json");
}
