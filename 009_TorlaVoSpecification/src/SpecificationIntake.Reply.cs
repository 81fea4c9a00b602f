/*
 * Checks a model's reply to an intake request before it is accepted. ReadReply ties the request to
 * the snapshot's package and revision, deserializes the content with the shared JsonOptions, and
 * bounds the explanation, the questions and the number of suggestions. It then passes each
 * suggestion to Check with three sets taken from the request: the suggestion kinds its response
 * schema offered, the knowledge ids it supplied, and the CAD observation keys in its context JSON.
 * Check runs the shared checks on kind, text, citations, payload slot and target, then the
 * validation for that kind's payload. JSON and argument faults are rethrown as
 * InvalidDataException.
 */
using System.Text.Json;

namespace TorlaVo.Specification;

public static partial class SpecificationIntake
{
    /// <summary>Every suggestion kind a reply can carry; a request's response schema may offer fewer.</summary>
    private static readonly string[] SuggestionKinds =
    [
        "revise-requirement", "answer-question", "add-requirement", "add-question", "add-block", "rename-block",
        "explore-decision", "add-interface", "connect-ports", "revise-interface", "revise-component",
        "add-flow", "revise-flow", "add-scenario", "revise-scenario", "revise-energy-budget",
        "add-power-rail", "revise-power-rail", "add-analog-chain", "revise-analog-chain"
    ];

