/*
 * Defines the request and response bodies exchanged with the web API, grouped into datasheet
 * tickets, projects with releases and drafts, review comments, and routing jobs. The types carry
 * no behaviour; the serializer fills them from JSON and writes them back. Non-nullable strings and
 * lists start out empty, so a member missing from a response reads as empty rather than null.
 * Nullable members stay null when absent. ReviewCommentDetail extends the comment summary with its
 * replies, and ComponentElectricalParameters keeps any ratings it has no property for in an
 * extension-data dictionary.
 */
namespace TorlaVo.AI.Models;

// Request and response bodies of the TorlaVo web API (TorlaVoWebClient; snake_case JSON). Each
// holds the members the client and its callers read or send, plus the ids the client's routes take.

// --- Datasheet analysis tickets ---

public sealed class CreateTicketRequest
{
    /// <summary>
    /// All three fields are nullable, so nothing in this request is required on the client side.
    /// </summary>
    public string? ComponentName { get; set; }
    public string? ComponentType { get; set; }
    public string? Description { get; set; }
}

public sealed class CreateTicketResponse
{
    /// <summary>
    /// A response without a ticket id leaves this as an empty string, not null.
    /// </summary>
    public string TicketId { get; set; } = string.Empty;
}

/// <summary>Where a ticket's pipeline stands ("AwaitingUserProductSelection",
/// "AwaitingClarification", "AwaitingFootprintClarification", "Completed", "Failed", ...) and what
/// the user is asked to choose from.</summary>
public sealed class TicketStatusResponse
{
    /// <summary>
    /// Status is a plain string rather than an enum, so a state the server adds later still
    /// deserializes without error.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// These three choice members stay null whenever the response leaves them out, so readers must
    /// null-check them before use.
    /// </summary>
    public List<OrderCodeOption>? AvailableOrderCodes { get; set; }
    public ClarificationQuestion? ClarificationQuestion { get; set; }
    public List<string>? AvailableFootprints { get; set; }
    public string? ErrorMessage { get; set; }
}

public sealed class OrderCodeOption
{
    public string? PartNumber { get; set; }
}

public sealed class ClarificationQuestion
{
    /// <summary>
    /// QuestionId is non-nullable, matching the QuestionId that AnswerClarificationRequest sends
    /// back.
    /// </summary>
    public string QuestionId { get; set; } = string.Empty;
    public string? Question { get; set; }
    public List<string>? Options { get; set; }
}

public sealed class TicketSummary
{
    public string TicketId { get; set; } = string.Empty;
    public string? ComponentName { get; set; }
    public string Status { get; set; } = string.Empty;
}

public sealed class SelectProductRequest
{
    public string OrderCode { get; set; } = string.Empty;
    public string? AdditionalInstructions { get; set; }
}

public sealed class SelectFootprintRequest
{
    public string Footprint { get; set; } = string.Empty;
}

public sealed class AnswerClarificationRequest
{
    public string QuestionId { get; set; } = string.Empty;
    public string Answer { get; set; } = string.Empty;
}

/// <summary>The result of a datasheet analysis: the component's electrical parameters.</summary>
public sealed class ComponentAnalysisResult
{
    public string? ComponentName { get; set; }
    /// <summary>
    /// Parameters is null when the result carries no parameter object.
    /// </summary>
    public ComponentElectricalParameters? Parameters { get; set; }
}

public sealed class ComponentElectricalParameters
{
    /// <summary>Maximum rated current in amperes.</summary>
    public double? CurrentMax { get; set; }

    /// <summary>The other ratings the analysis stated (e.g. <c>vin_max</c>), by their JSON names.</summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, object?>? Additional { get; set; }
}

// --- Projects, releases, drafts ---

