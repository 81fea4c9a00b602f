using System.Globalization;
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Requirements;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// What a numeric target draft is read from: one requirement suggestion of a verified reply (by the
/// hash of the model response and its index), with the reviewer's current wording, acceptance
/// method and note.
/// </summary>
public sealed record SpecificationCriteriaDraftInput(
    ArtifactHash ResponseHash,
    int Index,
    string Rationale,
    string Statement,
    string AcceptanceMethod,
    string Note);

/// <summary>A verbatim quotation of one draft input that a drafted target rests on.</summary>
public sealed record SpecificationCriteriaQuote(string SourceKey, string Quote);

/// <summary>One drafted numeric target with the quotations it was read from.</summary>
public sealed record SpecificationCriteriaTarget(SpecificationMeasurementInput Measurement, IReadOnlyList<SpecificationCriteriaQuote> Quotes);

/// <summary>The drafted targets and the questions left open.</summary>
public sealed record SpecificationCriteriaDraftContent(IReadOnlyList<SpecificationCriteriaTarget> Targets, IReadOnlyList<string> Questions);

/// <summary>A drafted target the reviewer used, by its index in the draft.</summary>
public sealed record SpecificationCriteriaDraftUse(SpecificationCriteriaDraft Draft, int TargetIndex);

/// <summary>
/// A model's draft of numeric targets for one requirement suggestion: the input it was asked with
/// and its raw response. Targets count only where they quote the supplied inputs verbatim.
/// </summary>
public sealed record SpecificationCriteriaDraft(SpecificationCriteriaDraftInput Input, SpecificationModelResponse Response)
{
    public static SpecificationCriteriaDraftInput CreateInput(SpecificationIntakeReply reply, int index, string statement, string acceptanceMethod, string note)
    {
        if (index < 0 || index >= reply.Response.Suggestions.Count || reply.Response.Suggestions[index].Kind is not ("add-requirement" or "revise-requirement"))
            throw new ArgumentException("Draft targets for a requirement suggestion of this reply.", nameof(index));
        SpecificationIntake.RequireText(statement, 4000, nameof(statement));
        if (acceptanceMethod.Length > 4000 || note.Length > 2000)
            throw new ArgumentException("Keep the acceptance method within 4,000 and the note within 2,000 characters.");
        return new(ArtifactHash.Compute(System.Text.Encoding.UTF8.GetBytes(reply.ModelResponse.Content)), index,
            reply.Response.Suggestions[index].Rationale, statement, acceptanceMethod, note);
    }

    public static string SourceLabel(string sourceKey) => sourceKey switch
    {
        "statement" => "Requirement wording",
        "acceptanceMethod" => "Acceptance method",
        "note" => "Your source note",
        "rationale" => "AI rationale",
        _ => sourceKey
    };

    public SpecificationCriteriaDraftContent Read()
    {
        try
        {
            return JsonSerializer.Deserialize<SpecificationCriteriaDraftContent>(Response.Content, SpecificationIntake.JsonOptions)
                ?? throw new InvalidDataException("The target draft is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The target draft cannot be read.", exception);
        }
    }

    /// <summary>
    /// The draft belongs to this reply, holds at most eight targets and three questions, each target
    /// is a catalogued numeric input with an ordered range, and every quotation appears verbatim in
    /// the input it names.
    /// </summary>
    public void Validate(SpecificationIntakeReply reply)
    {
        if (Input.ResponseHash != ArtifactHash.Compute(System.Text.Encoding.UTF8.GetBytes(reply.ModelResponse.Content)) ||
            Input.Index < 0 || Input.Index >= reply.Response.Suggestions.Count)
            throw new InvalidDataException("The target draft belongs to another reply.");
        var content = Read();
        if (content.Targets is not { Count: <= 8 } || content.Questions is not { Count: <= 3 } || content.Questions.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("Draft at most eight targets and three questions.");
        foreach (var target in content.Targets)
        {
            var input = target?.Measurement ?? throw new InvalidDataException("A drafted target has no numeric input.");
            var rule = RequirementSchemaCatalog.All.SingleOrDefault(item => item.SchemaId == input.RuleId);
            if (rule is null || rule.Units.All(unit => unit.Unit != input.Unit) || string.IsNullOrWhiteSpace(input.Subject) ||
                string.IsNullOrWhiteSpace(input.Condition) || (input.Minimum is null) != (input.Maximum is null) || input.Minimum > input.Maximum ||
                (input.Value is null && input.Minimum is null))
                throw new InvalidDataException("A drafted target is not a supported numeric input.");
            if (target.Quotes is not { Count: >= 1 } || target.Quotes.Any(quote => quote is null || string.IsNullOrWhiteSpace(quote.Quote) ||
                !Source(quote.SourceKey).Contains(quote.Quote, StringComparison.Ordinal)))
                throw new InvalidDataException("Every drafted target must quote the supplied inputs verbatim.");
        }
    }

    /// <summary>A used target must come from a valid draft for the same suggestion, within its targets.</summary>
    public static void ValidateUse(SpecificationCriteriaDraftUse use, SpecificationIntakeReply reply, int index)
    {
        use.Draft.Validate(reply);
        if (use.Draft.Input.Index != index || use.TargetIndex < 0 || use.TargetIndex >= use.Draft.Read().Targets.Count)
            throw new ArgumentException("Use a drafted target of this requirement.");
    }

    private string Source(string? key) => key switch
    {
        "statement" => Input.Statement,
        "acceptanceMethod" => Input.AcceptanceMethod,
        "note" => Input.Note,
        "rationale" => Input.Rationale,
        _ => throw new InvalidDataException("A quotation names an unknown input.")
    };
}

/// <summary>One drafted target offered for the requirement's numeric slot.</summary>
public sealed class SpecificationCriteriaTargetChoice(int index, SpecificationCriteriaTarget target, Action<int> use)
{
    public int Index { get; } = index;
    public SpecificationCriteriaTarget Target { get; } = target;

    /// <summary>For example "Supply input: 4.5 to 5.5 V (at the connector)".</summary>
    public string Label
    {
        get
        {
            var input = Target.Measurement;
            static string Number(decimal? value) => value?.ToString("G29", CultureInfo.InvariantCulture) ?? "?";
            return $"{input.Subject}: {(input.Minimum is null ? Number(input.Value) : Number(input.Minimum) + " to " + Number(input.Maximum))} {input.Unit} ({input.Condition})";
        }
    }

    public string Quotes => string.Join("\n", Target.Quotes.Select(quote => $"{SpecificationCriteriaDraft.SourceLabel(quote.SourceKey)}: “{quote.Quote}”"));

    public void Use() => use(Index);
}
