using System.Text;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// The question of one investigation against a frozen plan: its identity, the user's message, the
/// turns before it and the hash of the earlier analysis it continues, if any.
/// </summary>
public sealed record SpecificationResearchRequest(
    Guid Id,
    SpecificationRunPlanIdentity Plan,
    string Message,
    IReadOnlyList<SpecificationConversationMessage> History,
    string? PreviousHash)
{
    /// <summary>The canonical hash of the whole request, so a retained investigation cannot be reworded.</summary>
    [JsonIgnore]
    public string ContentHash => CanonicalDesignJson.ComputeHash(this).ToString();

    public void Validate()
    {
        if (Id == Guid.Empty || Plan is null || Plan.RunId == Guid.Empty || string.IsNullOrWhiteSpace(Plan.CommitId) ||
            string.IsNullOrWhiteSpace(Message) || History is null ||
            History.Any(turn => turn is null || turn.Role is not ("user" or "assistant") || turn.Text is null) ||
            PreviousHash is not null && !ArtifactHash.TryParse(PreviousHash, out _))
            throw new InvalidDataException("The research request is invalid.");
    }
}

/// <summary>
/// One durable boundary of an investigation: the request, its sequence on the request's branch,
/// "Working" or "Complete", the circuit record so far, the reads still owed, and the model
/// responses used.
/// </summary>
public sealed record SpecificationResearchCheckpoint(
    string Schema,
    SpecificationResearchRequest Request,
    long Sequence,
    string State,
    SpecificationCircuitRecord Record,
    IReadOnlyList<SpecificationCircuitLookup> PendingReads,
    int ResponsesUsed,
    bool FocusedFunctionUpdate = false)
{
    public const string CurrentSchema = "torlavo.specification.research-checkpoint.v1";

    [JsonIgnore]
    public bool IsComplete => State == "Complete";

    /// <summary>Reads and validates exported checkpoint bytes; invalid UTF-8 is rejected.</summary>
    public static SpecificationResearchCheckpoint Read(byte[] bytes)
    {
        var checkpoint = CanonicalDesignJson.Deserialize<SpecificationResearchCheckpoint>(new UTF8Encoding(false, true).GetString(bytes))
            ?? throw new InvalidDataException("The research checkpoint is empty.");
        checkpoint.Validate();
        return checkpoint;
    }

    /// <summary>The canonical bytes of a valid checkpoint; Read of them gives an equal checkpoint.</summary>
    public byte[] Export()
    {
        Validate();
        return CanonicalDesignJson.SerializeToUtf8Bytes(this);
    }

    /// <summary>
    /// A checkpoint names its request and plan, counts from one, is working or complete, and only a
    /// working one may still owe reads.
    /// </summary>
    public void Validate()
    {
        if (Schema != CurrentSchema || Request is null || Sequence < 1 || State is not ("Working" or "Complete") ||
            Record is null || PendingReads is null || PendingReads.Any(read => read is null) || ResponsesUsed < 0 ||
            IsComplete && PendingReads.Count != 0)
            throw new InvalidDataException("The research checkpoint is invalid.");
        Request.Validate();
        Record.Validate();
        if (Record.Plan != Request.Plan)
            throw new InvalidDataException("The research checkpoint belongs to another frozen plan.");
    }
}

/// <summary>A saved research checkpoint: where it is saved and the record.</summary>
public sealed record SpecificationResearchCheckpointView(
    SpecificationResearchCheckpointIdentity Identity,
    SpecificationResearchCheckpoint Checkpoint);

/// <summary>The list entry of one saved investigation, read from its stored metadata alone.</summary>
public sealed record SpecificationResearchSummary(
    SpecificationResearchCheckpointIdentity Identity,
    SpecificationResearchRequest Request,
    long Sequence,
    string State,
    int ResponsesUsed);
