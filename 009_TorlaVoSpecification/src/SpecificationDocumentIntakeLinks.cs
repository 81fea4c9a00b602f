/*
 * Builds links between specification requirements and accepted document-discussion suggestions by
 * reading intake review files from a snapshot's exported files and decoding the change sets stored
 * under changes/. Each review is checked against a freshly recreated discussion, the root built on
 * the revision it was made from, and its executable change. For each accepted add or revise
 * suggestion, it resolves the target requirement id, confirms the sealed change touches that id,
 * and records whether the requirement now differs from its predecessor form. Any mismatch throws
 * instead of being skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public static class SpecificationDocumentIntakeLinks
{
    /// <summary>
    /// Reads the document discussions attached to sealed requirement proposals in one
    /// validated Specification snapshot. Every returned discussion is verified against its
    /// source page, its sealed change, and its retained model response.
    /// </summary>
    public static IReadOnlyList<SpecificationDocumentIntakeLink> Read(SpecificationSnapshot snapshot)
    {
        var files = snapshot.ExportFiles();
        var reviewFiles = files.Where(file =>
                file.Key.StartsWith("intake/reviews/", StringComparison.Ordinal))
            .ToArray();
        // With no review files there is nothing to link, so decoding the change sets is skipped.
        if (reviewFiles.Length == 0)
        {
            return Array.Empty<SpecificationDocumentIntakeLink>();
        }
        var changes = files.Where(file =>
                file.Key.StartsWith("changes/", StringComparison.Ordinal) &&
                file.Key.EndsWith(".json", StringComparison.Ordinal))
            .Select(file => CanonicalDesignJson.Deserialize<DesignChangeSet>(Encoding.UTF8.GetString(file.Value))).ToArray();
        // Predecessor history plus the current root, searched below for the single root whose
        // parent hash equals the review's request revision; Single throws if none or several
        // match.
        var roots = snapshot.GetPredecessorHistory().Append(snapshot.Root).ToArray();
        var links = new List<SpecificationDocumentIntakeLink>();
        foreach (var source in reviewFiles)
        {
            var review = SpecificationIntakeReview.Read(source.Key, source.Value, changes);
            var discussion = SpecificationDocumentDiscussion.Read(review.Request);
            // Reviews whose request carries no document discussion produce no links.
            if (discussion is null)
            {
                continue;
            }
            // The discussion is recreated from the snapshot with the same focus; any difference
            // from the stored one means the retained source page no longer matches.
            var exact = SpecificationDocumentDiscussion.Create(
                snapshot, discussion.Focus, true, true, true);
            if (discussion != exact)
            {
                throw new InvalidDataException("The accepted discussion disagrees with its retained source page.");
            }
            discussion = exact;
            var predecessor = roots.Single(root =>
                root.ParentDesignRevisionHash == review.Request.RevisionHash);
            var applied = changes.Single(change =>
                change.IsExecutable && change.IdempotencyKey == review.ChangeKey);
            var response = System.Text.Json.JsonSerializer.Deserialize<SpecificationIntakeResponse>(
                review.ModelResponse.Content, SpecificationIntake.JsonOptions)
                ?? throw new InvalidDataException("The source discussion is missing its reviewed proposal.");
            foreach (var accepted in review.Accepted)
            {
                // Indices come from the review and must fall inside the response, e.g. with 3
                // suggestions only 0 to 2 pass.
                if (accepted.Index < 0 || accepted.Index >= response.Suggestions.Count)
                {
                    throw new InvalidDataException("Invalid source discussion suggestion identity.");
                }
                var suggestion = response.Suggestions[accepted.Index];
                // Accepted suggestions of any other kind are skipped without error.
                if (suggestion.Kind is not "add-requirement" and not "revise-requirement")
                {
                    continue;
                }
                var id = SpecificationCadIntakeLinks.Target(snapshot.Root.PackageId, review, suggestion, accepted.Index);
                // The requirement is taken from the predecessor root, the state the reviewed
                // change produced, and Single throws if it is absent there.
                var requirement = predecessor.DesignContract.Requirements.Single(requirement =>
                    requirement.Id.Value == id);
                if (!applied.Operations.Any(operation => operation.TargetIds.Contains(id)))
                {
                    throw new InvalidDataException("The source discussion does not target its sealed change.");
                }
                var current = snapshot.Root.DesignContract.Requirements.SingleOrDefault(requirement =>
                    requirement.Id.Value == id);
                links.Add(new(
                    id, review.RelativePath, accepted.Text, discussion,
                    current is null || CanonicalDesignJson.Serialize(current) != CanonicalDesignJson.Serialize(requirement)));
            }
        }
        return links.AsReadOnly();
    }
}
