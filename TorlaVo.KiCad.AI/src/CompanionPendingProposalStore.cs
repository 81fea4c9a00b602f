/*
 * Keeps proposal previews as JSON files in one directory per task, alongside a state.json index
 * that holds an epoch, up to 32 active ids and up to 8192 retired ids. Every index read or write
 * runs inside WithGate. WithGate combines an in-process monitor with an exclusive handle on
 * state.lock, so other processes that open the same directory also wait. SaveAsync writes the
 * record to a temporary file first, then rechecks the epoch under the gate before moving the file
 * into place and listing it as active. Clear and BeginApplying replace the epoch and retire every
 * active id, while Retire retires one id; each deletes the record files after the gate is
 * released.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.AI;

/// <summary>Stores exact proposal previews in a crash-safe, fixed-count task window.</summary>
internal sealed class CompanionPendingProposalStore(string root)
{
    /// <summary>
    /// The dictionary is static, so every store instance with the same root shares one monitor per
    /// lock path; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Enforced twice: after serializing in SaveAsync, and before deserializing in ReadRecord.
    /// </summary>
    private const long MaximumRecordBytes = 512L * 1024 * 1024;
    private const int MaximumIndexBytes = 512 * 1024;

    internal PendingProposalIndex ReadIndex(Guid taskId) => WithGate(taskId, ReadIndexCore);

    /// <summary>
    /// If no index exists yet, ReadIndexCore creates one with a new epoch, so this returns false.
    /// </summary>
    internal bool IsActive(Guid taskId, Guid proposalId, Guid epoch) => WithGate(taskId, directory =>
    {
        var index = ReadIndexCore(directory);
        return index.Epoch == epoch && index.ActiveIds.Contains(proposalId) && !index.RetiredIds.Contains(proposalId);
    });

    internal async Task SaveAsync(StoredCompanionProposal record, CancellationToken cancellationToken)
    {
        var directory = TaskDirectory(record.TaskId);
        var path = RecordPath(directory, record.Id);
        // A random suffix keeps concurrent saves of the same record from colliding, and CreateNew
        // refuses an existing name instead of overwriting it.
        var temporary = Files.Within(directory, record.Id.ToString("N") + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, record, JsonSerializerOptions.Web, cancellationToken).ConfigureAwait(false);
                // The size is only known once serialization completes; the finally block removes
                // the oversized temporary file.
                if (stream.Length > MaximumRecordBytes)
                    throw new PluginException("This proposed change exceeds the retained-preview storage limit.");
                stream.Flush(flushToDisk: true);
            }
            // This is the last cancellation point, because nothing inside the gate observes the
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            WithGate(record.TaskId, currentDirectory =>
            {
                var index = ReadIndexCore(currentDirectory);
                // Clear and BeginApplying install a new epoch, so a record prepared against the
                // old epoch is refused here.
                if (index.Epoch != record.Epoch || index.RetiredIds.Contains(record.Id))
                    throw new PluginException("Prepared changes were cleared while this proposal was being prepared. Prepare it again.");
                // The limit of 32 matches ReadIndexCore's validation, so adding a 33rd id would
                // make the index unreadable.
                if (index.ActiveIds.Length >= 32 || index.ActiveIds.Contains(record.Id))
                    throw new PluginException("The retained-preview storage is full or this proposal already exists.");
                File.Move(temporary, path, overwrite: false);
                WriteIndex(currentDirectory, index with { ActiveIds = [.. index.ActiveIds, record.Id] });
                // The value only satisfies WithGate's generic signature.
                return true;
            });
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete does
            // nothing for a missing file.
            File.Delete(temporary);
        }
    }

    internal StoredCompanionProposal ReadRecord(Guid taskId, Guid proposalId)
    {
        var directory = TaskDirectory(taskId);
        var path = RecordPath(directory, proposalId);
        // The read takes no gate and checks no index; FileShare.Delete lets a concurrent
        // retirement delete the file while it is being read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (stream.Length > MaximumRecordBytes)
            throw new InvalidDataException("The retained proposal exceeds its supported size.");
        return JsonSerializer.Deserialize<StoredCompanionProposal>(stream, JsonSerializerOptions.Web)
               ?? throw new InvalidDataException("The retained proposal is incomplete.");
    }

    internal bool Retire(Guid taskId, Guid proposalId, bool requireActive = false)
    {
        var retired = WithGate(taskId, directory =>
        {
            // The strict read throws on a corrupt index, while the tolerant read quarantines it
            // and starts fresh. Example: Retire(t, p) with requireActive false and p never saved
            // still adds p to RetiredIds and returns true, so a later SaveAsync of p is refused.
            var index = requireActive ? ReadIndexCore(directory) : ReadIndexForRetirementCore(directory);
            if (index.RetiredIds.Contains(proposalId) || requireActive && !index.ActiveIds.Contains(proposalId))
                return false;
            WriteIndex(directory, index with
            {
                ActiveIds = index.ActiveIds.Where(id => id != proposalId).ToArray(),
                RetiredIds = Retired([.. index.RetiredIds, proposalId])
            });
            return true;
        });
        // Deletion runs outside the gate, and its IO failures are swallowed, so an orphaned file
        // does not undo the index change.
        if (retired) DeleteRetiredRecord(taskId, proposalId);
        return retired;
    }

    internal void Clear(Guid taskId, IReadOnlyCollection<Guid> historicalIds)
    {
        foreach (var id in WithGate(taskId, directory =>
        {
            var index = ReadIndexForRetirementCore(directory);
            // The new epoch invalidates saves already in flight, and historicalIds are retired so
            // they can never be saved afterwards.
            WriteIndex(directory, new PendingProposalIndex(
                1,
                Guid.NewGuid(),
                [],
                Retired([.. index.RetiredIds, .. index.ActiveIds, .. historicalIds])));
            // The previous active ids are returned so their files are deleted only after the gate
            // is released.
            return index.ActiveIds;
        }))
        {
            DeleteRetiredRecord(taskId, id);
        }
    }

    internal bool BeginApplying(Guid taskId, Guid proposalId, Guid epoch, IReadOnlyCollection<Guid> historicalIds)
    {
        var activeToDelete = WithGate(taskId, directory =>
        {
            var index = ReadIndexCore(directory);
            // A stale epoch, or a proposal that is not active, leaves the index untouched.
            if (index.Epoch != epoch || !index.ActiveIds.Contains(proposalId) || index.RetiredIds.Contains(proposalId)) return null;
            // The applied proposal is retired together with every other active one, so a second
            // BeginApplying for it fails on the epoch check.
            WriteIndex(directory, new PendingProposalIndex(
                1,
                Guid.NewGuid(),
                [],
                Retired([.. index.RetiredIds, .. index.ActiveIds, .. historicalIds])));
            return index.ActiveIds;
        });
        if (activeToDelete is null) return false;
        foreach (var item in activeToDelete) DeleteRetiredRecord(taskId, item);
        return true;
    }

    private void DeleteRetiredRecord(Guid taskId, Guid proposalId)
    {
        try { File.Delete(RecordPath(TaskDirectory(taskId), proposalId)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Distinct keeps first occurrences in order, and TakeLast keeps the last 8192. Example: 8190
    /// stored ids plus 5 new ones gives 8195, and the oldest 3 are dropped.
    /// </summary>
    private static Guid[] Retired(Guid[] ids) => [.. ids.Distinct().TakeLast(8192)];

    private T WithGate<T>(Guid taskId, Func<string, T> operation)
    {
        var directory = TaskDirectory(taskId);
        var gatePath = Files.Within(directory, "state.lock");
        lock (Gates.GetOrAdd(gatePath, _ => new object()))
        {
            // Each IOException is retried every 10 ms until the deadline passes; after that the
            // filter no longer matches and the exception propagates.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            FileStream? stream = null;
            while (stream is null)
            {
                try { stream = new FileStream(gatePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(10); }
            }
            // The lock file handle stays open while the operation runs, and is released on return
            // or on throw.
            using (stream) return operation(directory);
        }
    }

    private string TaskDirectory(Guid taskId)
    {
        if (taskId == Guid.Empty) throw new PluginException("Choose an existing task for the proposed change.");
        // Every ancestor of root, up to the filesystem root, is checked with Files.IsLink.
        for (var path = Path.GetFullPath(root); path is not null; path = Path.GetDirectoryName(path))
            if (Files.IsLink(path)) throw new PluginException("Linked retained-preview storage is not supported.");
        Directory.CreateDirectory(root);
        // The "N" format gives 32 hex digits without hyphens.
        var result = Files.Within(root, taskId.ToString("N"));
        Directory.CreateDirectory(result);
        return result;
    }

    private static string RecordPath(string directory, Guid id)
    {
        if (id == Guid.Empty) throw new InvalidDataException("The retained proposal identity is missing.");
        return Files.Within(directory, id.ToString("N") + ".json");
    }

    private static PendingProposalIndex ReadIndexCore(string directory)
    {
        var path = Files.Within(directory, "state.json");
        // When the index is missing, even a read writes a fresh index with a new epoch.
        if (!File.Exists(path))
        {
            var initial = new PendingProposalIndex(1, Guid.NewGuid(), [], []);
            WriteIndex(directory, initial);
            return initial;
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumIndexBytes) throw new InvalidDataException("The retained-preview index exceeds its supported size.");
        var result = JsonSerializer.Deserialize<PendingProposalIndex>(stream, JsonSerializerOptions.Web)
                     ?? throw new InvalidDataException("The retained-preview index is incomplete.");
        // These checks mirror the limits applied elsewhere: schema 1, a non-empty epoch, at most
        // 32 active and 8192 retired ids, no empty or duplicate ids, and no id both active and
        // retired.
        if (result.SchemaVersion != 1
            || result.Epoch == Guid.Empty
            || result.ActiveIds is null || result.RetiredIds is null
            || result.ActiveIds.Length > 32
            || result.RetiredIds.Length > 8192
            || result.ActiveIds.Any(id => id == Guid.Empty)
            || result.RetiredIds.Any(id => id == Guid.Empty)
            || result.ActiveIds.Distinct().Count() != result.ActiveIds.Length
            || result.RetiredIds.Distinct().Count() != result.RetiredIds.Length
            || result.ActiveIds.Intersect(result.RetiredIds).Any())
            throw new InvalidDataException("The retained-preview index failed validation.");
        return result;
    }

    private static PendingProposalIndex ReadIndexForRetirementCore(string directory)
    {
        try { return ReadIndexCore(directory); }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            var path = Files.Within(directory, "state.json");
            // The corrupt index is renamed under a unique name rather than deleted, and callers
            // then write their new index in its place.
            if (File.Exists(path)) File.Move(path, Files.Within(directory, "state-corrupt-" + Guid.NewGuid().ToString("N") + ".json"));
            return new PendingProposalIndex(1, Guid.NewGuid(), [], []);
        }
    }

    private static void WriteIndex(string directory, PendingProposalIndex index)
    {
        var path = Files.Within(directory, "state.json");
        var temporary = Files.Within(directory, "state-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, index, JsonSerializerOptions.Web);
                stream.Flush(flushToDisk: true);
            }
            // overwrite: true replaces the previous index; the finally delete is a no-op once the
            // move succeeds.
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }
}
