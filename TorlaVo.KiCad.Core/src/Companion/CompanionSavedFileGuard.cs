using System.Text.Json;

namespace TorlaVo.KiCad.Core.Companion;

/// <summary>
/// Guards writes to a task's saved design files: the file must lie inside the task workspace with
/// no link on the way, KiCad must not have it open (no "~name.lck" beside it), and while Companion
/// writes it holds that lock file itself, so KiCad cannot open the file half-written.
/// </summary>
public static class CompanionSavedFileGuard
{
    public static void EnsureWorkspacePath(string workspace, string path)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workspace));
        var relative = Path.GetRelativePath(root, Path.GetFullPath(path));
        if (relative == "." || Path.IsPathRooted(relative) || relative.Split(Path.DirectorySeparatorChar)[0] == "..")
            throw new PluginException("The saved file lies outside this task's workspace.");
        var probe = root;
        if (Files.IsLink(probe)) throw Linked();
        foreach (var part in relative.Split(Path.DirectorySeparatorChar))
        {
            probe = Path.Combine(probe, part);
            if (Files.IsLink(probe)) throw Linked();
        }
    }

    public static void EnsureClosed(CompanionTaskRecord task, string path)
    {
        EnsureWorkspacePath(task.WorkspacePath, path);
        if (File.Exists(LockPath(path))) throw Open(path);
    }

    /// <summary>
    /// Creates the file's KiCad lock until disposed; an existing lock means the file is open.
    /// </summary>
    public static IDisposable Acquire(CompanionTaskRecord task, string path)
    {
        EnsureWorkspacePath(task.WorkspacePath, path);
        var lockPath = LockPath(path);
        try
        {
            using (var stream = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                JsonSerializer.Serialize(stream, new { hostname = Environment.MachineName, username = "TorlaVo Companion" });
        }
        catch (IOException) when (File.Exists(lockPath)) { throw Open(path); }
        return new Held(lockPath);
    }

    /// <summary>
    /// Acquires every file in path order; if one is open, the ones already held are released.
    /// </summary>
    public static IDisposable AcquireMany(CompanionTaskRecord task, IReadOnlyList<string> paths)
    {
        var held = new List<IDisposable>();
        try
        {
            foreach (var path in paths.Select(Path.GetFullPath).Distinct().Order(StringComparer.Ordinal))
                held.Add(Acquire(task, path));
            return new All(held);
        }
        catch
        {
            new All(held).Dispose();
            throw;
        }
    }

    private static string LockPath(string path) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "~" + Path.GetFileName(path) + ".lck");

    private static PluginException Open(string path) =>
        new($"Close {Path.GetFileName(path)} in KiCad before Companion changes it. No design file was changed.");

    private static PluginException Linked() =>
        new("Linked folders or files in the task workspace are not supported.");

    private sealed class Held(string lockPath) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) File.Delete(lockPath);
        }
    }

    private sealed class All(IReadOnlyList<IDisposable> held) : IDisposable
    {
        public void Dispose()
        {
            foreach (var item in held.Reverse()) item.Dispose();
        }
    }
}