    /// <summary>
    /// Reads a model reply to a request made against this snapshot and checks it as a whole: the
    /// request belongs to the snapshot's revision, the reply is the structured response, at most
    /// three follow-up questions and eight suggestions, each of a kind the request offered, with an
    /// exact target, only the payload of its kind, cited guidance and CAD observations only from the
    /// request, and a payload valid against the snapshot. Anything else is an invalid response.
    /// </summary>
    public static SpecificationIntakeReply ReadReply(SpecificationSnapshot snapshot, SpecificationIntakeRequest request, SpecificationModelResponse response)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(response);
        // Both values must match, so a request made against an earlier revision of the same
        // package is refused, however well its reply would fit.
        if (request.PackageId != snapshot.Root.PackageId || request.RevisionHash != snapshot.RevisionHash)
            throw new InvalidDataException("The reply belongs to another specification revision.");
        SpecificationIntakeResponse parsed;
        try
        {
            // Deserialize yields null for a JSON null literal, which becomes the empty-reply
            // error; malformed JSON or a wrongly shaped reply raises JsonException instead.
            parsed = JsonSerializer.Deserialize<SpecificationIntakeResponse>(response.Content, JsonOptions)
                ?? throw new InvalidDataException("The assistant returned an empty reply.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The assistant's reply does not follow the response format.", exception);
        }
        // Missing lists fail the "is not { Count: ... }" patterns, so the reply must carry
        // followUpQuestions and suggestions even when they are empty. For example, four questions
        // or nine suggestions fail here before any suggestion is inspected.
        if (string.IsNullOrWhiteSpace(parsed.Message) || parsed.Message.Length > 16_000 ||
            parsed.FollowUpQuestions is not { Count: <= 3 } || parsed.FollowUpQuestions.Any(question => string.IsNullOrWhiteSpace(question) || question.Length > 2000) ||
            parsed.Suggestions is not { Count: <= 8 } || parsed.Suggestions.Any(suggestion => suggestion is null))
            throw new InvalidDataException("The assistant's reply needs an explanation, at most three questions and at most eight suggestions.");
        // The kinds come from the request's own schema, so a kind listed in SuggestionKinds but
        // not offered by this request still fails in Check.
        var kinds = OfferedKinds(request);
        // When the request carried no knowledge, this set is empty and any cited knowledge id is
        // refused.
        var knowledge = request.Knowledge?.Records.Select(record => record.Id).ToHashSet(StringComparer.Ordinal) ?? [];
        var observations = CadObservationKeys(request);
        foreach (var suggestion in parsed.Suggestions)
        {
            try
            {
                // RequireText and some payload validators report faults as ArgumentException;
                // rewrapping keeps the message but gives a reply fault one exception type.
                Check(snapshot, suggestion, kinds, knowledge, observations);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException(exception.Message, exception);
            }
        }
        return new(request, response, parsed);
    }

    private static void Check(SpecificationSnapshot snapshot, SpecificationIntakeSuggestion suggestion, IReadOnlyCollection<string> kinds,
        IReadOnlySet<string> knowledge, IReadOnlySet<string> observations)
    {
        var kind = suggestion.Kind;
        // The kind is checked first, so the later rules only ever see kinds this request offered.
        if (!kinds.Contains(kind))
            throw new InvalidDataException("The assistant proposed a change this conversation does not offer.");
        RequireText(suggestion.Text, 8000, "Suggestion text");
        RequireText(suggestion.Rationale, 4000, "Suggestion rationale");
        // At most five citations, with no ordinal duplicates, and each must be supplied. For
        // example, ["a", "a"] fails because Distinct leaves one id against a count of two.
        if (suggestion.KnowledgeIds is { } ids && (ids.Count > 5 || ids.Distinct(StringComparer.Ordinal).Count() != ids.Count || ids.Any(id => !knowledge.Contains(id))))
            throw new InvalidDataException("A suggestion cites guidance that was not supplied.");
        if (suggestion.CadObservationKeys is { } keys && (keys.Count > 5 || keys.Distinct(StringComparer.Ordinal).Count() != keys.Count || keys.Any(key => !observations.Contains(key))))
            throw new InvalidDataException("A suggestion cites CAD observations that were not supplied.");
        // Each kind carries exactly its own payload; these kinds are linked to intent only, so
        // they cannot cite CAD observations either.
        var payloads = new (string[] Kinds, object? Value)[]
        {
            (["explore-decision"], suggestion.Decision), (["add-interface"], suggestion.Interface), (["connect-ports"], suggestion.Connection),
            (["revise-interface"], suggestion.InterfaceRevision), (["add-requirement", "revise-requirement"], suggestion.Requirement),
            (["add-flow", "revise-flow"], suggestion.Flow), (["revise-component"], suggestion.Component),
            (["add-scenario", "revise-scenario"], suggestion.Scenario), (["revise-energy-budget"], suggestion.Energy),
            (["add-power-rail", "revise-power-rail", "add-analog-chain", "revise-analog-chain"], suggestion.Engineering)
        };
        // A payload may be set only for the kinds listed with it. For example, "add-flow" with a
        // Scenario set fails. Kinds not listed in any entry, such as "add-block", must carry no
        // payload at all.
        if (payloads.Any(payload => payload.Value is not null && !payload.Kinds.Contains(kind)))
            throw new InvalidDataException("A suggestion carries a payload of another kind.");
        // Here && binds tighter than ||, so the test reads: any cited key together with either a
        // kind from this list or an engineering kind.
        if (suggestion.CadObservationKeys is { Count: > 0 } && kind is "revise-component" or "add-flow" or "revise-flow" or "add-scenario"
            or "revise-scenario" or "revise-energy-budget" || suggestion.CadObservationKeys is { Count: > 0 } && SpecificationEngineeringProposal.Supports(kind))
            throw new InvalidDataException("This kind of suggestion cannot cite CAD observations.");
        var graph = snapshot.Root.LogicalDesignGraph;
        var contract = snapshot.Root.DesignContract;
        var target = suggestion.TargetId;
        // Count == 1 rather than Any, so a null target matches nothing and an id shared by two
        // modules is refused.
        bool Module() => graph.Modules.Count(module => module.Id.ToString() == target) == 1;
        // Other kinds are not target-checked here; their payload validators below receive the
        // target or the whole suggestion.
        var targetValid = kind switch
        {
            "revise-requirement" => contract.Requirements.Count(item => item.Id.ToString() == target) == 1,
            "answer-question" => contract.Assumptions.Count(item => item.Id.ToString() == target) == 1,
            "add-requirement" or "add-block" or "rename-block" or "add-interface" => Module(),
            "connect-ports" or "revise-interface" => graph.Interfaces.Count(item => item.Id.ToString() == target) == 1,
            "add-question" => target is null,
            _ => true
        };
        if (!targetValid)
            throw new InvalidDataException("A suggestion does not target an exact existing object of its kind.");
        switch (kind)
        {
            case "add-block" or "rename-block" or "add-interface":
                // Names may have at most 200 characters, stricter than the 8000-character text
                // limit above.
                RequireText(suggestion.Text, 200, "Name");
                if (kind == "add-interface")
                    SpecificationArchitectureProposal.Interface(suggestion.Text, suggestion.Interface ?? throw new InvalidDataException("Describe the proposed interface."));
                break;
            case "connect-ports":
                // The target switch has already matched exactly one interface, so the target
                // cannot be null here.
                SpecificationArchitectureProposal.Connection(snapshot, target!, suggestion.Text,
                    suggestion.Connection ?? throw new InvalidDataException("Describe the proposed connection."));
                break;
            case "revise-interface":
                // The revision must keep the targeted interface's id and use the suggestion text
                // as its name.
                if (suggestion.InterfaceRevision is not { } revision || revision.Id.ToString() != target || revision.Name != suggestion.Text)
                    throw new InvalidDataException("Keep the revised interface's identity and name equal to the suggestion.");
                break;
            case "explore-decision":
                SpecificationDecisionProposal.Validate(snapshot, suggestion);
                break;
            case "revise-component":
                SpecificationComponentProposal.Validate(snapshot, suggestion);
                break;
            case "add-requirement" or "revise-requirement":
                // A requirement suggestion may leave out its payload; then only the shared checks
                // above apply.
                suggestion.Requirement?.Validate(snapshot, suggestion);
                break;
            case "add-flow" or "revise-flow":
                (suggestion.Flow ?? throw new InvalidDataException("Propose the complete walkthrough.")).Validate(snapshot, kind, target, suggestion.Text);
                break;
            case "add-scenario" or "revise-scenario":
                (suggestion.Scenario ?? throw new InvalidDataException("Propose the complete scenario.")).Validate(snapshot, kind, target, suggestion.Text);
                break;
            case "revise-energy-budget":
                (suggestion.Energy ?? throw new InvalidDataException("Propose the complete source budget.")).Validate(snapshot, target);
                break;
            // This case takes the engineering kinds. Kinds with no case, such as "answer-question"
            // and "add-question", need nothing beyond the shared checks.
            case var _ when SpecificationEngineeringProposal.Supports(kind):
                (suggestion.Engineering ?? throw new InvalidDataException("Propose the complete allocation.")).Validate(snapshot, kind, target, suggestion.Text);
                break;
        }
    }

    /// <summary>The kinds the request's response schema enumerates for a suggestion, or every kind when it names none.</summary>
    private static IReadOnlyCollection<string> OfferedKinds(SpecificationIntakeRequest request)
    {
        // A request without a structured schema accepts every known kind.
        if (request.ResponseFormat?.Schema is not { } schema) return SuggestionKinds;
        using var document = JsonDocument.Parse(schema);
        // The path mirrors ResponseSchema: properties.suggestions.items.properties.kind.enum. A
        // non-string value becomes "", which matches no kind. Any missing step falls back to every
        // kind.
        return document.RootElement.TryGetProperty("properties", out var properties) &&
            properties.TryGetProperty("suggestions", out var suggestions) &&
            suggestions.TryGetProperty("items", out var items) &&
            items.TryGetProperty("properties", out var fields) &&
            fields.TryGetProperty("kind", out var kind) &&
            kind.TryGetProperty("enum", out var values) && values.ValueKind == JsonValueKind.Array
            ? values.EnumerateArray().Select(value => value.GetString() ?? "").ToArray()
            : SuggestionKinds;
    }

    /// <summary>The keys of the CAD observation records the request supplied ("cadObservations.records[].key").</summary>
    private static IReadOnlySet<string> CadObservationKeys(SpecificationIntakeRequest request)
    {
        using var document = JsonDocument.Parse(request.ContextJson);
        // Only object records that carry a "key" count. A context without a cadObservations object
        // gives an empty set, so any cited observation key is refused.
        return document.RootElement.ValueKind == JsonValueKind.Object &&
            document.RootElement.TryGetProperty("cadObservations", out var cad) && cad.ValueKind == JsonValueKind.Object &&
            cad.TryGetProperty("records", out var records) && records.ValueKind == JsonValueKind.Array
            ? records.EnumerateArray().Where(record => record.ValueKind == JsonValueKind.Object && record.TryGetProperty("key", out _))
                .Select(record => record.GetProperty("key").GetString() ?? "").ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
    }
}
