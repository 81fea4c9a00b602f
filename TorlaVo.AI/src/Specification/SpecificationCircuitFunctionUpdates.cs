/*
 * Merges a small batch of per-function updates into an existing circuit research map without
 * disturbing other roles or functions. Each update has its evidence mode checked. It is then
 * rebuilt as a one-role proposal from the existing role's request and candidates, so the
 * proposal's own Bind binds it against the same requests, inspections and pages. The bound
 * function then replaces, merges into or joins the role's functions. Updates apply in order to a
 * working copy of the roles, and the map is validated before and after.
 */
namespace TorlaVo.AI.Specification;

/// <summary>Applies model-produced function updates without requiring a rewrite of the completed map.</summary>
static class SpecificationCircuitFunctionUpdates
{
    /// <summary>
    /// Caps the passages one merge update may carry, while MergeEvidence separately caps the merged
    /// total at 16.
    /// </summary>
    internal const int MaximumEvidencePerMerge = 4;

    public static TorlaVo.Specification.SpecificationCircuitResearch Bind(
        SpecificationCircuitResearchProposal proposal,
        TorlaVo.Specification.SpecificationCircuitResearch? current,
        IReadOnlyList<string> requests,
        IReadOnlyList<TorlaVo.Specification.SpecificationLibraryItem> inspections,
        IReadOnlyList<TorlaVo.Specification.SpecificationDocumentPageView> pages,
        bool requirePageReference)
    {
        IReadOnlyList<SpecificationResearchFunctionUpdate>? updates = proposal.FunctionUpdates;
        // A focused update carries no roles and one to four updates, each naming a role and a
        // function.
        if (current is null || proposal.Roles.Count > 0 || updates is null || updates.Count is < 1 or > 4
            || updates.Any(static update => update is null || string.IsNullOrWhiteSpace(update.Role) || update.Function is null))
            throw Invalid();
        // The first role/function pair that appears twice is reported, since a second update would
        // otherwise overwrite or re-merge the first within one call.
        var first = updates.GroupBy(static update => (update.Role, update.Function.Id)).FirstOrDefault(static group => group.Count() > 1);
        if (first is not null)
            throw new InvalidDataException($"Research role {first.Key.Role}, function {first.Key.Id}: return one update for this function. Combine its findings, open issues and pending reads in that update; do not repeat the role/function pair. Earlier research remains unchanged.");
        current.Validate();
        List<TorlaVo.Specification.SpecificationResearchRole> roles = [.. current.Roles];
        foreach (SpecificationResearchFunctionUpdate update in updates)
        {
            ValidateMode(update);
            int roleIndex = roles.FindIndex(a => a.Id == update.Role);
            if (roleIndex < 0)
                throw Invalid();
            TorlaVo.Specification.SpecificationResearchRole role = roles[roleIndex];
            // The role's stored quote and candidates are turned back into indexes into the current
            // requests and inspections; anything not found becomes -1.
            int requestIndex = requests.ToList().FindIndex(request => request == role.RequestQuote);
            int[] inspectionReferences = [.. role.Candidates.Select(candidate => inspections
                .ToList().FindIndex(item => item.RecordHash == candidate.FactHash && item.Library == candidate.Library
                    && item.Name == candidate.Name))];
            var wrapper = new SpecificationCircuitResearchProposal([
                new SpecificationResearchRoleProposal(
                    role.Id, role.Need, requestIndex, inspectionReferences,
                    role.OpenIssues, role.NextSearches, null, [update.Function])
            ]);
            // Binding through the wrapper reuses the proposal's evidence checks; only its single
            // bound function is kept.
            TorlaVo.Specification.SpecificationCircuitResearch bound =
                wrapper.Bind(requests, inspections, pages, requirePageReference);
            TorlaVo.Specification.SpecificationResearchFunction boundFunction = bound.Roles[0].Functions[0];
            List<TorlaVo.Specification.SpecificationResearchFunction> functions = [.. role.Functions ?? []];
            int index = functions.FindIndex(function => function.Id == boundFunction.Id);
            // A new function under merge is merged against an empty copy of itself, so repeated
            // passages and the 16-passage limit are still checked; otherwise the bound function
            // stands as given.
            if (index < 0)
                functions.Add(update.EvidenceMode == "merge"
                    ? MergeEvidence(update.Role, boundFunction with { Evidence = [] }, boundFunction)
                    : boundFunction);
            else
                functions[index] = update.EvidenceMode == "merge"
                    ? MergeEvidence(update.Role, functions[index], boundFunction)
                    : boundFunction;
            // A later update for the same role starts from this role's updated functions.
            roles[roleIndex] = role with { Functions = functions.AsReadOnly() };
        }
        var candidate = new TorlaVo.Specification.SpecificationCircuitResearch(roles.AsReadOnly());
        candidate.Validate();
        return candidate;
    }

