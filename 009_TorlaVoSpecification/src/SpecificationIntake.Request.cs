using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaVo.Core.Design.Requirements;

namespace TorlaVo.Specification;

public static partial class SpecificationIntake
{
    /// <summary>
    /// Builds one conversation request. Each flag switches on one guidance feature, in the order
    /// the guidance versions introduced them, with its context section and suggestion kinds: the
    /// user's message and history are always sent ("message", "history"), the grounded draft and
    /// its project guidance, architecture, principal choices, connections, interface revisions,
    /// the structured response schema, CAD observations (only the focused keys when given) and a
    /// traced pin, numeric criteria rules, walkthroughs, accepted components, walkthrough
    /// conditions, a discussed source page with its reading and research finding, page images,
    /// scenarios, circuit findings, the energy budget basis, focused conversation guidance, the
    /// preparation check, signal guidance, engineering budgets and their revisions, and numeric
    /// targets and their selection. The walkthrough-condition, circuit-finding and signal guidance
    /// (v23, v24) have no text or section of their own in this tree, so those flags add nothing
    /// here. With enforceBudget the context must stay within ContextBudget characters; measuring
    /// leaves it off.
    /// </summary>
    private static SpecificationIntakeRequest CreateRequestCore(
        SpecificationSnapshot snapshot, string message, IReadOnlyList<SpecificationConversationMessage> history,
        bool grounded, bool architecture, bool decisions, bool connections, bool revisions, bool structured,
        IReadOnlyList<string>? cadFocusKeys, bool cad, SpecificationCadTraceFocus? cadTraceFocus,
        bool trace, bool criteria, bool flows, bool components, bool conditions,
        SpecificationDocumentFocus? documentFocus, bool documents, bool sourceReading, SpecificationResearchFocus? researchFocus,
        bool research, bool images, bool scenarios, bool circuitFindings, bool energy, bool focused, bool preparation,
        bool signals, bool signalEvaluation, bool engineering, bool engineeringRevision, bool numeric, bool numericSelection,
        bool componentPreparation, bool enforceBudget, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        RequireText(message, 8000, nameof(message));
        if (history is null || history.Count > 64 || history.Any(turn => turn is null || turn.Role is not ("user" or "assistant") ||
            turn.Text is null || turn.Text.Length > 16_000))
            throw new ArgumentException("Keep at most 64 earlier user or assistant turns of up to 16,000 characters.", nameof(history));
        cancellationToken.ThrowIfCancellationRequested();
        var root = snapshot.Root;
        var graph = root.LogicalDesignGraph;
        JsonNode? Node<T>(T value) => JsonSerializer.SerializeToNode(value, JsonOptions);
        var context = new JsonObject
        {
            ["message"] = message,
            ["history"] = new JsonArray(history.Select(turn => (JsonNode)new JsonObject { ["role"] = turn.Role, ["text"] = turn.Text }).ToArray())
        };
        SpecificationKnowledgeContext? knowledge = null;
        if (grounded)
        {
            context["specification"] = ContextContract(root.DesignContract);
            knowledge = SpecificationKnowledge.ForPreparation(message);
            context["knowledge"] = Node(knowledge);
            // Rejected proposals stay visible so that they are not offered again as agreed choices.
            var rejected = SpecificationIntakeDecisions.Read(snapshot)?.Inspect(snapshot).Where(view => view.IsRejected).ToArray() ?? [];
            if (rejected.Length > 0)
                context["rejectedProposals"] = Node(rejected.Select(view => new { view.Kind, view.Suggestion.TargetId, view.Text, reason = view.RejectionReason }).ToArray());
        }
        if (architecture)
            context["architecture"] = Node(new { modules = graph.Modules, interfaces = graph.Interfaces, ports = graph.Ports });
        if (connections)
        {
            context["nets"] = Node(graph.Nets);
            context["assignedPins"] = Node(graph.Pins.Where(pin => pin.PortId is not null).Select(pin => new { pinId = pin.Id, partId = pin.PartId, portId = pin.PortId }).ToArray());
            context["portNoConnects"] = Node(graph.NoConnects.Select(open => open.EndpointId).ToArray());
        }
        if (decisions)
            context["principalChoices"] = Node(SpecificationDecisions.Read(snapshot).Select(card => new
            {
                id = card.Id, topic = card.Title, group = card.Template?.Group, question = card.Prompt, status = card.Status,
                selectedAlternativeKey = card.Decision?.SelectedAlternativeKey, alternatives = card.Decision?.Alternatives, rationale = card.Decision?.Rationale
            }).ToArray());
        if (cad && !componentPreparation && SpecificationCadDocument.Read(snapshot) is { } cadDocument)
        {
            var observations = cadDocument.Inspect(snapshot.ExportFiles());
            var selected = cadFocusKeys is null ? observations.Take(200).ToArray()
                : cadFocusKeys.Select(key => observations.SingleOrDefault(record => record.Key == key)
                    ?? throw new ArgumentException("Choose CAD observations of the imported sources.", nameof(cadFocusKeys))).ToArray();
            context["cadObservations"] = Node(new
            {
                total = observations.Count,
                records = selected.Select(record => new { record.Key, record.SourceName, record.Kind, record.Label, record.Locator, record.Description }).ToArray()
            });
        }
        if (trace && cadTraceFocus is not null)
            context["cadTrace"] = Node(SpecificationCadTraceConversation.Create(snapshot, cadTraceFocus, cancellationToken));
        if (criteria)
            context["numericRules"] = Node(RequirementSchemaCatalog.All.Select(rule => new { ruleId = rule.SchemaId, quantity = rule.AnchorKey, units = rule.Units.Select(unit => unit.Unit) }).ToArray());
        if (flows)
            context["designViews"] = SpecificationDesignViews.Read(snapshot) is { } views ? Node(ContextViews(views, scenarios, componentPreparation)) : null;
        if (energy)
            context["energyBudgetBasis"] = Node(SpecificationEnergyProposal.Basis(snapshot).Energy);
        if (components)
            context["acceptedComponents"] = Node(SpecificationComponentProposal.Context(snapshot));
        if (documents && documentFocus is not null && !componentPreparation)
            context["documentPage"] = Node(SpecificationDocumentDiscussion.Create(snapshot,
                documentFocus with { Research = research ? researchFocus ?? documentFocus.Research : null }, sourceReading, images, research));
        var contextJson = context.ToJsonString(JsonOptions);
        if (enforceBudget && contextJson.Length > ContextBudget)
            throw new InvalidOperationException("This conversation's context is too large to send. Focus the question on fewer sources or shorten the history.");

        // The guidance is built up from the focused conversation guidance through each later
        // feature present in this tree.
        var instruction = !focused ? PreviousEnergySystemPrompt : SpecificationIntakeGuidance.Instruction;
        if (focused && preparation) instruction = SpecificationIntakeGuidance.WithPreparation(snapshot, instruction);
        if (focused && preparation && engineering) instruction = SpecificationIntakeEngineeringGuidance.Append(instruction, engineeringRevision);
        if (focused && preparation && engineering && numeric) instruction = SpecificationIntakeNumericGuidance.Append(instruction, numericSelection);

        var kinds = new List<string>();
        if (grounded) kinds.AddRange(["revise-requirement", "answer-question", "add-requirement", "add-question"]);
        if (architecture) kinds.AddRange(["add-block", "rename-block", "add-interface"]);
        if (decisions) kinds.Add("explore-decision");
        if (connections) kinds.Add("connect-ports");
        if (revisions) kinds.Add("revise-interface");
        if (components) kinds.Add("revise-component");
        if (flows) kinds.AddRange(["add-flow", "revise-flow"]);
        if (flows && scenarios) kinds.AddRange(["add-scenario", "revise-scenario"]);
        if (energy) kinds.Add("revise-energy-budget");
        if (engineering) kinds.AddRange(["add-power-rail", "revise-power-rail", "add-analog-chain", "revise-analog-chain"]);
        var format = structured ? new SpecificationStructuredResponseFormat("specification_intake", ResponseSchema(kinds)) : null;
        return new SpecificationIntakeRequest(root.PackageId, snapshot.RevisionHash, instruction, contextJson, format)
        {
            Knowledge = knowledge,
            CadTraceFocus = trace ? cadTraceFocus : null
        };
    }

    /// <summary>The JSON schema of a reply: an explanation, at most three questions and at most eight suggestions of the offered kinds.</summary>
    private static string ResponseSchema(IReadOnlyList<string> kinds)
    {
        JsonNode Strings(int? max = null)
        {
            var node = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } };
            if (max is { } limit) node["maxItems"] = limit;
            return node;
        }
        var suggestion = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["kind"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(kinds.Select(kind => (JsonNode)kind).ToArray()) },
                ["targetId"] = new JsonObject { ["type"] = new JsonArray("string", "null") },
                ["text"] = new JsonObject { ["type"] = "string" },
                ["rationale"] = new JsonObject { ["type"] = "string" },
                ["knowledgeIds"] = Strings(5),
                ["cadObservationKeys"] = Strings(5)
            },
            ["required"] = new JsonArray("kind", "targetId", "text", "rationale", "knowledgeIds")
        };
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["message"] = new JsonObject { ["type"] = "string" },
                ["followUpQuestions"] = Strings(3),
                ["suggestions"] = new JsonObject { ["type"] = "array", ["maxItems"] = 8, ["items"] = suggestion }
            },
            ["required"] = new JsonArray("message", "followUpQuestions", "suggestions")
        }.ToJsonString();
    }
}
