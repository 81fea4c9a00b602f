/*
 * Caches one BoardLayoutIntentPlan per signature as a JSON file in the project's board-intent
 * plans directory, so a later run with the same signature can reload it instead of asking again.
 * SaveAsync serializes a plan, TryLoadAsync reads it back or reports a miss with null, and
 * EvictAsync removes it. All three resolve the file through SignaturePath, so the same projectDir
 * and signature always address the same file.
 */
using System.Text.Json;
using TorlaVo.AI.Persistence;

namespace TorlaVo.AI.Ir.Intent.Board;

/// <summary>
/// On-disk cache of an AI's raw <see cref="BoardLayoutIntentPlan"/>, keyed by content signature, so an
/// unchanged question replays the one it already solved. Lives per project at
/// <c>{ProjectWorkspace.BoardIntentPlansDir}/&lt;signature&gt;.board-intent.json</c>.
/// </summary>
public static class BoardIntentPlanStore
{
    private const string FileSuffix = ".board-intent.json";

    public static async Task SaveAsync(string projectDir, BoardLayoutIntentPlan plan, string signature, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(signature);

        // The directory is created on every save, so the first save in a fresh project works
        // without any setup.
        string path = SignaturePath(projectDir, signature);
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        string json = JsonSerializer.Serialize(plan);
        // The JSON is written to a sibling .tmp file and then moved over the target, so the final
        // path only receives a fully written file; a cancelled or failed write leaves the .tmp
        // file behind instead of a truncated plan.
        string tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, json, ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }

    public static async Task<BoardLayoutIntentPlan?> TryLoadAsync(string projectDir, string signature, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(signature);

        string path = SignaturePath(projectDir, signature);
        // A missing file is a plain cache miss and gives null, the same result as an unreadable
        // one.
        if (!File.Exists(path))
            return null;

        try
        {
            string json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            // A file holding the JSON literal null also deserializes to null here.
            return JsonSerializer.Deserialize<BoardLayoutIntentPlan>(json);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Only JSON and IO failures count as a miss; cancellation and other exceptions still
            // propagate to the caller.
            return null;
        }
    }

    /// <summary>
    /// The delete is synchronous and returns an already-completed task; evicting a signature with
    /// no file does nothing.
    /// </summary>
    public static Task EvictAsync(string projectDir, string signature)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(signature);

        string path = SignaturePath(projectDir, signature);
        if (File.Exists(path))
            File.Delete(path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The signature becomes the file name verbatim, so "abc" maps to "abc.board-intent.json"
    /// inside BoardIntentPlansDir.
    /// </summary>
    private static string SignaturePath(string projectDir, string signature)
        => Path.Combine(new ProjectWorkspace(projectDir).BoardIntentPlansDir, signature + FileSuffix);
}
