/*
 * Rejects, with InvalidDataException, any proposed function update that drops earlier evidence
 * passages without declaring them and explaining why. Validate chooses the updates to check and
 * compares each function's current evidence with its version in the next graph using SamePassage.
 * It then requires the declared removal indices to match exactly what disappeared, along with a
 * worded reason.
 */
using System.IO;
using System.Linq;
using System.Text;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Enforces functional-function evidence semantics before the candidate graph can be published or
/// written back.
/// </summary>
internal static class SpecificationCircuitEvidenceChanges
{
    internal static void Validate(
        SpecificationCircuitResearchProposal proposal,
        TorlaVo.Specification.SpecificationCircuitResearch? current,
        TorlaVo.Specification.SpecificationCircuitResearch next)
    {
        // Explicit FunctionUpdates, when present, are the only updates checked; otherwise every
        // function of every proposed role is checked, and a null Functions list contributes
        // nothing.
        var updates = proposal.FunctionUpdates is { } explicitUpdates
            ? explicitUpdates.Select(update => (Role: update.Role, Function: update.Function))
            : proposal.Roles.SelectMany(role => (role.Functions ?? [])
                .Select(function => (Role: role.Id, Function: function)));
        foreach (var item in updates)
        {
            var reason = item.Function.EvidenceChangeReason;
            // A reason is optional, but a supplied one needs at least one letter rune and at most
            // 1000 characters, so "-" or "42" fails.
            if (reason != null
                && (reason.Length > 1_000 || !reason.EnumerateRunes().Any(Rune.IsLetter)))
            {
                throw new InvalidDataException($"Research role {item.Role}, function {item.Function.Id}: evidenceChangeReason must contain an explanation in words (at most 1000 characters), not punctuation or a numeric placeholder. Omit it when no source passage is removed.");
            }

            // before is null when there is no current research or the role or function is new,
            // which leaves nothing to count as removed.
            var before = current?.Roles.FirstOrDefault(role => role.Id == item.Role)
                ?.Functions?.FirstOrDefault(function => function.Id == item.Function.Id);
            // Single throws unless next holds exactly one matching role and function.
            var replacement = next.Roles.Single(role => role.Id == item.Role)
                .Functions.Single(function => function.Id == item.Function.Id);
            // For example, before [A, B, C] and after [A, C with a shifted Start] gives removed
            // indices [1, 2], since C no longer matches.
            var removed = (before?.Evidence ?? [])
                .Select((evidence, index) => (Evidence: evidence, Index: index))
                .Where(before => !replacement.Evidence.Any(after => SamePassage(before.Evidence, after)))
                .ToArray();
            var removalIndices = item.Function.EvidenceRemovals ?? [];
            // Sorting before comparing lets [2, 1] match that example; more than 16 removals can
            // never pass, and listing indices when nothing was removed also fails.
            if (removalIndices.Count > 16
                || removalIndices.Distinct().Count() != removalIndices.Count
                || !removalIndices.Order().SequenceEqual(removed.Select(item => item.Index)))
            {
                throw new InvalidDataException($"Research role {item.Role}, function {item.Function.Id}: the proposed replacement removes earlier evidence indices [{string.Join(", ", removed.Select(item => item.Index))}] from this function's current research evidence array. evidenceRemovals must identify exactly those zero-based indices, with evidenceChangeReason explaining the deliberate removal. Claiming that citations were preserved does not preserve them. Use evidenceMode merge to retain all earlier passages while adding findings; omit evidenceRemovals and evidenceChangeReason for a merge.");
            }

            // This is reached only after the index list matched, so a correct list still needs a
            // reason.
            if (removed.Length > 0 && reason == null)
            {
                throw new InvalidDataException($"Research role {item.Role}, function {item.Function.Id}: this update would remove {removed.Length} retained source passage(s): {string.Join("; ", removed.Take(3).Select(item => $"{item.Evidence.Source.FileName} page {item.Evidence.Page}"))}. Preserve the earlier evidence, omit this unchanged function from functionUpdates, or supply evidenceChangeReason to explain a deliberate correction or replacement. An empty evidence array is not a request to forget earlier findings.");
            }
        }
    }

    /// <summary>
    /// Passages match on both hashes, Start and Quote; Source and Page are not compared.
    /// </summary>
    internal static bool SamePassage(
        TorlaVo.Specification.SpecificationResearchEvidence before,
        TorlaVo.Specification.SpecificationResearchEvidence after) =>
        before.CandidateHash == after.CandidateHash && before.PageHash == after.PageHash
        && before.Start == after.Start && before.Quote == after.Quote;
}
