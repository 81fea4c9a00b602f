namespace TorlaVo.AI.Persistence;

/// <summary>
/// A project's TorlaVo workspace: the <c>.torlavo/</c> folder beside the design files, holding the
/// project memory (<c>memory.md</c>), the project summary (<c>torlavo.md</c>) and the stores of
/// intent plans and authored blocks.
/// </summary>
public sealed class ProjectWorkspace
{
    public ProjectWorkspace(string projectDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ProjectDir = projectDir;
        RootDir = Path.Combine(projectDir, ".torlavo");
    }

    public string ProjectDir { get; }
    public string RootDir { get; }

    /// <summary>True when the project folder exists (the workspace folder is made on first write).</summary>
    public bool Exists => Directory.Exists(ProjectDir);

    public string MemoryPath => Path.Combine(RootDir, "memory.md");
    public string SummaryPath => Path.Combine(RootDir, "torlavo.md");
    public string IntentPlansDir => Path.Combine(RootDir, "intent-plans");
    public string BoardIntentPlansDir => Path.Combine(RootDir, "board-intent-plans");
    public string PendingBlocksDir => Path.Combine(RootDir, "pending-blocks");
    public string AcceptedBlocksDir => Path.Combine(RootDir, "accepted-blocks");

    public string ReadMemory() => ReadOrEmpty(MemoryPath);
    public void WriteMemory(string content) => Write(MemoryPath, content);
    public string ReadSummary() => ReadOrEmpty(SummaryPath);
    public void WriteSummary(string content) => Write(SummaryPath, content);

    private static string ReadOrEmpty(string path) => File.Exists(path) ? File.ReadAllText(path) : string.Empty;

    private void Write(string path, string content)
    {
        Directory.CreateDirectory(RootDir);
        File.WriteAllText(path, content ?? string.Empty);
    }
}
