/*
 * Lists the saved remote-session request files under the journal's remote-specifications folder
 * and reads them back for analysis. Read first captures and sorts every candidate file, then
 * hashes that listing into a fingerprint, then reads one keyset page of entries. A follow-up page
 * is served only if a fresh capture produces the same fingerprint. Inspect re-reads one listed
 * request and checks it against the listed values. File reads take the target's session.lock with
 * no sharing, and every path walk rejects symbolic links and junctions. Failures in a single file
 * become entries with an issue text, while a budget overrun fails the whole call.
 */
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Specification;

/// <summary>Finds saved remote-session requests as one bounded analysis-only catalogue.</summary>
public static class SpecificationRequestDiscovery
{
    /// <summary>
    /// PageSize caps the entries on one page. MaximumTargets caps the top-level directory entries
    /// scanned, and MaximumEntries caps the archive files scanned.
    /// </summary>
    public const int PageSize = 16,
        MaximumTargets = 4096,
        MaximumEntries = 65536;
    /// <summary>
    /// Byte budget for one page, summed over the bytes actually read from each entry.
    /// </summary>
    public const long MaximumPageBytes = 128L * 1024 * 1024;

    /// <summary>Captures the complete request set, then reads one keyset page.</summary>
    public static SpecificationRequestCatalog Read(string journalRoot, SpecificationRequestQuery query, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArtifactHash hash;
        // A continuation key is only accepted together with the fingerprint of the listing it came
        // from, and that fingerprint must parse as an artifact hash.
        if ((query.ExpectedFingerprint != null && !ArtifactHash.TryParse(query.ExpectedFingerprint, out hash)) || (query.AfterKey != null && query.ExpectedFingerprint == null))
            throw new ArgumentException("Refresh saved requests before loading another page.");
        if (query.AfterKey != null) ValidateKey(query.AfterKey);
        string root = Root(journalRoot);
        RequestFile[] all = Capture(root, query.IncludeCompleted, token);
        // Every captured record takes part in the hash: key, length, write ticks, attributes and
        // issue. A file that grows, is rewritten or changes state between two calls therefore
        // changes the fingerprint.
        string fingerprint = CanonicalDesignJson.ComputeHash(new { query.IncludeCompleted, Files = all }).ToString();
        if (query.ExpectedFingerprint != null && query.ExpectedFingerprint != fingerprint)
            throw new InvalidOperationException("The retained requests changed. Refresh the list before loading another page.");
        var entries = new List<SpecificationRetainedRequest>();
        // Capture returns keys in ordinal order, so an ordinal comparison with the last key of the
        // previous page resumes right after it.
        var candidates = all.Where(file => query.AfterKey == null || string.CompareOrdinal(file.Key, query.AfterKey) > 0).ToArray();
        long bytes = 0;
        foreach (RequestFile file in candidates.Take(PageSize))
        {
            token.ThrowIfCancellationRequested();
            // The first entry is always attempted. After that, the page stops before a file whose
            // size, added to the bytes already read, would exceed the page budget. Files above the
            // fixed per-file bound never trigger this stop.
            if (entries.Count > 0 && file.Length <= 33562624L && bytes + file.Length > MaximumPageBytes) break;
            entries.Add(ReadEntry(root, file, ref bytes));
        }
        token.ThrowIfCancellationRequested();
        // When candidates remain beyond the page, the last returned key becomes the continuation
        // key. With no candidates at all, both counts are zero and the key is null.
        return new(fingerprint, entries, candidates.Length > entries.Count ? entries[^1].StorageKey : null);
    }

    /// <summary>Reopens a selected request through a normal adjacent, non-upgrading lease.</summary>
    public static SpecificationRemoteCommand Inspect(string journalRoot, SpecificationRetainedRequest expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        // Only entries read without an issue carry a file hash, so issue entries are rejected
        // here.
        if (expected.Issue != null || expected.FileHash == null) throw new InvalidDataException("This request needs file inspection before it can be used.");
        string root = Root(journalRoot); ValidateKey(expected.StorageKey);
        using FileStream? lease = ReadLease(root, expected.StorageKey.Split('/')[0]);
        // This uses the same fixed per-file bound as the stop check in Read.
        var stored = ReadBound(root, expected.StorageKey, 33562624L);
        // The target, operation, actor, kind, file hash and state folder must all match the listed
        // entry, so a file replaced after listing is refused.
        if (stored.FileHash != expected.FileHash || stored.Command.Target != expected.Target || stored.Command.OperationId != expected.OperationId || stored.Command.ActorId != expected.ActorId || stored.Command.Kind != expected.Kind || State(expected.StorageKey) != expected.State)
            throw new InvalidOperationException("The retained request changed. Refresh and review its current contents.");
        return stored.Command;
    }

