/*
 * Builds one page of a workflow discovery catalogue by merging local drafts under the project's
 * .torlavo/design-workflows folder with committed entries from the project's Git repository, when
 * one is found. Read lists candidate workflow names from folder entries and recovery markers, then
 * summarises each draft from its design-package.json under a per-file and a shared byte budget. It
 * then fetches saved entries and hashes the query flags, the saved ref hash and every local
 * summary. The merged identifiers are paged in ordinal order. Each path is checked for reparse
 * points before use.
 */
using System.Text;
using System.Text.Json;
using LibGit2Sharp;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Git.Specification;
using TorlaVo.Specification;
using TorlaVo.Specification.Transport;

namespace TorlaVo.AI.Specification;

/// <summary>Bounded read-only saved and local specification catalogue.</summary>
public static class LocalSpecificationCatalog
{
    /// <summary>Maximum bytes read from one local design package when checking currency.</summary>
    public const int MaximumHeaderBytes = 2 * 1024 * 1024;

    /// <summary>Maximum total bounded local reads in one catalogue summary.</summary>
    public const long MaximumTotalHeaderBytes = 64L * 1024 * 1024;

    /// <summary>Read committed and bounded local summaries without workflow bodies or restore side effects.</summary>
    public static SpecificationDiscoveryCatalog Read(
        string projectDirectory,
        SpecificationCatalogQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        query.Validate();
        var project = Path.GetFullPath(projectDirectory);
        // CheckPath runs on the absolute path, so every real ancestor folder is checked, not only
        // relative segments.
        CheckPath(project);
        if (!Directory.Exists(project)) { throw new DirectoryNotFoundException("Choose an existing project folder first."); }
        var container = Path.Combine(project, ".torlavo", "design-workflows");
        CheckPath(container);
        var workflows = Workflows(container, cancellationToken);
        // The counter is passed by ref into every ReadLocal call, so the 64 MiB budget covers all
        // drafts together. The CatalogBudgetException it raises is not among the types ReadLocal
        // catches, so it aborts the whole Read.
        long totalBytes = 0;
        var local = workflows.Select(workflow => ReadLocal(container, workflow, ref totalBytes, cancellationToken)).ToArray();
        var saved = ReadGit(project, query, cancellationToken);
        // Each local summary's status is the content hash of its package bytes, so editing any
        // draft changes this catalogue hash even when the Git ref hash is unchanged.
        var discoveryHash = query.IncludeTrackedDrafts
            ? CanonicalDesignJson.ComputeHash(new
            {
                kind = "local-specification-catalog/v2",
                includeFrozen = query.IncludeFrozen,
                includeTrackedDrafts = query.IncludeTrackedDrafts,
                savedRefHash = saved.RefHash,
                local
            }).ToString()
            : CanonicalDesignJson.ComputeHash(new
            {
                kind = "local-specification-catalog/v1", query.IncludeFrozen, savedRefHash = saved.RefHash, local
            }).ToString();
        // The hash is handed to the query before any page is built, and it includes local state as
        // well as the saved ref.
        query.RequireReferenceHash(discoveryHash);
        // All local workflows are listed, but the saved side is only one Git page. Example: local
        // [a, c], saved [b, c], AfterWorkflow "a" gives [b, c] after ordinal filtering,
        // de-duplication and sorting.
        var merged = new[] { local.Select(entry => entry.WorkflowId), saved.Entries.Select(entry => entry.WorkflowId) }
            .SelectMany(identifiers => identifiers).Where(workflow => query.AfterWorkflow is null || string.CompareOrdinal(workflow, query.AfterWorkflow) > 0)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // The page holds at most 16 identifiers. Each entry pairs the matching saved and local
        // records, or null when that side has none.
        var entries = merged.Take(16).Select(workflow => new SpecificationDiscoveryEntry(
            workflow,
            saved.Entries.FirstOrDefault(entry => entry.WorkflowId == workflow),
            local.FirstOrDefault(entry => entry.WorkflowId == workflow))).ToArray();
        cancellationToken.ThrowIfCancellationRequested();
        // More pages exist when the merge overflowed 16 or Git reports its own continuation. The
        // cursor is the last identifier shown, which the next call filters past.
        var hasMore = merged.Length > entries.Length || saved.NextWorkflow is not null;
        var next = hasMore ? entries[^1].WorkflowId : null;
        return new SpecificationDiscoveryCatalog(discoveryHash, entries, next);
    }