    /// <summary>
    /// A null mode passes unchecked. Merge needs no reason, no removals and a non-null list of at
    /// most four passages. Replace needs a non-blank reason of at most 1000 characters.
    /// </summary>
    static void ValidateMode(SpecificationResearchFunctionUpdate update)
    {
        if (update.EvidenceMode is null)
            return;
        string? reason = update.Function.EvidenceChangeReason;
        if (update.EvidenceMode == "merge" && reason is null && update.Function.EvidenceRemovals is null)
        {
            if (update.Function.Evidence is null || update.Function.Evidence.Count > MaximumEvidencePerMerge)
                throw new InvalidDataException("A merge can add or revise at most four passages at a time; earlier evidence is retained automatically.");
            return;
        }
        if (update.EvidenceMode == "replace" && !string.IsNullOrWhiteSpace(reason) && reason.Length <= 1000)
            return;
        throw new InvalidDataException($"Research role {update.Role}, function {update.Function.Id}: choose evidenceMode merge to retain earlier passages, or replace with a nonempty evidenceChangeReason of at most 1000 characters. A merge cannot carry a replacement reason or evidenceRemovals.");
    }

    static TorlaVo.Specification.SpecificationResearchFunction MergeEvidence(
        string role, TorlaVo.Specification.SpecificationResearchFunction previous,
        TorlaVo.Specification.SpecificationResearchFunction update)
    {
        // Each added passage overwrites, in place, the one earlier passage SamePassage matches, or
        // is appended. The update's own count includes the passage itself, so more than one means
        // a repeat. Example: 15 earlier passages, one revised and two new, give 17 and throw.
        List<TorlaVo.Specification.SpecificationResearchEvidence> evidence = [.. previous.Evidence];
        foreach (TorlaVo.Specification.SpecificationResearchEvidence added in update.Evidence)
        {
            TorlaVo.Specification.SpecificationResearchEvidence[] corresponding =
                [.. evidence.Where(item => SpecificationCircuitEvidenceChanges.SamePassage(item, added))];
            if (corresponding.Length > 1 || update.Evidence.Count(item => SpecificationCircuitEvidenceChanges.SamePassage(item, added)) > 1)
                throw new InvalidDataException($"Research role {role}, function {update.Id}: this passage has more than one interpretation. Use an explicit replacement to resolve the ambiguity without silently removing evidence.");
            if (corresponding.Length == 0)
                evidence.Add(added);
            else
                evidence[evidence.IndexOf(corresponding[0])] = added;
        }
        if (evidence.Count > 16)
            throw new InvalidDataException($"Research role {role}, function {update.Id}: the merge would retain {evidence.Count} passages, beyond the 16-passage function limit. Use evidenceMode replace with evidenceChangeReason to select the most relevant passages, or separate distinct functions. All earlier evidence remains retained until a valid update is applied.");
        // Fields other than evidence come from the update.
        return update with { Evidence = evidence.AsReadOnly() };
    }

    static InvalidDataException Invalid() => new(
        "A focused research update needs one to four distinct functions in existing roles, with roles: []. Use the existing role and function IDs; a full research map is required to add roles or change candidates.");
}
