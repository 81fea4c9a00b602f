using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Parses explicit part declarations from a chat turn ("... with R1: 33k, R2: 100k") and
/// stashes them as functional <see cref="Requirement"/> entries on the workflow specification.
///
/// <para>When the workflow is not at the Requirements stage, the parsed directives are buffered
/// in process memory and applied later via <see cref="ApplyPendingDirectives"/>. A later turn
/// without any declarations clears the buffer.</para>
/// </summary>
public static class DesignPartRequirementSeeder
{
    /// <summary>
    /// The buffer is one static list for the whole process, shared by every workflow and caller.
    /// Access is serialized through this lock.
    /// </summary>
    private static readonly object s_bufferLock = new();
    private static readonly List<string> s_pendingDirectives = [];

    private const string FunctionalRequirementType = "functional";

    /// <summary>
    /// Detects and applies part declarations in <paramref name="message"/>.
    /// When <see cref="DesignWorkflow.CurrentStage"/> is Requirements, the directives are appended
    /// as functional requirements immediately and the workflow is saved. For any other stage they
    /// are stashed for later via <see cref="ApplyPendingDirectives"/> and the call returns an empty list.
    /// </summary>
    /// <returns>The directive strings that ended up on the workflow this turn.</returns>
    public static async Task<IReadOnlyList<string>> SeedFromMessageAsync(DesignWorkflowService workflowService, string message)
    {
        ArgumentNullException.ThrowIfNull(workflowService);

        var detected = DesignPartDetector.DetectDirectives(message);
        if (detected.Count == 0)
        {
            // No new directives this turn. Drop any earlier buffer so stale refdes don't
            // bleed forward.
            SetPendingDirectives(null);
            return [];
        }

        var workflow = workflowService.CurrentWorkflow;
        if (workflow is not null && workflow.CurrentStage == WorkflowStage.RequirementsIntake)
        {
            // Directives are applied now, so any older buffered set is dropped rather than applied
            // later on top of these.
            SetPendingDirectives(null);
            var applied = ApplyDirectives(workflow, detected);
            if (applied.Count > 0)
            {
                // The workflow is saved only when something was actually added. A turn made of
                // duplicates does not write.
                await DesignWorkflowService.SaveWorkflowAsync(workflow).ConfigureAwait(false);
            }

            return applied;
        }

        // This replaces rather than adds to the buffer, so only the latest turn's declarations are
        // pending.
        SetPendingDirectives(detected);
        return [];
    }

    /// <summary>
    /// Appends any buffered directives as functional requirements and clears the buffer.
    /// Safe to call when no directives are buffered (returns empty list).
    /// </summary>
    public static IReadOnlyList<string> ApplyPendingDirectives(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);

        string[] buffered;
        lock (s_bufferLock)
        {
            if (s_pendingDirectives.Count == 0)
            {
                return [];
            }

            // The buffer is copied and cleared under the lock, and applied outside it. A
            // concurrent caller cannot apply the same directives twice.
            buffered = [.. s_pendingDirectives];
            s_pendingDirectives.Clear();
        }

        return ApplyDirectives(workflow, buffered);
    }

    private static void SetPendingDirectives(IReadOnlyList<string>? directives)
    {
        lock (s_bufferLock)
        {
            s_pendingDirectives.Clear();
            if (directives is not null)
            {
                s_pendingDirectives.AddRange(directives);
            }
        }
    }

    private static IReadOnlyList<string> ApplyDirectives(DesignWorkflow workflow, IReadOnlyList<string> directives)
    {
        if (directives.Count == 0)
        {
            return [];
        }

        List<Requirement> additional = workflow.Spec.AdditionalRequirements;

        // Preserve order and avoid duplicate-directive churn on consecutive seeding.
        var existing = new HashSet<string>(StringComparer.Ordinal);
        // Refdes are compared case-insensitively, matching the detector, and only functional
        // requirements reserve a refdes. Exact description matches are checked across all types.
        var existingRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Requirement requirement in additional)
        {
            existing.Add(requirement.Description);
            if (string.Equals(requirement.Type, FunctionalRequirementType, StringComparison.Ordinal))
            {
                string? existingRef = TryGetDirectiveRefdes(requirement.Description);
                if (existingRef is not null)
                {
                    existingRefs.Add(existingRef);
                }
            }
        }

        var newlyApplied = new List<string>();
        foreach (string directive in directives)
        {
            if (existing.Contains(directive))
            {
                continue;
            }

            string? directiveRef = TryGetDirectiveRefdes(directive);
            // A directive for a refdes that already has a requirement is skipped even if its value
            // differs. The first value recorded for R1 is kept.
            if (directiveRef is not null && !existingRefs.Add(directiveRef))
            {
                continue;
            }

            additional.Add(new Requirement
            {
                Type = FunctionalRequirementType,
                Description = directive,
            });
            existing.Add(directive);
            newlyApplied.Add(directive);
        }

        return newlyApplied.Count == 0 ? [] : newlyApplied;
    }

    // Returns the refdes portion of a "PART R1 ..." / "BLOCK U_LDO ..." directive so seeding
    // can dedupe against a requirement that already covers the same refdes.
    // Returns null for directive shapes we don't recognise.
    private static string? TryGetDirectiveRefdes(string description)
    {
        // A null separator splits on any whitespace. "BLOCK R1 33k" gives "R1", and a lone "BLOCK"
        // gives null.
        var tokens = description.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length >= 2
            && (tokens[0].Equals("PART", StringComparison.Ordinal)
                || tokens[0].Equals("BLOCK", StringComparison.Ordinal)))
        {
            return tokens[1];
        }

        return null;
    }

    internal static void ResetPendingDirectivesForTests() => SetPendingDirectives(null);

    internal static IReadOnlyList<string> PeekPendingDirectivesForTests()
    {
        lock (s_bufferLock)
        {
            return [.. s_pendingDirectives];
        }
    }
}
