/*
 * Exports a board's fabrication files into a freshly allocated, prefixed sibling directory under a
 * revalidated parent, then makes that stage visible under its final name with a single directory
 * move. Publish drives the sequence: validate inputs, create the stage, run the exporter,
 * cross-check the exporter's reported paths against a recursive read of the stage, write a
 * canonical JSON census control file, have the reader re-evaluate the stage, recheck the parent
 * and stage, then move. The guards run again at several points because the filesystem can change
 * between steps. If anything fails, the stage this call created is torn down entry by entry, and
 * the run aborts if any reparse point is found.
 */
using TorlaVo.Core.Export;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Ir.Production;

/// <summary>
/// Generates the controlled bundle in a unique owned stage sibling and publishes
/// it only after exact independent census evaluation and an atomic fresh move.
/// </summary>
internal static class DetachedFabricationFileCensusPublisher
{
    /// <summary>
    /// Stage directory names start with this prefix, and RequireOwnedStageRoot rejects any stage
    /// whose name lacks it before the stage is moved or deleted.
    /// </summary>
    private const string StageNamePrefix = ".torlavo-fabrication-stage-";
    /// <summary>
    /// If this many random candidates all turn out to exist, allocation throws IOException instead
    /// of looping on.
    /// </summary>
    private const int StageNameAttemptLimit = 32;
    /// <summary>
    /// Windows paths are compared case-insensitively and others ordinally. This comparison is used
    /// for the parent equality check in RequireOwnedStageRoot and the containment prefix check in
    /// GetContainedRelativePath.
    /// </summary>
    private static readonly StringComparison
        s_hostPathComparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
    /// <summary>
    /// This is the default exporter for the short overload; the longer overload accepts any
    /// delegate with the same shape.
    /// </summary>
    private static readonly Func<
        Board,
        string,
        string,
        FabricationExportSettings,
        IReadOnlyList<string>> s_strictExporter =
        static (board, directory, prefix, settings) =>
            FabricationExporter.ExportAllWithQualifiedPhysicalStackup(
                board,
                directory,
                prefix,
                settings);

    /// <summary>
    /// Publishes a board-parameterized staged bundle into a fresh sibling under
    /// a previously existing, revalidated, non-reparse parent directory.
    /// </summary>
    /// <remarks>
    /// The exporter remains responsible for never replacing a foreign final
    /// destination. This type never deletes or overwrites the public target.
    /// </remarks>
    internal static DetachedFabricationFileCensusEvaluationResult Publish(
        Board board,
        string parentDirectory,
        string directoryName,
        string filenamePrefix,
        FabricationExportSettings settings)
        => Publish(
            board,
            parentDirectory,
            directoryName,
            filenamePrefix,
            settings,
            s_strictExporter);

