/*
 * Exposes three agent tools over the open project: listing a directory's non-hidden entries,
 * reading a file's text through FileContentReader up to a character limit, and asking a host
 * callback to open a design file with one of three extensions. Each tool resolves its path against
 * the directory the provider returns at call time and rejects anything outside it via
 * IsInsideProject. Results and errors are returned as camel-case JSON with a status field. A
 * missing project throws instead of returning an error.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.SemanticKernel;

namespace TorlaVo.AI.Plugins;

/// <summary>
/// Semantic Kernel plugin that provides read-only filesystem access
/// to the current project directory. Agents can list files and read
/// their contents to build project context.
/// </summary>
public sealed class FileSystemPlugin
{
    private readonly Func<string?> _projectDirProvider;
    /// <summary>
    /// May be null; open_file then reports that opening is unavailable before it looks at the path.
    /// </summary>
    private readonly Func<string, Task<string>>? _fileOpenProvider;

    // Extensions that the file editor can open
    private static readonly HashSet<string> s_openableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".kicad_pcb", ".kicad_sch", ".kicad_pro"
    };

    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <param name="projectDirProvider">
    /// A function that returns the current project directory. The indirection
    /// allows the session to swap projects without rebuilding the kernel.
    /// </param>
    /// <param name="fileOpenProvider">
    /// Optional callback to open a file in the editor. Takes an absolute file path
    /// and returns the new file type ("pcb", "schematic", "project") on success.
    /// </param>
    public FileSystemPlugin(Func<string?> projectDirProvider, Func<string, Task<string>>? fileOpenProvider = null)
    {
        _projectDirProvider = projectDirProvider;
        _fileOpenProvider = fileOpenProvider;
    }

    [KernelFunction("list_project_files")]
    [Description("Lists files and directories in the project directory. Returns a JSON array of entries with name, size, isDirectory, and extension.")]
    public string ListProjectFiles(
        [Description("Subdirectory path relative to the project root (optional, defaults to root)")] string? subPath = null,
        [Description("File pattern filter (e.g. '*.kicad_sch', '*.pdf'). Defaults to '*'.")] string? pattern = null)
    {
        var projectDir = GetProjectDir();
        var target = projectDir;

        // A blank or whitespace subPath lists the root itself and skips the containment check.
        if (!string.IsNullOrWhiteSpace(subPath))
        {
            target = Path.GetFullPath(Path.Combine(projectDir, subPath));
            // IsInsideProject accepts the root itself, so a subPath such as "." or "sub/.." lists
            // the root.
            if (!IsInsideProject(projectDir, target))
                return Error("Access denied: path is outside the project directory.");
        }

        if (!Directory.Exists(target))
            return Error($"Directory not found: {subPath ?? "/" }");

        // The pattern is given only to EnumerateFiles, so it filters files while directories are
        // listed regardless.
        var filter = string.IsNullOrWhiteSpace(pattern) ? "*" : pattern;
        var entries = new List<object>();

        // Directories are added first and files after; neither group is sorted, and only the top
        // level of target is enumerated.
        foreach (var dir in Directory.EnumerateDirectories(target))
        {
            var name = Path.GetFileName(dir);
            if (name.StartsWith('.')) continue; // skip hidden dirs
            // Directories carry size 0 and an empty extension so that every entry has the same
            // shape.
            entries.Add(new { name, size = 0L, isDirectory = true, extension = "" });
        }

        foreach (var file in Directory.EnumerateFiles(target, filter))
        {
            var fi = new FileInfo(file);
            if (fi.Name.StartsWith('.')) continue; // skip hidden files
            entries.Add(new
            {
                name = fi.Name,
                size = fi.Length,
                isDirectory = false,
                extension = fi.Extension
            });
        }

        // The path echoes subPath as given, or "/" when it is null, so the reply holds no absolute
        // path.
        return JsonSerializer.Serialize(new
        {
            status = "ok",
            path = subPath ?? "/",
            count = entries.Count,
            entries
        }, s_jsonOptions);
    }

    [KernelFunction("read_file")]
    [Description("Reads the text content of a file in the project directory. Supports PDF (text extraction), KiCad files, and common text formats. Binary files return a notice.")]
    public string ReadFile(
        [Description("File path relative to the project root")] string filePath,
        [Description("Maximum characters to read (default 8000)")] int maxChars = 8000)
    {
        var projectDir = GetProjectDir();
        var full = Path.GetFullPath(Path.Combine(projectDir, filePath));

        // A path equal to the root passes this check but then fails File.Exists, since it is a
        // directory.
        if (!IsInsideProject(projectDir, full))
            return Error("Access denied: path is outside the project directory.");
        if (!File.Exists(full))
            return Error($"File not found: {filePath}");

        // maxChars is passed on unchanged; any bounds on it are left to FileContentReader.
        var content = FileContentReader.ReadFileContent(full, maxChars);
        return JsonSerializer.Serialize(new { status = "ok", path = filePath, content }, s_jsonOptions);
    }

    [KernelFunction("open_file")]
    [Description("Opens a KiCad file (.kicad_pcb, .kicad_sch, .kicad_pro) in the editor. Use this to switch the active design the user is viewing.")]
    public async Task<string> OpenFile(
        [Description("File path relative to the project root (e.g. 'my_board.kicad_pcb')")] string filePath)
    {
        // Checked before the project directory is read, so with no callback this returns an error
        // even when no project is open, instead of throwing.
        if (_fileOpenProvider is null)
            return Error("File opening is not available in this environment.");

        var projectDir = GetProjectDir();
        var fullPath = Path.GetFullPath(Path.Combine(projectDir, filePath));

        if (!IsInsideProject(projectDir, fullPath))
            return Error("Access denied: path is outside the project directory.");

        if (!File.Exists(fullPath))
            return Error($"File not found: {filePath}");

        var ext = Path.GetExtension(fullPath);
        // The set ignores case, so ".KICAD_PCB" is accepted as well.
        if (!s_openableExtensions.Contains(ext))
            return Error($"Unsupported file type '{ext}'. Only .kicad_pcb, .kicad_sch, and .kicad_pro files can be opened.");

        // The callback's file type string goes into the reply unchanged; any exception from the
        // callback propagates.
        var fileType = await _fileOpenProvider(fullPath);

        return JsonSerializer.Serialize(new { status = "ok", path = filePath, fileType }, s_jsonOptions);
    }

    private string GetProjectDir()
    {
        var dir = _projectDirProvider();
        if (dir is null)
            throw new InvalidOperationException("No project is currently open. Load a project first.");
        return dir;
    }

    private static string Error(string message)
        => JsonSerializer.Serialize(new { status = "error", message }, s_jsonOptions);

    /// <summary>
    /// Matches the root exactly or anything under root plus one separator. For a project directory
    /// "/proj/", the prefix is "/proj/", so "/proj" and "/proj/a.txt" pass while "/project2/x" does
    /// not.
    /// </summary>
    private static bool IsInsideProject(string projectDir, string fullPath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectDir));
        // TrimEndingDirectorySeparator leaves a filesystem root such as "/" unchanged, so this
        // check avoids building a prefix with a doubled separator.
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return fullPath.Equals(root, StringComparison.OrdinalIgnoreCase)
            || fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
