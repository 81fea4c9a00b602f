using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Owns checklist reviews of a task's saved design. A review is bound to the fingerprint of what
/// it saw: the saved PCB and reachable schematic sheets, the checklist and its inputs, and the
/// executor version; a report whose fingerprint no longer matches is stale.
/// </summary>
public sealed partial class ChecklistRunner(CompanionTaskStore tasks)
{
    /// <summary>The executor version the AI evaluator stamps on its results.</summary>
    internal const string ExecutorVersion = "checklist-5";

    /// <summary>
    /// True when <paramref name="report"/> no longer describes the task: it belongs to another task
    /// or checklist, its inputs were not stable, or the current saved design, checklist or inputs
    /// hash differently than when it ran. Null inputs hash as an empty object.
    /// </summary>
    public async Task<bool> IsStaleAsync(Guid taskId, ChecklistDefinition definition, ChecklistRunReport report,
        IReadOnlyDictionary<string, JsonElement>? inputs, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(report);
        if (report.TaskId != taskId || report.ChecklistId != definition.Id || !report.InputStable || report.Cancelled) return true;
        var task = await tasks.GetAsync(taskId, cancellationToken).ConfigureAwait(false);
        var current = await FingerprintAsync(task, definition, inputs, cancellationToken).ConfigureAwait(false);
        return report.Fingerprint != current || report.Results.Any(result => result.IsStale(current));
    }

    /// <summary>The review fingerprint of the task's current saved design, this checklist and these inputs.</summary>
    internal static async Task<ReviewFingerprint> FingerprintAsync(CompanionTaskRecord task, ChecklistDefinition definition,
        IReadOnlyDictionary<string, JsonElement>? inputs, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(task.ProjectPath)) throw new PluginException("Choose a saved task design first.");
        var index = await new DesignNavigationService().LoadAsync(task.WorkspacePath, task.ProjectPath, cancellationToken).ConfigureAwait(false);
        // Each document is named by its workspace-relative path and hashed by its saved bytes; the
        // ordered list is hashed, so a changed, added or removed sheet changes the fingerprint.
        var documents = index.Sheets.Select(sheet => sheet.Snapshot).Append(index.BoardSnapshot).OfType<DesignSnapshot>()
          .Select(snapshot => Path.GetRelativePath(task.WorkspacePath, snapshot.Path).Replace('\\', '/') + "\t" + snapshot.ContentHash)
          .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal);
        var orderedInputs = (inputs ?? new Dictionary<string, JsonElement>()).OrderBy(entry => entry.Key, StringComparer.Ordinal)
          .ToDictionary(entry => entry.Key, entry => entry.Value);
        return new ReviewFingerprint
        {
            DesignSha256 = Hash(Encoding.UTF8.GetBytes(string.Join("\n", documents))),
            ChecklistSha256 = ChecklistJson.Hash(definition),
            InputsSha256 = Hash(JsonSerializer.SerializeToUtf8Bytes(orderedInputs, ChecklistJson.Options)),
            ExecutorVersion = ExecutorVersion
        };
    }

    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