    /// <summary>
    /// This overload also takes an exporter delegate and an optional hook. The hook runs after
    /// every verification step but before the last absence check and the move.
    /// </summary>
    internal static DetachedFabricationFileCensusEvaluationResult Publish(
        Board board,
        string parentDirectory,
        string directoryName,
        string filenamePrefix,
        FabricationExportSettings settings,
        Func<Board, string, string, FabricationExportSettings, IReadOnlyList<string>> exporter,
        Action? beforePublication = null)
    {
        // parentDirectory, directoryName and filenamePrefix are checked by the guards below rather
        // than here.
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(exporter);

        // With construction set to true, an unsafe parent raises ArgumentException here. The later
        // rechecks pass false and raise InvalidOperationException instead.
        var parentPath = RequireExistingSafeParent(parentDirectory, construction: true);
        var safeDirectoryName = DetachedFabricationFileCensusGuards
            .RequirePortableSegment(directoryName, nameof(directoryName));
        var safeFilenamePrefix = DetachedFabricationFileCensusGuards
            .RequirePortableSegment(filenamePrefix, nameof(filenamePrefix));
        var finalPath = Path.Combine(parentPath, safeDirectoryName);
        // A final path that already exists stops the run before any stage is created, so no
        // cleanup is needed at this point.
        RequireAbsent(
            finalPath,
            "The final fabrication path must be absent before staging.");

        // Only the name is chosen here; nothing exists yet at that path.
        var stagePath = AllocateStagePath(parentPath);
        // This flag decides whether the catch block deletes the stage. It is cleared after the
        // move so the published directory is never removed.
        var stageCreated = false;
        try
        {
            // CreateDirectory does not fail if a directory already exists at the path, so the
            // ownership and emptiness checks that follow are what reject an adopted directory.
            Directory.CreateDirectory(stagePath);
            stageCreated = true;
            // Confirms that the created path is still a non-reparse directory directly under the
            // normalized parent and carries the stage prefix.
            RequireOwnedStageRoot(parentPath, stagePath);
            if (Directory.EnumerateFileSystemEntries(stagePath).Any())
                throw new IOException("The newly created fabrication stage was not empty.");

            // The final target may be introduced by a concurrent writer while
            // staging. Checking here also makes a doomed run fail before work.
            RequireAbsent(
                finalPath,
                "The final fabrication path appeared while staging began.");

            // A narrow test seam may supply a synthetic path census; recursion
            // remains the authority and is cross-checked for containment and
            // exact equality before writing the controlled census.
            var reportedPaths = exporter(
                                   board,
                                   stagePath,
                                   safeFilenamePrefix,
                                   settings)
                               ?? throw new InvalidDataException(
                                   "The fabrication exporter returned a null path census.");

            // The payload is read before the census file is written, so the control file is never
            // counted as payload.
            var payloadFiles = ReadPayloadFiles(stagePath);
            RequireExactReportedPathSet(
                stagePath,
                reportedPaths,
                payloadFiles);
            // Each descriptor carries the relative path, a media type derived from that path, and
            // the content hash and byte length the reader measured.
            var files = payloadFiles
                .Select(file => new DetachedFabricationFileDescriptor(
                    file.RelativePath,
                    DetachedFabricationFileCensusV1.GetMediaType(file.RelativePath),
                    file.ContentHash,
                    file.ByteLength))
                .ToArray();

            // The body holds fixed schema and producer identifiers, schema version 1, the
            // descriptors, and a hash computed over the descriptor set.
            var body = new DetachedFabricationFileCensusBody(
                "torlavo.ai.detached-fabrication-file-census",
                1,
                "torlavo.detached-fabrication-file-census-publisher",
                "v1",
                files,
                DetachedFabricationFileCensusBody.ComputeFileSetHash(files));
            // The document pairs the body with the canonical JSON hash of that body.
            var document = new DetachedFabricationFileCensusDocument(
                body,
                TorlaVo.Core.Design.Serialization.CanonicalDesignJson.ComputeHash(body));
            // These exact bytes are the reference that the independent evaluation must reproduce.
            var censusBytes = TorlaVo.Core.Design.Serialization.CanonicalDesignJson
                .SerializeToUtf8Bytes(document);
            WriteNewControlFile(stagePath, censusBytes);

            // The reader re-reads the stage from disk on its own path, without using the in-memory
            // descriptors.
            var evaluation = DetachedFabricationFileCensusReader.Evaluate(stagePath);
            RequireExactEvaluation(evaluation, censusBytes);

            // Export can take a long time, so the parent chain and stage identity are checked
            // again right before publication.
            RequireExistingSafeParent(parentPath, construction: false);
            RequireOwnedStageRoot(parentPath, stagePath);

            // An exception thrown by the hook goes through the catch block, so the verified stage
            // is deleted.
            beforePublication?.Invoke();

            // Preserve any target that appeared after the pre-check. This
            // leaves the exact verified stage available for intentional retry.
            RequireAbsent(
                finalPath,
                "The final fabrication path appeared before publication.");
            // This is the only step that makes the payload visible under the final name.
            Directory.Move(stagePath, finalPath);
            stageCreated = false;
            return evaluation;
        }
        catch (Exception exception)
        {
            // A failure before CreateDirectory completes, or after the move, leaves nothing for
            // this call to delete.
            if (stageCreated)
            {
                try
                {
                    DeleteOwnedStage(parentPath, stagePath);
                }
                catch (Exception cleanupException)
                {
                    // Both the original failure and the cleanup failure are kept, and the stage is
                    // left on disk.
                    throw new AggregateException(
                        "Fabrication publication failed and its owned stage could not be safely cleaned.",
                        exception,
                        cleanupException);
                }
            }

            // The original exception is rethrown unchanged when there was no stage or cleanup
            // succeeded.
            throw;
        }
    }