    /// <summary>Inspect one exact local workflow without refreshing it or changing its state.</summary>
    public static SpecificationLocalDraft Inspect(string projectDirectory, string workflow, CancellationToken cancellationToken = default)
    {
        SpecificationRemoteProtocol.ValidateWorkflow(workflow);
        var project = Path.GetFullPath(projectDirectory);
        var container = Path.Combine(project, ".torlavo", "design-workflows");
        CheckPath(container);
        // This counter is discarded and starts at zero for one file that is already capped at 2
        // MiB, so the shared 64 MiB budget never applies to Inspect.
        long ignored = 0;
        return ReadLocal(container, workflow, ref ignored, cancellationToken);
    }

    private static SpecificationProjectCatalog ReadGit(string project, SpecificationCatalogQuery query, CancellationToken token)
    {
        // Without a repository, saved entries are empty and the ref hash is taken over an empty
        // array.
        if (Repository.Discover(project) is null)
        { return new SpecificationProjectCatalog(query.ReferenceHash(Array.Empty<object>()), Array.Empty<SpecificationCatalogEntry>(), null); }
        var git = new SpecificationGitRepository(project, "reader");
        // A first unpaged call supplies the RefHash. When a cursor is present, a second call uses
        // that hash with the cursor, so paging happens against the ref just read.
        var first = git.Catalog(new SpecificationCatalogQuery(null, null, query.IncludeFrozen, query.IncludeTrackedDrafts), token);
        return query.AfterWorkflow is null ? first : git.Catalog(new SpecificationCatalogQuery(query.AfterWorkflow, first.RefHash, query.IncludeFrozen, query.IncludeTrackedDrafts), token);
    }

