/*
 * Turns one intake reply into a specification edit, and reopens an earlier proposal decision for a
 * fresh review. AcceptIntake reads the reply again against the snapshot and checks the rejected
 * and accepted choices against the verified suggestions. It then picks a review schema, stores a
 * sorted review record and passes each accepted choice to IntakeEditBuilder. ReconsiderIntake only
 * works on a snapshot whose revision hash matches the caller's. It attaches a reason to one saved
 * decision and writes the whole decisions document back through SetPreparationArtifact.
 */
using System.Text.Json;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>Deterministic edits for a first-class specification.</summary>
public sealed partial class SpecificationEdit
{
    /// <summary>Applies one accepted review and decisions for its immutable sibling reply.</summary>
    public static SpecificationEdit AcceptIntake(
        SpecificationSnapshot snapshot,
        SpecificationIntakeReply reply,
        IReadOnlyList<SpecificationReviewedSuggestion> accepted,
        IReadOnlyList<SpecificationRejectedSuggestion> rejected,
        string operationId)
    {
        ArgumentNullException.ThrowIfNull(reply);
        ArgumentNullException.ThrowIfNull(accepted);
        ArgumentNullException.ThrowIfNull(rejected);
        // The operation id must pass RequireText with a limit of 100, the same limit
        // ReconsiderIntake uses for its edit key.
        SpecificationIntake.RequireText(operationId, 100, nameof(operationId));
        RequireUnqualifiedDraft(snapshot);

        // From here on every choice index refers to the suggestions of this verified response, not
        // to anything the caller supplies, so all index checks compare against its count.
        var verified = SpecificationIntake.ReadReply(snapshot, reply.Request, reply.ModelResponse);
        SpecificationIntakeDecisions.ValidateChoices(accepted, rejected);
        // Holds the target id of each accepted revise-requirement across the whole batch, so two
        // choices that revise the same requirement are refused.
        var occupiedRequirements = new HashSet<string>(StringComparer.Ordinal);
        // Rejected indexes are range-checked here, before the proposal keys are computed from them
        // just below.
        if (rejected.Any(item => item.Index < 0 || item.Index >= verified.Response.Suggestions.Count))
            throw new ArgumentException("Unknown rejected suggestion index.", nameof(rejected));
        var rejectedKeys = rejected.Select(item => SpecificationDerivedArtifacts.ProposalKey(
            verified.Response.Suggestions[item.Index])).ToArray();
        // Fails when two rejected entries share a proposal key, or when a rejected key equals the
        // key of an accepted choice with a requirement destination. Accepted choices without a
        // destination are not compared here.
        if (rejectedKeys.Distinct(StringComparer.Ordinal).Count() != rejectedKeys.Length
            || accepted.Where(item => item.RequirementDestination is not null).Any(item =>
                rejectedKeys.Contains(SpecificationDerivedArtifacts.ProposalKey(
                    verified.Response.Suggestions[item.Index]), StringComparer.Ordinal)))
            throw new ArgumentException("Review duplicate versions of the same proposal together; do not both accept and reject it.");
        // Each choice is checked in a fixed order. For most payloads the code first requires that
        // the suggestion and the choice either both have it or both lack it, then validates it,
        // then forbids it from being mixed with other payloads.
        foreach (var choice in accepted)
        {
            if (choice.Index < 0 || choice.Index >= verified.Response.Suggestions.Count)
                throw new ArgumentException("Unknown suggestion index.", nameof(accepted));
            SpecificationIntake.RequireText(choice.Text, 8000, nameof(accepted));
            SpecificationCadIntakeSources.ValidateChoice(
                verified.Response.Suggestions[choice.Index], choice);
            var suggestion = verified.Response.Suggestions[choice.Index];
            // When a requirement destination is given, the target returned by its Validate
            // replaces the suggestion as the authority for the duplicate check below and for
            // Requirement.Validate.
            var authorityTarget = choice.RequirementDestination?.Validate(snapshot, suggestion) ?? suggestion;
            // Example: two accepted choices whose authority targets both revise requirement "R-1".
            // The second Add returns false, so the batch throws before anything is built.
            if (authorityTarget.Kind == "revise-requirement" &&
                !occupiedRequirements.Add(authorityTarget.TargetId))
                throw new ArgumentException(
                    "Combine changes to the same requirement into one reviewed proposal before accepting this batch.");
            if (choice.ResolveQuestion is not null && suggestion.Kind != "answer-question")
                throw new ArgumentException(
                    "Question completion belongs only to an answer review.", nameof(accepted));
            SpecificationIntakeDecisions.RequireAcceptanceAllowed(snapshot, suggestion, choice);
            // A rail or analog payload exists on the choice exactly when it exists on the
            // suggestion. The same pairing rule is repeated below for energy, scenario, component,
            // requirement and flow.
            if ((suggestion.Engineering is null) != (choice.Engineering is null))
                throw new ArgumentException(
                    "Keep the reviewed rail or analog allocation associated with its proposal.");
            choice.Engineering?.Validate(
                snapshot, suggestion.Kind, suggestion.TargetId, choice.Text);
            // An engineering choice must carry no other payload at all, and no CAD observation
            // keys; an empty key list is still allowed.
            if (choice.Engineering is not null
                && (choice.Energy is not null || choice.Flow is not null || choice.Scenario is not null
                    || choice.Component is not null || choice.Requirement is not null
                    || choice.Decision is not null || choice.Interface is not null
                    || choice.InterfaceRevision is not null || choice.Connection is not null
                    || choice.CadObservationKeys is { Count: > 0 }))
                throw new ArgumentException(
                    "Rail and analog review cannot carry other change payloads or CAD source links.");
            if ((suggestion.Energy is null) != (choice.Energy is null))
                throw new ArgumentException(
                    "Keep the reviewed source budget associated with its proposal.");
            choice.Energy?.Validate(snapshot, suggestion.TargetId);
            // Energy is exclusive in the same way. Engineering needs no check here, because the
            // block above already refused it alongside energy.
            if (choice.Energy is not null
                && (choice.Flow is not null || choice.Scenario is not null
                    || choice.Component is not null || choice.Requirement is not null
                    || choice.Decision is not null || choice.Interface is not null
                    || choice.InterfaceRevision is not null || choice.Connection is not null
                    || choice.CadObservationKeys is { Count: > 0 }))
                throw new ArgumentException(
                    "Budget review cannot carry other change payloads or CAD source links.");
            if ((suggestion.Scenario is null) != (choice.Scenario is null))
                throw new ArgumentException(
                    "Keep the reviewed scenario associated with its proposal.");
            choice.Scenario?.Validate(snapshot, suggestion.Kind, suggestion.TargetId, choice.Text);
            if (choice.Scenario is not null
                && (choice.Flow is not null || choice.Component is not null
                    || choice.Requirement is not null || choice.Decision is not null
                    || choice.Interface is not null || choice.InterfaceRevision is not null
                    || choice.Connection is not null || choice.CadObservationKeys is { Count: > 0 }))
                throw new ArgumentException(
                    "Scenario review cannot carry other change payloads or CAD source links.");
            if ((suggestion.Component is null) != (choice.Component is null))
                throw new ArgumentException(
                    "Keep the reviewed component choices associated with their proposal.");
            // A component choice must name the suggested part, with its role equal to the reviewed
            // text. It must also carry no decision, interface, connection, requirement, flow or
            // CAD keys.
            if (choice.Component is { } approvedComponent)
            {
                if (approvedComponent.PartId.ToString() != suggestion.TargetId
                    || approvedComponent.Role != choice.Text || choice.Decision is not null
                    || choice.Interface is not null || choice.InterfaceRevision is not null
                    || choice.Connection is not null || choice.Requirement is not null
                    || choice.Flow is not null || choice.CadObservationKeys is { Count: > 0 })
                    throw new ArgumentException(
                        "Review the exact proposed component without other change payloads or CAD source links.");
            }
            // Requirement presence is paired only without a destination; with one, the requirement
            // payload is checked against the destination's target instead.
            if (choice.RequirementDestination is null
                && (suggestion.Requirement is null) != (choice.Requirement is null))
                throw new ArgumentException(
                    "Keep the reviewed criteria associated with their requirement proposal.", nameof(accepted));
            choice.Requirement?.Validate(snapshot, authorityTarget);
            // Using a criteria assistance draft requires that the reviewed requirement has a
            // numeric measurement input. ValidateUse then checks the draft against this verified
            // reply and suggestion index.
            if (choice.CriteriaAssistance is { } assistance)
            {
                if (choice.Requirement?.Measurement?.Input is null)
                    throw new ArgumentException(
                        "A used numeric target requires a reviewed numeric input.");
                SpecificationCriteriaDraft.ValidateUse(assistance, verified, choice.Index);
            }
            if ((suggestion.Flow is null) != (choice.Flow is null))
                throw new ArgumentException(
                    "Keep the reviewed walkthrough associated with its proposal.");
            choice.Flow?.Validate(snapshot, suggestion.Kind, suggestion.TargetId, choice.Text);
            // Walkthrough review excludes only decision, interface, interface revision and
            // connection payloads. Other combinations are limited by the checks above.
            if (choice.Flow is not null && (choice.Decision is not null || choice.Interface is not null
                || choice.InterfaceRevision is not null || choice.Connection is not null))
                throw new ArgumentException(
                    "Walkthrough review cannot contain other change payloads.");
        }
        // The schema only moves up, because each later test overwrites the earlier one. Example:
        // one rejection plus an engineering choice gives v4. Any non-null CadObservationKeys list,
        // even an empty one, gives v5.
        var schema = rejected.Count == 0
            ? "torlavo.specification.intake-review.v1"
            : "torlavo.specification.intake-review.v2";
        if (accepted.Any(item => item.ResolveQuestion is not null))
            schema = "torlavo.specification.intake-review.v3";
        if (accepted.Any(item => item.Engineering is not null))
            schema = "torlavo.specification.intake-review.v4";
        if (accepted.Any(item => item.CadObservationKeys is not null))
            schema = "torlavo.specification.intake-review.v5";
        // Accepted and rejected choices are stored sorted by index, so the saved review does not
        // depend on the order the caller passed them. Rejected stays null when nothing was
        // rejected.
        var review = new SpecificationIntakeReview(schema, operationId, verified.Request, verified.ModelResponse,
            accepted.OrderBy(item => item.Index).ToArray()) with
        {
            Rejected = rejected.Count == 0 ? null : rejected.OrderBy(item => item.Index).ToArray()
        };
        // The builder applies the choices in the sorted order of the stored review, each one
        // paired with its verified suggestion.
        var builder = new IntakeEditBuilder(snapshot, review);
        foreach (var choice in review.Accepted)
            builder.Apply(verified.Response.Suggestions[choice.Index], choice);
        return builder.Build();
    }