    /// <summary>
    /// Revalidates the supplied parent from the filesystem root downward.
    /// A reused instance can otherwise pass based on stale application state.
    /// </summary>
    private static string RequireExistingSafeParent(
        string parentDirectory,
        bool construction)
    {
        // A null or whitespace value throws ArgumentException whatever the construction flag says.
        ArgumentException.ThrowIfNullOrWhiteSpace(parentDirectory);
        if (!Path.IsPathFullyQualified(parentDirectory))
            ThrowUnsafePath(
                "The fabrication parent must be a fully qualified path.",
                construction);

        // GetFullPath collapses "." and ".." segments, and trimming the trailing separator makes
        // "C:\out\" into "C:\out". That form equals what Path.GetDirectoryName returns for the
        // stage path in RequireOwnedStageRoot, while a root such as "C:\" is left intact.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parentDirectory));
        var directory = new DirectoryInfo(normalized);
        // The walk goes all the way up to the filesystem root, and every level, including the
        // root, must be an existing directory that is not a reparse point.
        while (directory is not null)
        {
            if (!TryGetAttributes(directory.FullName, out var attributes)
                || (attributes & FileAttributes.Directory) == 0
                || (attributes & FileAttributes.ReparsePoint) != 0)
            {
                ThrowUnsafePath(
                    "The fabrication parent and every ancestor must be existing non-reparse directories.",
                    construction);
            }

            directory = directory.Parent;
        }

        return normalized;
    }

    /// <summary>
    /// The loop stops at the first candidate whose attribute lookup reports not-found. Any other
    /// lookup error propagates out of allocation.
    /// </summary>
    private static string AllocateStagePath(string parentPath)
    {
        for (var i = 0; i < StageNameAttemptLimit; i++)
        {
            // The "N" format gives 32 hex digits without hyphens, so the name is a single portable
            // segment.
            var candidate = Path.Combine(
                parentPath,
                $"{StageNamePrefix}{Guid.NewGuid():N}");
            if (!TryGetAttributes(candidate, out _))
                return candidate;
        }

        throw new IOException("Unable to allocate a unique fabrication stage name.");
    }

