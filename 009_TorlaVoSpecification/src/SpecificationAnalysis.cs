/*
 * Builds a preparation report from a specification snapshot, then turns such a report into a
 * plain-text planning prompt. Inspect keys the navigation nodes by object id and classifies each
 * assumption question by its status and resolution text. It flags requirements that have no
 * acceptance method, keeps gate decisions for the snapshot's revision, and gathers distinct
 * knowledge contexts from stored intake reviews; other inspectors fill the remaining sections.
 * Create reads the finished report's counts, decision cards and gap flag to write the prompt.
 */
namespace TorlaVo.Specification;

using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;
using System.Text;
using System.Text.Json;

public static class SpecificationPreparation
{
    public static SpecificationPreparationReport Inspect(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var navigation = new SpecificationNavigation(snapshot);
        // ToDictionary throws on a duplicate object id. The lookups below throw
        // KeyNotFoundException when a question or requirement id has no node.
        var nodes = navigation.Nodes.ToDictionary(node => node.Selection.ObjectId);
        var questions = snapshot.Root.DesignContract.Assumptions.Select(question =>
        {
            // A question is resolved only when its status is "resolved" and its resolution is
            // non-blank. A non-blank resolution under any other status counts as partial, so
            // status "open" with text "use 12 V" is "Partly answered".
            var resolved = question.Status == "resolved" && !string.IsNullOrWhiteSpace(question.Resolution);
            var partial = !resolved && !string.IsNullOrWhiteSpace(question.Resolution);
            string status;
            if (resolved)
            {
                status = "Answer recorded";
            }
            else if (partial)
            {
                status = "Partly answered";
            }
            else
            {
                status = "Needs an answer";
            }
            // NeedsAnswer is true for every question that is not fully resolved, including partial
            // ones. Each provenance entry is rendered as "path · hash".
            return new SpecificationPreparationQuestion(
                nodes[question.Id.Value], status, question.Resolution ?? "No answer recorded", !resolved,
                question.Consequence ?? "Impact still needs review", [.. question.Provenance.Select(
                    source => $"{source.RelativePath} · {source.ContentHash}")]);
        }).ToArray();
        var requirements = snapshot.Root.DesignContract.Requirements.Select(requirement => new
            SpecificationPreparationRequirement(
            nodes[requirement.Id.Value], requirement.AcceptanceMethod ?? "Not recorded",
            string.IsNullOrWhiteSpace(requirement.AcceptanceMethod))).ToArray();
        // IsBlocking != false also counts a null flag as blocking. A question with no flag and
        // status "open" therefore adds one to this count.
        var unanswered = snapshot.Root.DesignContract.Assumptions.Count(question =>
            question.IsBlocking != false && (question.Status != "resolved" ||
                string.IsNullOrWhiteSpace(question.Resolution)));
        // Only gate decisions recorded against the snapshot's current revision hash are listed.
        var gates = snapshot.Package.EvidenceLedger.GateDecisions
            .Where(gate => gate.DesignRevisionHash == snapshot.RevisionHash)
            .Select(gate => $"{gate.Stage}: {gate.Outcome} · {gate.GateDecisionHash}").ToArray();
        // Only export keys under "intake/reviews/" are read. OfType drops reviews whose request
        // carries no knowledge, and DistinctBy on the canonical hash keeps one copy of identical
        // contexts.
        var intakeKnowledge = snapshot.ExportFiles()
            .Where(file => file.Key.StartsWith("intake/reviews/", StringComparison.Ordinal))
            .Select(file => JsonSerializer.Deserialize<SpecificationIntakeReview>(
                file.Value, SpecificationIntake.JsonOptions)!.Request.Knowledge)
            .OfType<SpecificationKnowledgeContext>().DistinctBy(CanonicalDesignJson.ComputeHash).ToArray();
        return new SpecificationPreparationReport(
            questions, requirements, unanswered,
            questions.Count(question => !question.NeedsAnswer),
            requirements.Count(requirement => requirement.NeedsAcceptanceMethod),
            SpecificationKnowledge.ForPreparation(
                "requirements architecture evidence standards environmental supplier power test"),
            gates, intakeKnowledge)
        {
            PartialAnswers = snapshot.Root.DesignContract.Assumptions.Count(question =>
                question.Status != "resolved" && !string.IsNullOrWhiteSpace(question.Resolution)),
            Decisions = SpecificationDecisions.Read(snapshot),
            NumericLimits = SpecificationMeasurementReport.Inspect(snapshot).Items,
            PinCapabilities = SpecificationPinCapabilityReview.Inspect(snapshot),
            PinVoltages = SpecificationPinVoltage.Inspect(snapshot),
            SharedSetup = SpecificationSharedSetupReview.Inspect(snapshot),
            ComponentPositions = SpecificationComponentPositionReview.Inspect(snapshot)
        };
    }
}

public static class SpecificationPreparationDiscussion
{
    public static string Create(SpecificationPreparationReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var prompt = new StringBuilder(
            "Help me plan the next design steps. Reuse answers I have already given in our open conversation, " +
            "and say when an earlier answer is unavailable. Preserve the full product scope and both EU/EEA and US markets.\n\n");
        prompt.AppendLine(report.DecisionsLabel + ".");
        // The invariant culture keeps number formatting the same whatever the machine's locale is.
        prompt.AppendLine(
            string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{report.UnansweredBlocking} blocking questions need answers; {report.MissingAcceptanceMethods} requirements need acceptance methods."));
        prompt.AppendLine("Answers in chat that have not been reviewed and saved do not change the counts or make this report stale.");
        prompt.AppendLine(report.HasBlockingGaps
            ? "Preparation gaps remain; use the full current preparation context to explain what prevents components and circuits."
            : "No gaps are reported by these preparation checks. Engineering evidence and stage eligibility still need review.");
        // Takes the first undecided card in the report's order. When every card is decided, no
        // opening choice is added.
        var firstOpenDecision = report.Decisions.FirstOrDefault(card => !card.IsDecided);
        if (firstOpenDecision is not null)
            prompt.AppendLine("\nBegin with the first open principal choice: " +
                Clip(firstOpenDecision.Title) + ". Offer a reviewable comparison using my supplied preferences. " +
                "Explain any missing answer that changes this choice.");
        prompt.Append(
            "\nSuggest at most three next steps and what each unlocks. For partially answered questions, retain the unanswered part. " +
            "Separate user choices from source research, calculations and verification. Check these notes against the current specification. " +
            "Keep proposals separate from recorded decisions and engineering approval. Plan the work; do not select final parts, " +
            "generate CAD or change a frozen baseline.");
        return prompt.ToString();
    }

    private static string Clip(string value)
    {
        // Splitting on a null separator array splits on any whitespace. Joining with single spaces
        // collapses runs and newlines into one space.
        var normalized = string.Join(" ", value.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length <= 160) return normalized;
        // If index 159 holds a high surrogate, the cut moves to 159 so the pair is not split. A
        // 200-letter title becomes its first 160 characters plus an ellipsis.
        var end = char.IsHighSurrogate(normalized[159]) ? 159 : 160;
        return normalized[..end] + "…";
    }
}