    private static SpecificationRetainedRequest ReadEntry(string root, RequestFile file, ref long bytes)
    {
        // The state comes from the key, so it is available even when reading fails.
        string state = State(file.Key); long read = 0;
        try
        {
            if (file.Issue != null) throw new IOException(file.Issue);
            using FileStream? lease = ReadLease(root, file.Key.Split('/')[0]);
            // The read limit is whatever remains of the page budget. The first entry on a page can
            // therefore use the whole budget.
            var stored = ReadBound(root, file.Key, MaximumPageBytes - bytes, out read);
            var command = stored.Command;
            return new(file.Key, state, command.Target, command.ActorId, command.OperationId, command.Kind, stored.FileHash, null);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            // Per-file failures become an issue entry with null details instead of ending the
            // page. A busy lock also lands here, because opening the lock file with no sharing
            // fails while another holder has it.
            return new(file.Key, state, null, null, null, null, null, "This retained request is busy, unreadable or inconsistent. Its file has been preserved for inspection.");
        }
        finally { bytes += read; }
    }

    internal static SpecificationStoredRequest ReadBound(string root, string key, long maximumBytes) => ReadBound(root, key, maximumBytes, out _);
    private static SpecificationStoredRequest ReadBound(string root, string key, long maximumBytes, out long bytesRead)
    {
        bytesRead = 0;
        ValidateKey(key);
        string[] parts = key.Split('/');
        byte[] bytes = SpecificationRemoteJournal.ReadBytes(Path.Combine(root, key.Replace('/', Path.DirectorySeparatorChar)), maximumBytes);
        bytesRead = bytes.Length;
        var stored = SpecificationRemoteJournal.ParseStored(bytes);
        // The key's first segment must equal the target's canonical hash minus its first seven
        // characters. A three-part key must also name the command's operation id in "N" format. A
        // file moved under another target or name is refused.
        if (CanonicalDesignJson.ComputeHash(stored.Command.Target).ToString()[7..] != parts[0] ||
            (parts.Length == 3 && parts[2] != stored.Command.OperationId.ToString("N") + ".json"))
            throw new InvalidDataException("The retained request belongs to a different target or operation. Its file has been preserved.");
        return stored;
    }

