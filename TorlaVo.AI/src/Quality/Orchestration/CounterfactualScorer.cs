using Serilog;

using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.IO;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// The counterfactual labeler. Every <see cref="RepairActionVocabulary.IsDeltaAppendAction"/>
/// agenda item is re-scored ALONE: the file trio (schematic + <c>.kicad_pcb</c> + optional delta
/// sidecar) is snapshotted, that single item is applied via <see cref="RepairActionExecutor.ExecuteAsync"/>,
/// the lean <see cref="EvidenceBundleBuilder"/> re-inspection reads it, and the trio is restored in a
/// <c>finally</c>, so each measurement is against the same pre-round state.
/// </summary>
public sealed class CounterfactualScorer
{
    /// <summary>
    /// The suffix of the transient counterfactual trio snapshot FILES written next to the working
    /// files: <c>{path}.cf</c>. The scorer deletes its own snapshots in the finally.
    /// </summary>
    private const string CounterfactualSuffix = ".cf";

    private static readonly ILogger s_log = Log.ForContext<CounterfactualScorer>();

    private readonly RepairActionExecutor _executor;
    private readonly string _schematicPath;
    private readonly string _boardPath;
    // The executor's delta sidecar, snapshotted and restored alongside the schematic and board.
    // Null only when the executor produces no delta file.
    private readonly string? _deltaPath;

    public CounterfactualScorer(RepairActionExecutor executor, string schematicPath, string boardPath)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _schematicPath = schematicPath ?? throw new ArgumentNullException(nameof(schematicPath));
        _boardPath = boardPath ?? throw new ArgumentNullException(nameof(boardPath));
        // This is read once at construction. A null path disables snapshot and restore of the
        // sidecar entirely.
        _deltaPath = executor.DeltaFilePath;
    }

    /// <summary>
    /// Labels every delta-append item of <paramref name="agenda"/>. Returns item index →
    /// measured overall-score delta vs <paramref name="preRoundMean"/>, or <c>null</c> where the
    /// item's solo scoring failed (label withheld, attempt logged — fail-safe, never fatal).
    /// </summary>
    public async Task<IReadOnlyDictionary<int, double?>> ScoreAsync(
        RepairAgenda agenda,
        double preRoundMean,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(agenda);

        var labels = new Dictionary<int, double?>();
        var appendIndices = new List<int>();
        for (int i = 0; i < agenda.Items.Count; i++)
        {
            if (RepairActionVocabulary.IsDeltaAppendAction(agenda.Items[i].Action))
            {
                appendIndices.Add(i);
            }
        }

        if (appendIndices.Count == 0)
        {
            return labels;
        }

        // This starts false so the finally still runs if SnapshotTrio throws partway through. The
        // restore path is never reached in that case.
        bool deltaExisted = false;
        try
        {
            // The snapshot is taken once per round, before any item runs, so every solo replay
            // starts from the same pre-round files.
            deltaExisted = SnapshotTrio();

            foreach (int index in appendIndices)
            {
                labels[index] = await ScoreItemAsync(
                    agenda.Items[index], preRoundMean, deltaExisted, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // Snapshots are transient: they are removed after all items finish, even on
            // cancellation or a failed snapshot.
            DeleteSnapshots();
        }

        return labels;
    }

    /// <summary>
    /// One solo replay + re-inspection; returns the score delta. On ANY failure returns
    /// <c>null</c> (the finally still restores the trio — a failed replay must not leave the
    /// working files polluted for the next item or for the caller).
    /// </summary>
    private async Task<double?> ScoreItemAsync(
        RepairAgendaItem item,
        double preRoundMean,
        bool deltaExisted,
        CancellationToken ct)
    {
        try
        {
            // Each item is wrapped in a one-item agenda, so its delta reflects that action alone.
            await _executor.ExecuteAsync(new RepairAgenda([item], Array.Empty<string>()), ct).ConfigureAwait(false);
            EvidenceBundle after = BuildEvidence();
            // A positive value means the item alone raised the mean overall score above the
            // pre-round mean. For example, 0.82 after against 0.80 before gives +0.02.
            return after.MeanOverall - preRoundMean;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of becoming a null label. The finally still restores
            // the files first.
            throw;
        }
        catch (Exception ex)
        {
            s_log.Warning(
                ex,
                "Counterfactual scoring of {Action} '{Target}' failed; labeling it null.",
                item.Action,
                item.Target);
            return null;
        }
        finally
        {
            // The restore runs after every item, success or failure, so the next item and the
            // caller see the pre-round state.
            RestoreTrio(deltaExisted);
        }
    }

    private EvidenceBundle BuildEvidence()
    {
        TorlaVo.Core.Model.Schematic.Schematic schematic = SchematicHierarchyLoader.LoadHierarchy(_schematicPath);
        TorlaVo.Core.Model.Board board = KicadPcbParser.ParseFile(_boardPath);
        // Default settings are used here, so the score does not depend on any caller
        // configuration.
        return EvidenceBundleBuilder.Build(schematic, board, new QualitySettings());
    }

    private string CfSchematicPath => _schematicPath + CounterfactualSuffix;
    private string CfBoardPath => _boardPath + CounterfactualSuffix;

    private string? CfDeltaPath => _deltaPath is null ? null : _deltaPath + CounterfactualSuffix;

    private bool SnapshotTrio()
    {
        File.Copy(_schematicPath, CfSchematicPath, overwrite: true);
        File.Copy(_boardPath, CfBoardPath, overwrite: true);
        return SnapshotOptional(_deltaPath, CfDeltaPath);
    }

    private static bool SnapshotOptional(string? path, string? cfPath)
    {
        if (path is null || cfPath is null)
        {
            return false;
        }

        if (File.Exists(path))
        {
            File.Copy(path, cfPath, overwrite: true);
            return true;
        }

        // No delta file at snapshot time: a stale snapshot would resurrect a file the caller's
        // pre-state never had on restore — drop any old one.
        if (File.Exists(cfPath))
        {
            File.Delete(cfPath);
        }

        return false;
    }

    private void RestoreTrio(bool deltaExisted)
    {
        File.Copy(CfSchematicPath, _schematicPath, overwrite: true);
        File.Copy(CfBoardPath, _boardPath, overwrite: true);
        RestoreOptional(_deltaPath, CfDeltaPath, deltaExisted);
    }

    private static void RestoreOptional(string? path, string? cfPath, bool existedAtSnapshot)
    {
        if (path is null || cfPath is null)
        {
            return;
        }

        // The snapshot copy is needed only when the sidecar existed before the round. Otherwise
        // the pre-state is "absent".
        if (existedAtSnapshot)
        {
            if (File.Exists(cfPath))
            {
                File.Copy(cfPath, path, overwrite: true);
            }
        }
        else if (File.Exists(path))
        {
            // The pre-state has no delta sidecar — drop the one this item's replay may have created.
            File.Delete(path);
        }
    }

    private void DeleteSnapshots()
    {
        DeleteIfExists(CfSchematicPath);
        DeleteIfExists(CfBoardPath);
        
        // There is no sidecar snapshot to remove when the executor has no delta path.
        if (CfDeltaPath is not null)
        {
            DeleteIfExists(CfDeltaPath);
        }
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
