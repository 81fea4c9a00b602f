using System.IO;
using System.Text;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification.Transport;
using System;

namespace TorlaVo.AI.Specification;

/// <summary>Stores the one retry-safe hosted request in a project-local space.</summary>
internal sealed class SpecificationRemoteJournal
{
    private readonly SpecificationRemoteTarget _target;
    private readonly string _directory;
    internal const int MaximumStoredBytes = 32 * 1024 * 1024 + 8192;
    public string PendingPath { get; }
    public SpecificationRemoteJournal(string root, SpecificationRemoteTarget target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Each hosted target gets its own folder under root/remote-specifications, named by the
        // target's canonical hash with the leading "sha256:" label sliced off. Equal targets
        // therefore always share one pending slot, and different targets never do.
        _target = target; _directory = Path.Combine(
            Path.GetFullPath(root), "remote-specifications",
            CanonicalDesignJson.ComputeHash(target).ToString()["sha256:".Length..]);
        PendingPath = Path.Combine(_directory, "pending.json");
    }

    /// <summary>
    /// Returns an exclusive handle on session.lock, so a second Acquire on the same folder fails
    /// while the first stream is open. The caller owns the stream and releases the lock by
    /// disposing it.
    /// </summary>
    public FileStream Acquire()
    {
        CheckPath(_directory);
        Directory.CreateDirectory(_directory);
        string path = Path.Combine(_directory, "session.lock");
        CheckPath(path);
        return new FileStream(
            path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Returns null when nothing is pending. A stored command for another target throws, and the
    /// file stays on disk.
    /// </summary>
    public SpecificationRemoteCommand? Read()
    {
        CheckPath(PendingPath);
        if (!File.Exists(PendingPath)) return null;
        SpecificationStoredRequest retained = ReadStored(
            PendingPath, MaximumStoredBytes);
        if (retained.Command.Target != _target)
        {
            throw new InvalidDataException(
                "The pending command's content or hosted project identity changed. The file has been retained for inspection.");
        }
        return retained.Command;
    }

    internal static SpecificationStoredRequest ReadStored(
        string path, long maximumBytes = MaximumStoredBytes) => ParseStored(ReadBytes(path, maximumBytes));

    /// <summary>
    /// The effective limit is the smaller of the caller's budget and MaximumStoredBytes. The length
    /// is checked before any bytes are read.
    /// </summary>
    internal static byte[] ReadBytes(string path, long maximumBytes)
    {
        CheckPath(path);
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > Math.Min(maximumBytes, MaximumStoredBytes))
            throw new InvalidDataException("The retained command file exceeds its read budget.");
        // The int cast holds because the length was just capped at about 32 MiB.
        byte[] bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Decoding uses strict UTF-8, so invalid bytes throw rather than becoming replacement
    /// characters. The result's file hash covers the raw bytes exactly as read.
    /// </summary>
    internal static SpecificationStoredRequest ParseStored(byte[] bytes)
    {
        StoredCommand? stored = CanonicalDesignJson.Deserialize<StoredCommand>(
            new UTF8Encoding(false, true).GetString(bytes));
        SpecificationRemoteTarget? target = stored?.Command?.Target;
        // The command must still match its stored hash. Its target must also survive a round trip
        // through Parse of the URL built from its origin, project id and workflow id.
        if (target is null || CanonicalDesignJson.ComputeHash(stored!.Command) != stored.Hash ||
            SpecificationRemoteTarget.Parse($"{target.Origin}/app/projects/{target.ProjectId:D}/specification/{target.WorkflowId}") != target)
        {
            throw new InvalidDataException(
                "The retained command's contents or hosted target are invalid. Its file has been preserved.");
        }
        // Read is called only for its checks on the command's contents; its result is discarded.
        _ = stored.Command.Read();
        return new SpecificationStoredRequest(
            stored.Command, ArtifactHash.Compute(bytes), bytes.Length);
    }
    public void Publish(SpecificationRemoteCommand command)
    {
        // Only one request may be pending per target, so an existing pending file blocks a new
        // publish.
        if (Read() is not null)
        {
            throw new InvalidOperationException(
                "Retry or archive the pending request before preparing another change.");
        }
        _ = command.Read();
        if (command.Target != _target)
        {
            throw new InvalidOperationException(
                "The request belongs to another hosted project.");
        }
        // This limit counts the command JSON's UTF-8 bytes against 16 MiB, half the read budget in
        // MaximumStoredBytes.
        if (Encoding.UTF8.GetByteCount(command.Json) >
            16 * 1024 * 1024)
        {
            throw new SpecificationPayloadTooLargeException();
        }
        byte[] bytes = CanonicalDesignJson.SerializeToUtf8Bytes(
            new StoredCommand(CanonicalDesignJson.ComputeHash(command), command));
        // The temporary name is fixed, and FileMode.Create overwrites a leftover temp from an
        // interrupted publish.
        string temp = Path.Combine(_directory, "pending.tmp");
        CheckPath(temp);
        using (FileStream stream = new(
            temp, FileMode.Create, FileAccess.Write, FileShare.None,
            8192, FileOptions.WriteThrough))
        {
            stream.Write(bytes);
            // Flush(true) pushes the bytes to disk before the rename, so pending.json only ever
            // appears complete.
            stream.Flush(true);
        }
        // File.Move without overwrite throws if pending.json appeared in the meantime instead of
        // replacing it.
        File.Move(temp, PendingPath);
    }
    public string Archive(SpecificationRemoteCommand expected, bool completed)
    {
        // The pending command must equal the caller's expected command. This also fails when
        // nothing is pending, because null never equals the expected command.
        if (Read() != expected)
        {
            throw new InvalidOperationException(
                "The pending request changed before it could be archived.");
        }
        string? subdirectory = Path.Combine(
            _directory, completed ? "completed" : "unresolved");
        CheckPath(subdirectory); Directory.CreateDirectory(subdirectory);
        string archive = Path.Combine(
            subdirectory, expected.OperationId.ToString("N") + ".json");
        CheckPath(archive);
        // Re-archiving a request already moved with identical bytes just deletes the pending copy,
        // so the step can be repeated. Differing bytes throw and leave both files.
        if (File.Exists(archive))
        {
            if (!File.ReadAllBytes(archive).AsSpan().SequenceEqual(
                File.ReadAllBytes(PendingPath).AsSpan())) throw new InvalidDataException("An existing request archive has different contents. Both files have been retained.");
            File.Delete(PendingPath);
        }
        else File.Move(PendingPath, archive);
        return archive;
    }
    private static void CheckPath(string path)
    {
        // The walk starts at the path itself and then moves through every parent up to the root,
        // where Parent is null. Components that do not exist and are not links are skipped.
        FileSystemInfo? info = new FileInfo(path);
        while (info is not null)
        {
            if ((info.Exists || info.LinkTarget is not null) &&
                (info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(
                    "Specification request storage cannot use symbolic links or junctions.");
            }
            info = info is DirectoryInfo directory
                ? directory.Parent : new FileInfo(info.FullName).Directory;
        }
    }

    /// <summary>Reloads one unresolved request using its persisted repository-relative retention binding.</summary>
    internal SpecificationRemoteCommand ReadArchive(SpecificationRetainedRequest expected)
    {
        // The expected record must describe an unresolved archive of this target with no issue and
        // a file hash. Its storage key must equal the target-hash/unresolved/operation-id.json key
        // rebuilt here.
        ArgumentNullException.ThrowIfNull(expected);
        string key = $"{CanonicalDesignJson.ComputeHash(_target).ToString()["sha256:".Length..]}" +
            $"/unresolved/{expected.OperationId?.ToString("N")}.json";
        if (expected.State != "unresolved" || expected.Target != _target ||
            expected.StorageKey != key || expected.FileHash is null ||
            expected.Issue is not null) throw new InvalidOperationException(
            "Choose a valid archived request for this hosted specification.");
        // The file is read relative to the shared remote-specifications folder, then compared by
        // hash of its raw bytes with the recorded hash.
        SpecificationStoredRequest retained = SpecificationRequestDiscovery.ReadBound(Path.GetDirectoryName(_directory)!, key, MaximumStoredBytes);
        if (retained.FileHash != expected.FileHash)
        {
            throw new InvalidOperationException(
                "The archived request changed. Refresh and review it again.");
        }
        string exact = Path.Combine(
            _directory, "completed", retained.Command.OperationId.ToString("N") + ".json");
        CheckPath(exact);
        if (File.Exists(exact))
        {
            // An existing completion record is parsed first, so a corrupt record throws its own
            // error instead of the completion message.
            _ = ReadStored(exact);
            throw new InvalidOperationException(
                "This operation already has a local completion record. Inspect completed history and refresh the hosted draft.");
        }
        return retained.Command;
    }

    /// <summary>Restores one previously exact request after a failed pickup.</summary>
    internal void RestoreArchive(SpecificationRemoteCommand command)
    {
        // Restoring is repeatable: the same command already pending is left as is, nothing pending
        // republishes it, and any other pending command throws.
        SpecificationRemoteCommand? pending = Read();
        if (pending is not null && pending != command)
        {
            throw new InvalidOperationException(
                "Another request is pending. Retry or archive it before restoring this request.");
        }
        if (pending is null) Publish(command);
    }
    /// <summary>
    /// Unknown JSON properties in a stored file make deserialization fail rather than being
    /// ignored.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record StoredCommand(
        ArtifactHash Hash, SpecificationRemoteCommand Command);
}