    /// <summary>Reopens one rejected identical proposal for a new non-destructive review.</summary>
    public static SpecificationEdit ReconsiderIntake(SpecificationSnapshot snapshot,
        DesignRevisionHash expectedRevision, string proposalKey, string reason, string editKey)
    {
        RequireUnqualifiedDraft(snapshot);
        SpecificationIntake.RequireText(reason, 2000, nameof(reason));
        SpecificationIntake.RequireText(editKey, 100, nameof(editKey));
        // The edit is refused if the snapshot's revision hash differs from the caller's, so it
        // cannot be built on decisions the caller has not seen.
        if (snapshot.RevisionHash != expectedRevision)
            throw new InvalidOperationException(
                "The specification changed. Reopen the current proposal decisions before saving.");
        var decisions = SpecificationIntakeDecisions.Read(snapshot)
            ?? throw new InvalidOperationException("There are no saved proposal decisions.");
        // The key is compared with string equality. SingleOrDefault also throws if more than one
        // saved decision has this key.
        var prior = decisions.Decisions.SingleOrDefault(item => item.ProposalKey == proposalKey)
            ?? throw new ArgumentException("Choose a saved rejected proposal.", nameof(proposalKey));
        // A decision that already has a reconsideration reason cannot be reopened a second time.
        if (prior.ReconsiderationReason is not null)
            throw new InvalidOperationException("This proposal is already open for a new review.");
        // Builds a new decisions array in which only the chosen decision gains the reason; every
        // other decision is kept as it was.
        decisions = decisions with
        {
            Decisions = decisions.Decisions.Select(item =>
                item == prior ? item with { ReconsiderationReason = reason } : item).ToArray()
        };
        // Writes the complete updated decisions document back to the intake-decisions artifact
        // under the caller's edit key, rather than only the changed entry.
        return SetPreparationArtifact(
            snapshot, "specification-intake-decisions",
            "torlavo.specification.intake-decisions", "v1",
            "reviews/intake-decisions",
            "specification-intake-decisions",
            "intake-reconsider", decisions.ExportBytes(), editKey);
    }
}
