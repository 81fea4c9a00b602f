/*
 * Keeps a fixed byte-preserving attributes file at RepositoryPath in two places: in a commit tree
 * being built through LibGit2Sharp, and in the project's working copy. If the file already exists,
 * it is checked byte for byte against Contents and is never rewritten; any difference in entry
 * type, mode, size or bytes raises the same conflict IOException. It is created only where it is
 * absent.
 */
using LibGit2Sharp;
using Mode = LibGit2Sharp.Mode;

namespace TorlaVo.Git.Specification;

public static class SpecificationGitAttributes
{
    public const string RepositoryPath = ".torlavo/design-workflows/.gitattributes";
    /// <summary>
    /// The u8 literal yields a span over constant UTF-8 bytes, so every length and equality check
    /// compares against exactly these bytes.
    /// </summary>
    private static ReadOnlySpan<byte> Contents => "# TorlaVo: captured specification bytes must survive Git round trips.\n** -text\n"u8;
    internal static void AddToTree(Repository repository, TreeDefinition definition, Tree? previous)
    {
        // A null previous tree is treated like a tree without the file, so a fresh blob is added.
        TreeEntry? existing = previous?[RepositoryPath];
        if (existing is not null)
        {
            // The entry must be a regular blob (executable or not) of exactly the expected length;
            // the size check rejects a mismatch before any content is read.
            if (existing.Target is not Blob blob || (existing.Mode != Mode.NonExecutableFile && existing.Mode != Mode.ExecutableFile) || blob.Size != Contents.Length)
                throw Conflict();
            using Stream stream = blob.GetContentStream();
            using MemoryStream bytes = new();
            stream.CopyTo(bytes);
            RequireContents(bytes.ToArray());
            return;
        }
        using MemoryStream content = new(Contents.ToArray(), false);
        // Only reached when the previous tree lacks the file; the new blob is always staged as a
        // non-executable file.
        definition.Add(RepositoryPath, repository.ObjectDatabase.CreateBlob(content), Mode.NonExecutableFile);
    }
    public static void EnsureWorkingCopy(string projectDirectory)
    {
        string final = Path.GetFullPath(Path.Combine(projectDirectory, RepositoryPath));
        string directory = Path.GetDirectoryName(final)!;
        // Every ancestor up to the filesystem root is checked, not just the target directory.
        for (DirectoryInfo? current = new(directory); current is not null; current = current.Parent)
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Specification Git attributes cannot traverse symbolic links or junctions.");
        if (File.Exists(final)) { RequireFile(final); return; }
        string unique = Path.Combine(Path.GetDirectoryName(directory)!, $".gitattributes-{Guid.NewGuid():N}.tmp");
        // The bytes are written and flushed to disk in a uniquely named temporary file, then moved
        // into place, so the final path never holds partial content. If another writer creates the
        // file first, the move fails and that file is verified instead of replaced; the finally
        // block removes any leftover temporary file.
        try { using (FileStream stream = new(unique, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(Contents); stream.Flush(true); } try { File.Move(unique, final); } catch (IOException) when (File.Exists(final)) { RequireFile(final); } }
        finally { if (File.Exists(unique)) File.Delete(unique); }
    }
    private static void RequireFile(string path)
    {
        FileInfo file = new(path);
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0 || file.Length != Contents.Length) throw Conflict();
        RequireContents(File.ReadAllBytes(path));
    }
    private static void RequireContents(ReadOnlySpan<byte> bytes) { if (!bytes.SequenceEqual(Contents)) throw Conflict(); }
    private static IOException Conflict() => new("The managed specification Git attributes conflict with the byte-preserving policy. Existing files were preserved; review .torlavo/design-workflows/.gitattributes before continuing.");
}
