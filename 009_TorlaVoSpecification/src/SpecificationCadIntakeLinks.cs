/*
 * Rebuilds links between accepted intake suggestions and the CAD source observations they cite,
 * from the files a specification snapshot exports. Read collects review records and change sets,
 * then pairs each review with the revision root whose parent hash is the reviewed revision. It
 * reads the CAD document of the root just before that one and emits one link per cited observation
 * key. Target works out the design id each accepted suggestion names, and Object looks that id up
 * in a root. This lets the accepted object be compared with the current one. Any broken step in
 * this chain throws InvalidDataException.
 */
using System.IO;
using System.Text.Json;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public static class SpecificationCadIntakeLinks
{
    public static IReadOnlyList<SpecificationCadIntakeLink> Read(
        SpecificationSnapshot snapshot)
    {
        var files = snapshot.ExportFiles();
        // Review records are recognised only by the intake/reviews/ prefix; with none, Read
        // returns an empty list before any change set is parsed.
        var records = files
            .Where(
                file => file.Key.StartsWith(
                    "intake/reviews/",
                    StringComparison.Ordinal))
            .ToArray();
        if (records.Length == 0)
        {
            return [];
        }

        // Every JSON file under changes/ is decoded as UTF-8 and parsed once here, and the
        // resulting array is shared by all reviews below.
        var changes = files
            .Where(file => file.Key.StartsWith(
                "changes/",
                StringComparison.Ordinal) &&
                file.Key.EndsWith(".json", StringComparison.Ordinal))
            .Select(file => CanonicalDesignJson.Deserialize<DesignChangeSet>(
                System.Text.Encoding.UTF8.GetString(file.Value)))
            .ToArray();
        // Reviews whose accepted choices cite no CAD observation keys are dropped; a null key list
        // gives a null Count, and null > 0 is false, so it counts as none.
        var reviews = records
            .Select(file => SpecificationIntakeReview.Read(
                file.Key,
                file.Value,
                changes))
            .Where(review => review.Accepted.Any(
                choice => choice.CadObservationKeys?.Count > 0))
            .ToArray();
        if (reviews.Length == 0)
        {
            return [];
        }

        // Predecessor roots come first and the snapshot's own root is appended last, so an index
        // into this array also identifies the root before it.
        var roots = snapshot.GetPredecessorHistory()
            .Append(snapshot.Root)
            .ToArray();
        // A snapshot without a CAD document yields an empty current source list, which later marks
        // every link as stale.
        var currentSources = SpecificationCadDocument.Read(snapshot)?.Sources
            ?? [];
        var navigation = new SpecificationNavigation(snapshot);
        var links =
            new List<SpecificationCadIntakeLink>();
        foreach (var review in reviews)
        {
            // The successor is the root whose parent hash equals the revision the review was made
            // against.
            var index = Array.FindIndex(
                roots,
                root => root.ParentDesignRevisionHash ==
                review.Request.RevisionHash);
            // Index -1 means no matching root, and index 0 leaves no earlier root to read the
            // original sources from, so both are rejected.
            if (index < 1)
            {
                throw new InvalidDataException(
                    "A CAD reconstruction link is missing its original intent history.");
            }

            var previous = roots[index - 1];
            var successor = roots[index];
            var original = SpecificationCadDocument.Read(previous, files)
                ?? throw new InvalidDataException(
                    "A CAD reconstruction link is missing its original sources.");
            // Observations are keyed by their record key with ordinal comparison; ToDictionary
            // throws if two observations share a key.
            var observations = original.Inspect(files)
                .ToDictionary(
                    record => record.Key,
                    StringComparer.Ordinal);
            var context = SpecificationCadTraceConversation.Read(
                review.Request);
            // When a trace conversation exists, its focus must hash to the same source set as the
            // original sources, or the link cannot be rebuilt.
            if (context is not null &&
                context.Focus.SourceSetHash !=
                    SpecificationCadTraceConversation.SourceSetHash(
                        original.Sources))
            {
                throw new InvalidDataException(
                    "The reconstructed connection is missing its retained CAD source set.");
            }
            // A conversation whose source set differs from the current sources marks every link
            // from this review as stale.
            var stale = context is not null &&
                context.Focus.SourceSetHash !=
                    SpecificationCadTraceConversation.SourceSetHash(
                        currentSources);
            // Single requires exactly one executable change carrying the review's change key and
            // throws on zero or several.
            var change = changes.Single(item =>
                item.IsExecutable &&
                item.IdempotencyKey == review.ChangeKey);
            var proposal = JsonSerializer.Deserialize<
                SpecificationIntakeResponse>(
                review.ModelResponse.Content,
                SpecificationIntake.JsonOptions) ?? throw new InvalidDataException(
                    "A CAD reconstruction link is missing its model proposal.");

            foreach (var choice in review.Accepted.Where(choice =>
                choice.CadObservationKeys?.Count > 0))
            {
                // Choice indexes come from the stored review and are checked against the parsed
                // proposal before indexing.
                if (choice.Index < 0 ||
                    choice.Index >= proposal.Suggestions.Count)
                {
                    throw new InvalidDataException(
                        "Invalid CAD reconstruction suggestion identity.");
                }

                var suggestion = proposal.Suggestions[choice.Index];
                SpecificationCadIntakeSources.ValidateChoice(
                    suggestion,
                    choice);
                var target = Target(
                    previous.PackageId,
                    review,
                    suggestion,
                    choice.Index);
                // The object must exist in the successor root, the revision produced by accepting
                // the change.
                var accepted = Object(successor, target) ?? throw new InvalidDataException(
                    "A reconstructed object is missing from its accepted successor.");
                // The derived target must appear among the sealed change's operation targets,
                // tying the link to that change.
                if (!change.Operations.Any(
                    operation => operation.TargetIds.Contains(target)))
                {
                    throw new InvalidDataException(
                        "A CAD source link does not target its sealed change.");
                }

                // The current object may be null if the target is no longer present in the
                // snapshot root; the link then counts as changed.
                var current = Object(snapshot.Root, target);
                foreach (var key in choice.CadObservationKeys!)
                {
                    if (!observations.TryGetValue(key, out var observation))
                    {
                        throw new InvalidDataException(
                            "A reviewed CAD source observation is missing.");
                    }

                    // Single throws unless exactly one original source carries the observation's
                    // source name.
                    var source = original.Sources.Single(item =>
                        item.Name == observation.SourceName);
                    // The first flag is true when the conversation is stale or when no current
                    // source has the same name and the same artifact. The second flag is true when
                    // the object is gone or its canonical JSON differs from the accepted version.
                    links.Add(new SpecificationCadIntakeLink(
                        review.RelativePath,
                        choice.Index,
                        target,
                        choice.Text,
                        suggestion.Rationale,
                        source,
                        observation,
                        navigation.Nodes.FirstOrDefault(node =>
                            node.Selection.ObjectId == target),
                        stale || !currentSources.Any(current =>
                            current.Name == source.Name &&
                            SpecificationMeasurement.SameSource(
                                current.Artifact,
                                source.Artifact)),
                        current is null ||
                            CanonicalDesignJson.Serialize(accepted) !=
                                CanonicalDesignJson.Serialize(current),
                        context));
                }
            }
        }

        return links.AsReadOnly();
    }

    /// <summary>
    /// An explicit requirement id on the accepted choice wins. Otherwise the id is derived from the
    /// package, a scope and a creation key built as change key, index and kind. For example, change
    /// key K, index 2 and add-block derive a module id under the suggestion's parent from key
    /// K/2/module. Unlisted kinds parse the suggestion's TargetId directly. Single throws unless
    /// exactly one accepted choice has the index.
    /// </summary>
    internal static StableDesignId Target(
        PackageId package,
        SpecificationIntakeReview review,
        SpecificationIntakeSuggestion suggestion,
        int index)
    {
        var explicitId = review.Accepted.Single(choice => choice.Index == index)
            .RequirementDestination?.RequirementId;
        if (explicitId is not null)
        {
            return StableDesignId.Parse(explicitId);
        }

        CreationKey Key(string kind) => new(
            $"{review.ChangeKey}/{index}/{kind}");
        return suggestion.Kind switch
        {
            "add-block" => DesignModuleId.Derive(
                package,
                IdentityCreationScope.ForParent(
                    StableDesignId.Parse(suggestion.TargetId)),
                Key("module")).Value,
            "add-interface" => DesignInterfaceId.Derive(
                package,
                IdentityCreationScope.ForParent(
                    StableDesignId.Parse(suggestion.TargetId)),
                Key("interface")).Value,
            "add-requirement" => DesignRequirementId.Derive(
                package,
                IdentityScope.ForPackage(package),
                Key("requirement")).Value,
            "add-question" => DesignAssumptionId.Derive(
                package,
                IdentityScope.ForPackage(package),
                Key("question")).Value,
            "connect-ports" => DesignNetId.Derive(
                package,
                IdentityCreationScope.ForPackage(package),
                Key("connection")).Value,
            _ => StableDesignId.Parse(suggestion.TargetId)
        };
    }

    /// <summary>
    /// Maps the id's kind to the matching collection of the root and returns null for any other
    /// kind or when the id is absent; SingleOrDefault throws if the id appears twice.
    /// </summary>
    private static object? Object(
        DesignRevisionRoot root,
        StableDesignId id) =>
        id.Kind switch
        {
            "module" => root.LogicalDesignGraph.Modules.SingleOrDefault(item =>
                item.Id.Value == id),
            "interface" => root.LogicalDesignGraph.Interfaces.SingleOrDefault(item =>
                item.Id.Value == id),
            "net" => root.LogicalDesignGraph.Nets.SingleOrDefault(item =>
                item.Id.Value == id),
            "requirement" => root.DesignContract.Requirements.SingleOrDefault(item =>
                item.Id.Value == id),
            "assumption" => root.DesignContract.Assumptions.SingleOrDefault(item =>
                item.Id.Value == id),
            "decision" => root.DesignContract.Decisions.SingleOrDefault(item =>
                item.Id.Value == id),
            _ => null
        };
}
