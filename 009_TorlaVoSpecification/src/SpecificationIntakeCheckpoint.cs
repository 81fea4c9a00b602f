using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// One durable boundary of an interview conversation: the exact request of one model call, then
/// either its reply or the cause that stopped it. Each question starts a new sequence number that
/// names the hash of the checkpoint before it; its reply or stop keeps the same sequence.
/// </summary>
public sealed record SpecificationIntakeCheckpoint(
    string Schema,
    Guid ConversationId,
    int Sequence,
    Guid RequestId,
    ArtifactHash? PredecessorHash,
    SpecificationIntakeRequest Request,
    string Status,
    SpecificationModelResponse? Response,
    string? StopCause)
{
    public const string CurrentSchema = "torlavo.specification.intake-checkpoint.v1";

    [JsonIgnore]
    public ArtifactHash ContentHash => CanonicalDesignJson.ComputeHash(this);

    [JsonIgnore]
    public bool IsComplete => Status == "completed";

    public static SpecificationIntakeCheckpoint Start(Guid conversationId, Guid requestId,
        SpecificationIntakeRequest request, SpecificationIntakeCheckpoint? predecessor) =>
        new(CurrentSchema, conversationId, (predecessor?.Sequence ?? 0) + 1, requestId,
            predecessor?.ContentHash, request, "started", null, null);

    /// <summary>The started request ended without a reply: "cancelled", "invalid-response" or "provider-error".</summary>
    public SpecificationIntakeCheckpoint Stop(string cause) => Started() with { Status = "stopped", StopCause = cause };

    public SpecificationIntakeCheckpoint Complete(SpecificationModelResponse response) =>
        Started() with { Status = "completed", Response = response };

    private SpecificationIntakeCheckpoint Started() => Status == "started" ? this
        : throw new InvalidOperationException("Only a started interview request can end.");

    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);

    /// <summary>Checks the record on its own and against the specification source it was asked about.</summary>
    public void Validate(SpecificationSnapshot source)
    {
        if (Schema != CurrentSchema || ConversationId == Guid.Empty || RequestId == Guid.Empty || Sequence < 1 ||
            (Sequence == 1) != (PredecessorHash is null) || Request is null ||
            Status is not ("started" or "completed" or "stopped") ||
            (Status == "completed") != (Response is not null) ||
            (Status == "stopped") != (StopCause is "cancelled" or "invalid-response" or "provider-error"))
            throw new InvalidDataException("Invalid saved interview checkpoint.");
        if (Request.PackageId != source.Root.PackageId || Request.RevisionHash != source.RevisionHash)
            throw new InvalidDataException("The saved interview question was not asked about its retained specification source.");
    }

    /// <summary>
    /// This checkpoint must either end the previous one's started request over the same source, or
    /// ask the next question of the same conversation and package after it.
    /// </summary>
    public void ValidateSuccessor(SpecificationIntakeCheckpoint previous, SpecificationSnapshot source,
        SpecificationSnapshot previousSource)
    {
        var valid = ConversationId == previous.ConversationId && (RequestId == previous.RequestId
            ? previous.Status == "started" && Status != "started" && Sequence == previous.Sequence &&
              PredecessorHash == previous.PredecessorHash &&
              CanonicalDesignJson.ComputeHash(Request) == CanonicalDesignJson.ComputeHash(previous.Request) &&
              source.HasSameContent(previousSource)
            : Status == "started" && Sequence == previous.Sequence + 1 && PredecessorHash == previous.ContentHash &&
              source.Root.PackageId == previousSource.Root.PackageId);
        if (!valid)
            throw new InvalidDataException("The saved interview checkpoint does not follow the one before it.");
    }

    /// <summary>The user's question of this request.</summary>
    public string Message()
    {
        using var context = JsonDocument.Parse(Request.ContextJson);
        return context.RootElement.TryGetProperty("message", out var message) ? message.GetString() ?? "" : "";
    }

    /// <summary>The earlier turns the request carried, frozen as they were sent.</summary>
    public IReadOnlyList<SpecificationConversationMessage> History()
    {
        using var context = JsonDocument.Parse(Request.ContextJson);
        return context.RootElement.TryGetProperty("history", out var history) && history.ValueKind == JsonValueKind.Array
            ? [.. history.EnumerateArray().Select(turn => new SpecificationConversationMessage(
                turn.GetProperty("role").GetString() ?? "", turn.GetProperty("text").GetString() ?? ""))]
            : [];
    }

    /// <summary>The conversation as of this checkpoint: its history, the question, and the
    /// reply's explanation once complete.</summary>
    public IReadOnlyList<SpecificationConversationMessage> Messages()
    {
        List<SpecificationConversationMessage> messages = [.. History(), new("user", Message())];
        if (Response is not null)
        {
            using var reply = JsonDocument.Parse(Response.Content);
            messages.Add(new("assistant", reply.RootElement.TryGetProperty("message", out var text) ? text.GetString() ?? "" : ""));
        }
        return messages;
    }
}

/// <summary>A saved interview checkpoint: where it is saved, the record, and the specification
/// source retained with it.</summary>
public sealed record SpecificationIntakeCheckpointView(
    SpecificationIntakeCheckpointIdentity Identity,
    SpecificationIntakeCheckpoint Checkpoint,
    SpecificationSnapshot Source);