    /// <summary>
    /// For example, "…/pending.json" maps to "pending", and "…/completed/&lt;guid&gt;.json" maps to
    /// "completed". Two-part archive issue keys map to their folder name.
    /// </summary>
    private static string State(string key) => key.Split('/')[1] == "pending.json" ? "pending" : key.Split('/')[1];
    internal static void ValidateKey(string key)
    {
        string[] parts = key.Split('/');
        // The first segment must be exactly 64 lowercase hex characters.
        bool invalid = parts.Length is < 2 or > 3 || parts[0].Length != 64 || parts[0].Any(character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f'));
        // A two-part key names pending.json or a bare archive folder. The bare-folder form is the
        // key Capture gives an unreadable archive.
        if (!invalid && parts.Length == 2 && parts[1] is not ("pending.json" or "unresolved" or "completed")) invalid = true;
        // The file name must round-trip through Guid "N" formatting and must not be the empty
        // guid. Uppercase hex, braces or hyphens all fail the final equality check.
        if (!invalid && parts.Length == 3 && (parts[1] is not ("unresolved" or "completed") || !parts[2].EndsWith(".json", StringComparison.Ordinal) || !Guid.TryParseExact(parts[2][..^5], "N", out Guid guid) || guid == Guid.Empty || parts[2] != guid.ToString("N") + ".json")) invalid = true;
        if (invalid) throw new ArgumentException("The retained request has an invalid storage identity.", nameof(key));
    }

    private static string Root(string journalRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(journalRoot);
        // The full path is resolved first, so the link check walks absolute ancestors.
        string root = Path.Combine(Path.GetFullPath(journalRoot), "remote-specifications");
        CheckPath(root);
        return root;
    }

    private static RequestFile[] Capture(string root, bool includeCompleted, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A journal with no folder yields an empty listing, so its fingerprint still has a value.
        if (!Directory.Exists(root)) return [];
        var results = new List<RequestFile>();
        int targets = 0, entries = 0;
        foreach (string targetPath in Directory.EnumerateFileSystemEntries(root))
        {
            token.ThrowIfCancellationRequested();
            // Every top-level entry counts toward the target budget before the name filter,
            // including stray files and misnamed folders.
            if (++targets > MaximumTargets) throw new InvalidDataException("The retained request target budget was exceeded.");
            string name = Path.GetFileName(targetPath);
            if (name.Length != 64 || name.Any(character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f'))) continue;
            try { CheckPath(targetPath); }
            catch (IOException) { results.Add(new(name + "/pending.json", 0, 0, FileAttributes.ReparsePoint, "Linked request directory")); continue; }
            string pending = Path.Combine(targetPath, "pending.json");
            if (Path.Exists(pending)) results.Add(Describe(root, pending));
            // Completed archives are scanned only on request. The flag also goes into the
            // fingerprint, so pages cannot mix the two modes.
            foreach (string area in includeCompleted ? new[] { "unresolved", "completed" } : new[] { "unresolved" })
            {
                string archive = Path.Combine(targetPath, area);
                if (!Path.Exists(archive)) continue;
                try
                {
                    CheckPath(archive);
                    foreach (string path in Directory.EnumerateFileSystemEntries(archive))
                    {
                        token.ThrowIfCancellationRequested();
                        // The budget overrun uses its own exception type, an
                        // InvalidOperationException. That type is not caught by the IOException
                        // filter below, so the overrun aborts the whole scan instead of being
                        // recorded as an unreadable archive.
                        if (++entries > MaximumEntries) throw new RequestScanBudgetException();
                        string key = Path.GetRelativePath(root, path).Replace('\\', '/');
                        try { ValidateKey(key); }
                        catch (ArgumentException) { continue; }
                        results.Add(Describe(root, path));
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    results.Add(new(name + "/" + area, 0, 0, FileAttributes.Directory, "Unreadable archive directory"));
                }
            }
            // The results can outgrow the entries counter, because pending files and issue records
            // are not counted there. This check bounds the total after each target.
            if (results.Count > MaximumEntries) throw new RequestScanBudgetException();
        }
        return results.OrderBy(entry => entry.Key, StringComparer.Ordinal).ToArray();
    }

    private static RequestFile Describe(string root, string path)
    {
        string key = Path.GetRelativePath(root, path).Replace('\\', '/');
        try
        {
            var information = new FileInfo(path);
            FileAttributes attributes = information.Attributes;
            // Directories report a length of zero. Directories and reparse points are recorded
            // with an issue, so ReadEntry reports them without opening them.
            return new(key, (attributes & FileAttributes.Directory) == 0 ? information.Length : 0, information.LastWriteTimeUtc.Ticks, attributes, (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ? "Linked or non-file request" : null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return new(key, 0, 0, FileAttributes.None, "Request changed while listing"); }
    }

    private static FileStream? ReadLease(string root, string target)
    {
        string path = Path.Combine(root, target, "session.lock");
        CheckPath(path);
        // A missing lock file yields null, which the callers' using statements accept. The handle
        // opens with no sharing and is held while the request is read.
        return File.Exists(path) ? new(path, FileMode.Open, FileAccess.Read, FileShare.None) : null;
    }

    private static void CheckPath(string path)
    {
        // Walks from the path up through each parent to the filesystem root. Any element that
        // exists, or that is a dangling link whose LinkTarget is set, is rejected if it carries
        // the reparse-point attribute.
        for (FileSystemInfo? current = new FileInfo(path); current != null; current = current is DirectoryInfo directory ? directory.Parent : new FileInfo(current.FullName).Directory)
            if (current.Exists || current.LinkTarget != null)
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Retained request discovery cannot use symbolic links or junctions.");
    }

    /// <summary>
    /// These fields are exactly what the listing fingerprint covers.
    /// </summary>
    private sealed record RequestFile(string Key, long Length, long WrittenTicks, FileAttributes Attributes, string? Issue);
    private sealed class RequestScanBudgetException : InvalidOperationException { public RequestScanBudgetException() : base("The retained request file budget was exceeded.") { } }
}
