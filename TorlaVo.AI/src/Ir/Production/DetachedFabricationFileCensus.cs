/*
 * Reads a detached fabrication directory into byte-exact snapshots and judges it against the
 * census control file found among them. TryReadFileTree walks the tree, refuses links and
 * non-portable paths through the shared guards, and sorts the files by ordinal path. Observe then
 * finds the control file, requires it to deserialize and re-serialize to the same bytes, and
 * checks its schema and producer; a failure at any of these steps gives a result with no document
 * and a single issue. Past that point it checks the seals, the listed files, their media types and
 * contents, and any extra files, and adds every problem found to the issue list.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Production;

/// <summary>
/// Text and path rules shared by the detached fabrication census and the readers of its payloads.
/// Paths are portable: '/'-separated, relative, and valid as file names on every host.
/// </summary>
internal static class DetachedFabricationFileCensusGuards
{
    private static readonly char[] s_unportable = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    internal static string RequireText(string value, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(value, parameterName);
        // The trim comparison refuses leading or trailing white space, so " bom.csv" fails. The
        // per-character check refuses any control character, including tabs and newlines.
        if (value.Length == 0 || !string.Equals(value, value.Trim(), StringComparison.Ordinal) || value.Any(char.IsControl))
            throw new ArgumentException("Census text must be non-empty, trimmed and control-free.", parameterName);
        return value;
    }

    internal static string RequirePortableSegment(string value, string parameterName)
    {
        RequireText(value, parameterName);
        // Besides the text rules, a segment may not be "." or "..", may not hold any character
        // from s_unportable, and may not end with a dot, so "..", "notes." and "a:b" all fail.
        if (value is "." or ".." || value.IndexOfAny(s_unportable) >= 0 || value.EndsWith('.'))
            throw new ArgumentException($"'{value}' is not a portable path segment.", parameterName);
        return value;
    }

    internal static string RequirePortableRelativePath(string value, string parameterName)
    {
        RequireText(value, parameterName);
        // Splitting on '/' turns a leading, trailing or doubled slash into an empty segment, which
        // RequireText refuses. For example, "/a" and "a//b" fail, while "gerber/a.gbr" passes.
        foreach (var segment in value.Split('/'))
            RequirePortableSegment(segment, parameterName);
        return value;
    }
}

/// <summary>One file of a detached fabrication directory as read from disk, with its exact bytes.</summary>
internal sealed record DetachedFabricationFileSnapshot(
    string RelativePath,
    ArtifactHash ContentHash,
    long ByteLength,
    ImmutableArray<byte> ExactBytes);

/// <summary>One payload file as the census control file describes it.</summary>
internal sealed record DetachedFabricationFileDescriptor(
    string RelativePath,
    string MediaType,
    ArtifactHash ContentHash,
    long ByteLength);

internal sealed record DetachedFabricationFileCensusBody(
    string SchemaId,
    int SchemaVersion,
    string ProducerId,
    string ProducerVersion,
    IReadOnlyList<DetachedFabricationFileDescriptor> Files,
    ArtifactHash FileSetHash)
{
    /// <summary>The hash of the canonical JSON of the descriptors in ordinal path order.</summary>
    internal static ArtifactHash ComputeFileSetHash(IReadOnlyList<DetachedFabricationFileDescriptor> files) =>
        CanonicalDesignJson.ComputeHash(files.OrderBy(file => file.RelativePath, StringComparer.Ordinal).ToArray());
}

internal sealed record DetachedFabricationFileCensusDocument(
    DetachedFabricationFileCensusBody Body,
    ArtifactHash BodyHash);

internal sealed record DetachedFabricationFileCensusIssue(
    DetachedFabricationFileCensusEvaluationIssueCode Code,
    string? RelativePath,
    string Diagnostic);

internal sealed record DetachedFabricationFileCensusEvaluationResult(
    DetachedFabricationFileCensusDocument? Document,
    ArtifactHash? CensusContentHash,
    IReadOnlyList<DetachedFabricationFileCensusIssue> Issues)
{
    internal bool IsExact => Document is not null && Issues.Count == 0;
}

/// <summary>One read of a detached directory: its census evaluation and every file it holds.</summary>
internal sealed record DetachedFabricationFileCensusObservation(
    DetachedFabricationFileCensusEvaluationResult Evaluation,
    IReadOnlyList<DetachedFabricationFileSnapshot> Files)
{
    internal bool IsExact => Evaluation.IsExact;
}

/// <summary>
/// Reads a detached fabrication directory and checks it against its census control file: every
/// payload file listed, none extra, each with the listed hash, length and media type.
/// </summary>
internal static class DetachedFabricationFileCensusReader
{
    internal static DetachedFabricationFileCensusEvaluationResult Evaluate(string directory) => Observe(directory).Evaluation;

    internal static DetachedFabricationFileCensusObservation Observe(string directory)
    {
        // On a failed read, the returned files are the ones read before the failure, in
        // enumeration order, and the result carries no census hash.
        if (!TryReadFileTree(directory, out var files, out var treeIssue))
            return new(Refused(treeIssue, null), files);

        // The control file is found by an exact ordinal path match and is left out of the payloads
        // further down.
        var control = files.FirstOrDefault(file => string.Equals(file.RelativePath, DetachedFabricationFileCensusV1.ControlFileName, StringComparison.Ordinal));
        if (control is null)
        {
            return new(Refused(new(DetachedFabricationFileCensusEvaluationIssueCode.CensusMissing, DetachedFabricationFileCensusV1.ControlFileName,
                "The census control file is absent."), null), files);
        }

        DetachedFabricationFileCensusDocument? document;
        try
        {
            // The exact bytes are decoded as UTF-8. Only the listed JSON, format and argument
            // exceptions become a null document; any other exception propagates to the caller.
            document = CanonicalDesignJson.Deserialize<DetachedFabricationFileCensusDocument>(System.Text.Encoding.UTF8.GetString(control.ExactBytes.AsSpan()));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException or ArgumentException or FormatException)
        {
            document = null;
        }

        // A null body or file list is refused, and so is a document that does not re-serialize to
        // the exact bytes it was read from. The byte comparison therefore rejects any text that
        // parses but differs from the canonical form.
        if (document?.Body?.Files is null || !CanonicalDesignJson.SerializeToUtf8Bytes(document).AsSpan().SequenceEqual(control.ExactBytes.AsSpan()))
        {
            return new(Refused(new(DetachedFabricationFileCensusEvaluationIssueCode.CensusInvalidOrNonCanonical, control.RelativePath,
                "The census control file is not canonical census JSON."), control.ContentHash), files);
        }

        var body = document.Body;
        if (body.SchemaId != DetachedFabricationFileCensusV1.SchemaId || body.SchemaVersion != DetachedFabricationFileCensusV1.SchemaVersion
            || body.ProducerId != DetachedFabricationFileCensusV1.ProducerId || body.ProducerVersion != DetachedFabricationFileCensusV1.ProducerVersion)
        {
            return new(Refused(new(DetachedFabricationFileCensusEvaluationIssueCode.UnsupportedSchema, control.RelativePath,
                "The census schema or producer is not supported."), control.ContentHash), files);
        }

        var issues = new List<DetachedFabricationFileCensusIssue>();
        // Seal mismatches are recorded but do not stop evaluation, so the file comparisons below
        // still run against the listing.
        if (CanonicalDesignJson.ComputeHash(body) != document.BodyHash)
            issues.Add(new(DetachedFabricationFileCensusEvaluationIssueCode.BodySealMismatch, control.RelativePath, "The census body does not match its seal."));
        if (DetachedFabricationFileCensusBody.ComputeFileSetHash(body.Files) != body.FileSetHash)
            issues.Add(new(DetachedFabricationFileCensusEvaluationIssueCode.FileSetSealMismatch, control.RelativePath, "The census file set does not match its seal."));

        var payloads = files.Where(file => !ReferenceEquals(file, control)).ToDictionary(file => file.RelativePath, StringComparer.Ordinal);
        var listed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var descriptor in body.Files)
        {
            // A second listing of a path fails the set insert, and a listed path with no file
            // fails the lookup. Either way the descriptor gets one closure issue and skips its
            // other checks. A duplicate path is already in listed, so it is not reported again as
            // an extra.
            if (!listed.Add(descriptor.RelativePath) || !payloads.TryGetValue(descriptor.RelativePath, out var actual))
            {
                issues.Add(new(DetachedFabricationFileCensusEvaluationIssueCode.FileClosureMismatch, descriptor.RelativePath, "A listed file is missing or listed twice."));
                continue;
            }
            // The listed media type must equal the one the version 1 rules derive from the file
            // name.
            if (descriptor.MediaType != DetachedFabricationFileCensusV1.GetMediaType(descriptor.RelativePath))
                issues.Add(new(DetachedFabricationFileCensusEvaluationIssueCode.FileMediaTypeMismatch, descriptor.RelativePath, "The listed media type does not fit the file name."));
            if (descriptor.ContentHash != actual.ContentHash || descriptor.ByteLength != actual.ByteLength)
                issues.Add(new(DetachedFabricationFileCensusEvaluationIssueCode.FileContentMismatch, descriptor.RelativePath, "The file's bytes differ from the listed hash or length."));
        }
        // Files that are present but never listed are reported in ordinal order, after all
        // descriptor issues, so the issue list does not depend on the dictionary's order.
        foreach (var extra in payloads.Keys.Where(path => !listed.Contains(path)).Order(StringComparer.Ordinal))
            issues.Add(new(DetachedFabricationFileCensusEvaluationIssueCode.FileClosureMismatch, extra, "A file is present that the census does not list."));

        return new(new(document, control.ContentHash, new ReadOnlyCollection<DetachedFabricationFileCensusIssue>(issues)), files);
    }

    /// <summary>
    /// Reads every regular file below <paramref name="directory"/> in ordinal path order. Fails on a
    /// missing directory, a link, or a path that is not portable.
    /// </summary>
    internal static bool TryReadFileTree(
        string directory,
        out IReadOnlyList<DetachedFabricationFileSnapshot> files,
        out DetachedFabricationFileCensusIssue issue)
    {
        var read = new List<DetachedFabricationFileSnapshot>();
        // The out list is the working list itself, so an early return hands back whatever was read
        // so far.
        files = read;
        issue = null!;
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            issue = new(DetachedFabricationFileCensusEvaluationIssueCode.DirectoryUnavailable, null, "The fabrication directory does not exist.");
            return false;
        }

        var root = Path.GetFullPath(directory);
        foreach (var entry in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
        {
            // Host separators become '/'. On a host that uses backslash, "gerber\a.gbr" is
            // recorded as "gerber/a.gbr".
            var relative = Path.GetRelativePath(root, entry).Replace(Path.DirectorySeparatorChar, '/');
            var attributes = File.GetAttributes(entry);
            // Any reparse point aborts the whole read. This test runs before the directory test,
            // so a linked directory is refused rather than skipped.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                issue = new(DetachedFabricationFileCensusEvaluationIssueCode.UnsafePath, relative, "The fabrication directory holds a link.");
                return false;
            }
            // Plain directories produce no snapshot, so an empty directory leaves no trace in the
            // result.
            if ((attributes & FileAttributes.Directory) != 0)
                continue;
            try
            {
                DetachedFabricationFileCensusGuards.RequirePortableRelativePath(relative, nameof(directory));
            }
            catch (ArgumentException)
            {
                issue = new(DetachedFabricationFileCensusEvaluationIssueCode.UnsafePath, relative, "A file path is not portable.");
                return false;
            }
            var bytes = File.ReadAllBytes(entry);
            // The hash and length come from the same bytes that are then copied into an immutable
            // array.
            read.Add(new(relative, ArtifactHash.Compute(bytes), bytes.LongLength, [.. bytes]));
        }

        // Sorting by ordinal path makes the order independent of how the file system enumerates
        // entries.
        read.Sort((left, right) => string.CompareOrdinal(left.RelativePath, right.RelativePath));
        files = read.AsReadOnly();
        return true;
    }

    /// <summary>
    /// A refusal carries no document and exactly one issue, plus the control file's hash when that
    /// file was found.
    /// </summary>
    private static DetachedFabricationFileCensusEvaluationResult Refused(DetachedFabricationFileCensusIssue issue, ArtifactHash? censusHash) =>
        new(null, censusHash, [issue]);
}