    private static string[] Workflows(string container, CancellationToken token)
    {
        if (!Directory.Exists(container)) { return Array.Empty<string>(); }
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var entries = 0;
        foreach (var path in Directory.EnumerateFileSystemEntries(container))
        {
            token.ThrowIfCancellationRequested();
            // Every directory entry counts toward this limit, including skipped ones. Only
            // accepted distinct identifiers count toward the 4,096 limit below.
            if (++entries > 24_576) { throw new InvalidDataException("This project exceeds the local catalogue directory budget."); }
            var name = Path.GetFileName(path);
            // Dot-prefixed entries count only as recovery markers. Example: ".abc.journal.json"
            // drops the leading dot and 13 trailing characters, giving "abc". ".abc.pending" drops
            // 8, also giving "abc". Lock files and other hidden entries are skipped.
            if (name.StartsWith('.'))
            {
                if (name.EndsWith(".journal.json", StringComparison.Ordinal))
                { name = name[1..^13]; }
                else if (name.EndsWith(".pending", StringComparison.Ordinal))
                { name = name[1..^8]; } else { continue; }
            }
            // Accepted identifiers are 1 to 80 characters of lowercase ASCII letters, digits,
            // underscore or hyphen.
            if (name.Length is < 1 or > 80 || !name.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-')) { continue; }
            identifiers.Add(name);
            if (identifiers.Count > 4_096) { throw new InvalidDataException("This project exceeds the local catalogue workflow budget."); }
        }
        return identifiers.Order(StringComparer.Ordinal).ToArray();
    }

    private static SpecificationLocalDraft ReadLocal(string container, string workflow, ref long bytes, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var directory = Path.Combine(container, workflow);
        // These values are computed before the try block so the catch block can report them even
        // if CheckPath throws.
        var present = Directory.Exists(directory) || File.Exists(directory);
        var recovery = Path.Exists(Path.Combine(container, $".{workflow}.journal.json")) || Path.Exists(Path.Combine(container, $".{workflow}.pending"));
        var status = "unreadable";
        try
        {
            CheckPath(directory);
            var lockPath = Path.Combine(container, $".{workflow}.lock");
            CheckPath(lockPath);
            // Opening an existing lock with FileShare.None fails with an IOException while another
            // handle holds it. That ends in the busy result.
            using var lockStream = File.Exists(lockPath) ? new FileStream(lockPath, FileMode.Open, FileAccess.Read, FileShare.None) : null;
            // Presence and recovery are re-read after the lock is held, so they reflect the state
            // under the lock.
            present = Directory.Exists(directory) || File.Exists(directory);
            recovery = Path.Exists(Path.Combine(container, $".{workflow}.journal.json")) || Path.Exists(Path.Combine(container, $".{workflow}.pending"));
            // The removal message is only given when no journal or pending marker exists.
            if (!present) { return new SpecificationLocalDraft(workflow, workflow, null, null, false, recovery, "absent", recovery ? null : "The local draft was removed. Refresh the catalogue."); }
            var path = Path.Combine(directory, "design-package.json");
            CheckPath(path);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > MaximumHeaderBytes) { throw new InvalidDataException("The local summary is too large."); }
            bytes += stream.Length;
            if (bytes > MaximumTotalHeaderBytes) { throw new CatalogBudgetException(); }
            // The int cast cannot overflow because the length is already capped at 2 MiB.
            var all = new byte[(int)stream.Length];
            stream.ReadExactly(all);
            token.ThrowIfCancellationRequested();
            // The status becomes the content hash once the bytes are read, so a later parse
            // failure still reports that hash instead of "unreadable".
            status = ArtifactHash.Compute(all).ToString();
            // The strict UTF-8 decoder throws DecoderFallbackException, an ArgumentException, on
            // invalid bytes. The catch filter turns that into an unreadable result.
            var package = CanonicalDesignJson.Deserialize<DesignPackage>(new UTF8Encoding(false, true).GetString(all));
            var product = package?.RevisionRoot?.DesignContract?.ProductName ?? throw new InvalidDataException("The local summary has no product name.");
            if (string.IsNullOrWhiteSpace(product) || package.RevisionRoot.Revision < 1 || !package.DesignRevisionHash.IsKnown)
            { throw new InvalidDataException("The local summary is incomplete."); }
            return new SpecificationLocalDraft(
                workflow, product.Length > 200 ? product[..200] + "…" : product, package.RevisionRoot.Revision,
                package.DesignRevisionHash, true, recovery, status, null);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            return new SpecificationLocalDraft(workflow, workflow, null, null, present, recovery, status, "The local summary is busy or unreadable. Close another writer or open this specification to inspect its files.");
        }
    }

    /// <summary>
    /// This derives from InvalidOperationException, which the catch filter in ReadLocal does not
    /// match.
    /// </summary>
    private sealed class CatalogBudgetException() : InvalidOperationException("This project exceeds the local catalogue summary byte budget.");

    private static void CheckPath(string path)
    {
        // The loop walks from the path itself through each parent up to the root. Missing items
        // are skipped unless they are dangling links, and any existing item marked as a reparse
        // point stops discovery.
        for (FileSystemInfo? item = new FileInfo(path); item is not null; item = item is DirectoryInfo directory ? directory.Parent : new FileInfo(item.FullName).Directory)
        {
            if ((item.Exists || item.LinkTarget is not null) && (item.Attributes & FileAttributes.ReparsePoint) != 0)
            { throw new IOException("Specification discovery cannot follow symbolic links or junctions."); }
        }
    }
}