    private static IReadOnlyList<DetachedFabricationFileSnapshot> ReadPayloadFiles(string stagePath)
    {
        // The reader performs the recursive walk, and its failure is rethrown with the reader's
        // issue code and diagnostic.
        if (!DetachedFabricationFileCensusReader.TryReadFileTree(
                stagePath,
                out var files,
                out var issue))
        {
            throw new InvalidDataException(
                $"The staged fabrication tree is unsafe ({issue.Code}): {issue.Diagnostic}");
        }

        // A pre-existing control marker cannot be mistaken for a fresh census.
        if (Directory.EnumerateFileSystemEntries(stagePath)
            .Any(entry => string.Equals(
                Path.GetFileName(entry),
                "torlavo-fabrication-file-census.v1.json",
                StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException(
                "The exporter occupied the reserved census control path.");
        }

        // Every payload path must pass the portability guard, and a top-level file with the
        // reserved census name, in any casing, is rejected.
        foreach (var file in files)
        {
            RequirePortableRelativePath(file.RelativePath);
            if (string.Equals(
                    file.RelativePath,
                    "torlavo-fabrication-file-census.v1.json",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The exporter occupied the reserved census control path.");
            }
        }

        return files;
    }

    /// <summary>
    /// Verifies that an exporter-supplied path summary cannot contradict,
    /// duplicate, or omit any recursively enumerated payload file.
    /// </summary>
    private static void RequireExactReportedPathSet(
        string stagePath,
        IReadOnlyList<string> reportedPaths,
        IReadOnlyList<DetachedFabricationFileSnapshot> payloadFiles)
    {
        // The ordinal set catches exact duplicates, and the case-insensitive set catches pairs
        // such as "gerber/Top.gbr" and "gerber/top.gbr" that would collide on a case-insensitive
        // host.
        var normalizedCaseSensitive = new HashSet<string>(StringComparer.Ordinal);
        var normalizedPortable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var reportedPath in reportedPaths)
        {
            // Relative paths are rejected because the exporter runs against an absolute stage
            // directory.
            if (string.IsNullOrWhiteSpace(reportedPath)
                || !Path.IsPathFullyQualified(reportedPath))
            {
                throw new InvalidDataException(
                    "The fabrication exporter must report fully qualified non-empty file paths.");
            }

            // GetFullPath resolves "..", so "<stage>/a/../b.gbr" is checked as "<stage>/b.gbr".
            var fullPath = Path.GetFullPath(reportedPath);
            var relativePath = GetContainedRelativePath(stagePath, fullPath);
            RequirePortableRelativePath(relativePath);
            if (!normalizedCaseSensitive.Add(relativePath) || !normalizedPortable.Add(relativePath))
            {
                throw new InvalidDataException(
                    "The fabrication exporter reported duplicate or case-shadowed file paths.");
            }
        }

        // Both sides are sorted ordinally and compared element by element, so a missing, extra or
        // differently cased path makes the sets unequal.
        var expectedPaths = payloadFiles.Select(file => file.RelativePath)
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToArray();
        var reportedSorted = normalizedCaseSensitive
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToArray();
        if (!expectedPaths.SequenceEqual(reportedSorted, StringComparer.Ordinal))
        {
            throw new InvalidDataException(
                "The exporter-reported paths do not exactly match the recursive staged payload census.");
        }
    }

    private static string GetContainedRelativePath(
        string rootPath,
        string candidatePath)
    {
        // Appending the separator stops a sibling such as "<stage>-old/x" from passing as
        // contained in "<stage>".
        var rootPrefix = rootPath.EndsWith(Path.DirectorySeparatorChar)
            ? rootPath
            : $"{rootPath}{Path.DirectorySeparatorChar}";
        if (!candidatePath.StartsWith(rootPrefix, s_hostPathComparison))
        {
            throw new InvalidDataException(
                "The fabrication exporter reported a path outside its stage.");
        }

        // Relative paths always use '/' whatever the host separator is, which matches the form the
        // census stores.
        var relative = Path.GetRelativePath(rootPath, candidatePath)
                           .Replace(Path.DirectorySeparatorChar, '/')
                           .Replace(Path.AltDirectorySeparatorChar, '/');
        // Rejects the stage root itself and any path that climbs out of it.
        if (relative is "." or ".." || relative.StartsWith("../", StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The fabrication exporter reported a non-file stage path.");
        }

        return relative;
    }

    private static void RequirePortableRelativePath(string relativePath)
    {
        try
        {
            // The guard's ArgumentException is converted to InvalidDataException, so all bad
            // exporter output surfaces as one exception type.
            DetachedFabricationFileCensusGuards.RequirePortableRelativePath(
                relativePath,
                nameof(relativePath));
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                $"Staged fabrication path '{relativePath}' is not portable.",
                exception);
        }
    }

    private static void WriteNewControlFile(string stagePath, byte[] censusBytes)
    {
        var controlPath = Path.Combine(
            stagePath,
            "torlavo-fabrication-file-census.v1.json");
        // CreateNew fails if the control file already exists, and FileShare.None blocks other
        // opens while the bytes are written.
        using var stream = new FileStream(
            controlPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None);
        stream.Write(censusBytes);
    }

    private static void RequireExactEvaluation(
        DetachedFabricationFileCensusEvaluationResult evaluation,
        byte[] expectedCensusBytes)
    {
        // The failure message lists each finding as code:relativePath pairs joined by commas.
        if (!evaluation.IsExact || evaluation.Document is null)
        {
            var findings = string.Join(
                ", ",
                evaluation.Issues.Select(
                    issue => $"{issue.Code}:{issue.RelativePath}"));
            throw new InvalidDataException(
                $"The independently evaluated fabrication stage was not exact ({findings}).");
        }

        // Two checks must both pass: the reader's hash of the file must match the hash of the
        // written bytes, and re-serializing the parsed document must give byte-identical output.
        var expectedHash = TorlaVo.Core.Design.Artifacts.ArtifactHash.Compute(
            expectedCensusBytes);
        var reserializedCensus = TorlaVo.Core.Design.Serialization.CanonicalDesignJson
            .SerializeToUtf8Bytes(evaluation.Document);
        if (evaluation.CensusContentHash != expectedHash
            || !reserializedCensus.AsSpan().SequenceEqual(expectedCensusBytes))
        {
            throw new InvalidDataException(
                "The independently evaluated census did not reproduce the staged control bytes.");
        }
    }

    private static void RequireOwnedStageRoot(string parentPath, string stagePath)
    {
        // GetDirectoryName of the stage must equal the normalized parent, which ties the stage to
        // the exact parent validated earlier.
        var observedParent = Path.GetDirectoryName(stagePath);
        var name = Path.GetFileName(stagePath);
        if (!string.Equals(
                observedParent,
                parentPath,
                s_hostPathComparison)
            || !name.StartsWith(StageNamePrefix, StringComparison.Ordinal)
            || !TryGetAttributes(stagePath, out var attributes)
            || (attributes & FileAttributes.Directory) == 0
            || (attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException(
                "The fabrication stage is no longer the owned non-reparse sibling directory.");
        }
    }

    private static void DeleteOwnedStage(string parentPath, string stagePath)
    {
        // The parent is rechecked with construction set to false, so an unsafe parent raises
        // InvalidOperationException and the caller wraps it in AggregateException.
        RequireExistingSafeParent(parentPath, construction: false);
        // If the stage is already gone, there is nothing to delete.
        if (!TryGetAttributes(stagePath, out _))
            return;

        // The publication flow never creates a dangerous symlink alias. If one
        // appears anyway, refuse recursive cleanup without touching its target.
        RequireOwnedStageRoot(parentPath, stagePath);
        // The whole tree is collected first, so a reparse point anywhere aborts cleanup before any
        // entry is deleted.
        var files = new List<string>();
        var directories = new List<string>();
        CollectCleanupTree(stagePath, files, directories);

        foreach (var file in files)
        {
            // Each file is checked again immediately before deletion, in case it was replaced
            // after collection.
            RequireNonReparseFile(file);
            File.Delete(file);
        }

        // Deepest paths first keeps cleanup finite and independent of a
        // platform's directory enumeration order.
        foreach (var directory in directories
            .OrderByDescending(path => path.Length)
            .ThenByDescending(path => path, StringComparer.Ordinal))
        {
            // Non-recursive deletes only remove directories that are already empty, so unexpected
            // contents cause a failure instead of silent removal.
            RequireNonReparseDirectory(directory);
            Directory.Delete(directory, recursive: false);
        }

        // The stage root is checked again last, right before its own non-recursive delete.
        RequireOwnedStageRoot(parentPath, stagePath);
        Directory.Delete(stagePath, recursive: false);
    }

    private static void CollectCleanupTree(
        string directory,
        List<string> files,
        List<string> directories)
    {
        RequireNonReparseDirectory(directory);
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            // An entry that disappears between enumeration and inspection aborts cleanup.
            if (!TryGetAttributes(entry, out var attributes))
                throw new IOException("A staged entry disappeared during safe cleanup inspection.");
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException(
                    "Recursive cleanup refused because the owned stage contains a reparse point.");
            }
            if ((attributes & FileAttributes.Directory) != 0)
            {
                directories.Add(entry);
                // The walk is depth-first and adds each parent before its children; the deletion
                // loop reverses this by sorting on path length.
                CollectCleanupTree(entry, files, directories);
            }
            else
            {
                files.Add(entry);
            }
        }
    }

    private static void RequireNonReparseFile(string path)
    {
        if (!TryGetAttributes(path, out var attributes)
            || (attributes & FileAttributes.Directory) != 0
            || (attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException(
                "Safe cleanup refused because a staged file changed identity.");
        }
    }

    private static void RequireNonReparseDirectory(string path)
    {
        if (!TryGetAttributes(path, out var attributes)
            || (attributes & FileAttributes.Directory) == 0
            || (attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException(
                "Safe cleanup refused because a staged directory changed identity.");
        }
    }

    private static void RequireAbsent(string path, string message)
    {
        // Any existing entry, file or directory, counts as present.
        if (TryGetAttributes(path, out _))
            throw new IOException(message);
    }

    private static void ThrowUnsafePath(string message, bool construction)
    {
        // The construction flag chooses between an argument error at entry and an invalid-state
        // error on a later recheck.
        if (construction)
            throw new ArgumentException(message);
        throw new InvalidOperationException(message);
    }

    private static bool TryGetAttributes(string path, out FileAttributes attributes)
    {
        try
        {
            // Only the two not-found exceptions become false; access denial and other I/O errors
            // propagate to the caller.
            attributes = File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            attributes = FileAttributes.None;
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            attributes = FileAttributes.None;
            return false;
        }
    }
}