public sealed class ProjectSummary
{
    /// <summary>
    /// If the member is absent, the Guid keeps its default value, Guid.Empty.
    /// </summary>
    public Guid PublicId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public sealed class CreateProjectRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public sealed class CreateProjectResponse
{
    public Guid PublicId { get; set; }
    public string Name { get; set; } = string.Empty;
}

public sealed class ProjectMembersResponse
{
    public List<ProjectMember>? Members { get; set; }
}

public sealed class ProjectMember
{
    public string UserId { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    /// <summary>
    /// MemberSource is an enum. With System.Text.Json it is written as a number unless the
    /// serializer options add a string enum converter.
    /// </summary>
    public MemberSource Source { get; set; }
}

public sealed class ReleaseSummary
{
    /// <summary>
    /// Release ids are integers, unlike the Guid ids used for projects.
    /// </summary>
    public int Id { get; set; }
    public string Version { get; set; } = string.Empty;
    public string? Name { get; set; }
}

public sealed class ReleaseDetail
{
    public int Id { get; set; }
    public string Version { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public List<RemoteFileInfo> Files { get; set; } = [];
}

public sealed class UploadReleaseResponse
{
    public int Id { get; set; }
    public string Version { get; set; } = string.Empty;
}

/// <summary>A stored file of a release or draft revision, downloaded by its id.</summary>
public sealed class RemoteFileInfo
{
    public int Id { get; set; }
    public string RelativePath { get; set; } = string.Empty;
}

public sealed class DraftSummary
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public sealed class CreateDraftResponse
{
    public int Id { get; set; }
}

public sealed class DraftRevisionSummary
{
    /// <summary>
    /// Draft revisions are identified by their number. IsAutoSave is carried as a separate flag
    /// alongside it.
    /// </summary>
    public int RevisionNumber { get; set; }
    public string? Message { get; set; }
    public bool IsAutoSave { get; set; }
}

public sealed class SaveDraftRevisionResponse
{
    public int RevisionNumber { get; set; }
}

public sealed class DraftRevisionDetail
{
    public int RevisionNumber { get; set; }
    public string? Message { get; set; }
    public List<RemoteFileInfo> Files { get; set; } = [];
}

// --- Review comments ---

public sealed class CommentListResponse
{
    public List<ReviewCommentSummary> Comments { get; set; } = [];
    public string? NextCursor { get; set; }
}

/// <summary>
/// This class is left unsealed because ReviewCommentDetail derives from it.
/// </summary>
public class ReviewCommentSummary
{
    public int Id { get; set; }
    public string? TargetFile { get; set; }
    public string Body { get; set; } = string.Empty;
    public CommentStatus Status { get; set; }
    public CommentAnchorType AnchorType { get; set; }
    /// <summary>
    /// Anchor coordinates are kept as 64-bit integers in every comment type.
    /// </summary>
    public long AnchorX { get; set; }
    public long AnchorY { get; set; }
    /// <summary>
    /// The markup is held as a JSON string, so the serializer passes it through as text instead of
    /// parsing it into objects.
    /// </summary>
    public string? MarkupJson { get; set; }
}

public sealed class ReviewCommentDetail : ReviewCommentSummary
{
    /// <summary>
    /// Replies are typed as summaries, so in this model a reply carries no nested replies of its
    /// own.
    /// </summary>
    public List<ReviewCommentSummary> Replies { get; set; } = [];
}

public sealed class CreateCommentRequest
{
    public string? TargetFile { get; set; }
    public string Body { get; set; } = string.Empty;
    public CommentAnchorType AnchorType { get; set; }
    public long AnchorX { get; set; }
    public long AnchorY { get; set; }
    public string? MarkupJson { get; set; }
}

/// <summary>
/// Each update has its own request type, so an update call sends only the field it changes.
/// </summary>
public sealed class UpdateCommentRequest
{
    public string Body { get; set; } = string.Empty;
}

public sealed class UpdateCommentStatusRequest
{
    public CommentStatus Status { get; set; }
}

public sealed class UpdateCommentAnchorRequest
{
    public long AnchorX { get; set; }
    public long AnchorY { get; set; }
}

public sealed class UpdateCommentMarkupRequest
{
    public string? MarkupJson { get; set; }
}

// --- Routing jobs ---

public sealed class CreateRoutingJobResult
{
    /// <summary>
    /// Routing jobs use Guid ids, as projects do.
    /// </summary>
    public Guid JobId { get; set; }
}

public sealed class RoutingJobStatusResult
{
    public Guid JobId { get; set; }
    public string Status { get; set; } = string.Empty;
    public double Progress { get; set; }
    public string? ErrorMessage { get; set; }
}

public sealed class RoutingEstimateResult
{
    /// <summary>
    /// The estimate is a double, so it can hold fractional seconds.
    /// </summary>
    public double EstimatedSeconds { get; set; }
}
