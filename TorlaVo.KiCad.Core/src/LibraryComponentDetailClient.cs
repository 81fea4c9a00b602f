/*
 * Reads component detail, CAD presentation and revision history for a library context, and builds
 * and submits CAD preparation commands. Each public call first revalidates the context and its
 * capabilities. Network calls then fetch the server's catalog capabilities and check that the
 * needed feature version is enabled before the real request. Every response passes strict
 * validation: identifiers must echo the request, text has length and control-character limits, and
 * hashes must be 64 lowercase hex characters. Accepted responses are returned as copies whose
 * lists are replaced by read-only arrays.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;
public sealed class LibraryComponentDetailClient : ILibraryComponentDetailClient
{
    /// <summary>
    /// Wire holds the JSON options for every request and response, so the strict enum converters
    /// apply to all traffic through this client.
    /// </summary>
    private CloudTransport transport; private static readonly JsonSerializerOptions Wire=CreateWire();
    /// <summary>
    /// The response cap is 24 MiB and the metadata cap is 16 MiB. The metadata cap bounds both the
    /// re-serialized metadata size and each free-text metadata field.
    /// </summary>
    public const int MaximumResponseBytes = 25_165_824, MaximumMetadataBytes = 16_777_216;
    /// <summary>
    /// Reading accepts only a string token equal to the camel-cased name of a defined member, so
    /// numbers and other casings throw. Writing rejects values that are not defined members, such
    /// as arbitrary casts.
    /// </summary>
    private sealed class ExactEnum<T>:JsonConverter<T> where T:struct,Enum { public override T Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options){if(reader.TokenType==JsonTokenType.String){foreach(T value in Enum.GetValues<T>()) if(reader.GetString()==JsonNamingPolicy.CamelCase.ConvertName(value.ToString()))return value;}throw new JsonException();} public override void Write(Utf8JsonWriter writer,T value,JsonSerializerOptions options){if(!Enum.IsDefined(value))throw new JsonException();writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(value.ToString()));}}
    public LibraryComponentDetailClient(CloudTransport transport) => this.transport=transport;
    /// <summary>
    /// SupportedVersions is required, while the feature version lists may be null. Freeze turns a
    /// null list into an empty one, so callers never see null lists. The capabilities response is
    /// capped at 64 KiB.
    /// </summary>
    public async Task<LibraryCatalogCapabilities> GetCapabilitiesAsync(LibraryContext context,CancellationToken cancellationToken=default){context=Context(context);var c=await transport.SendAsync<LibraryCatalogCapabilities>(HttpMethod.Get,"/v1/library/catalog-capabilities"+Scope(context,'?'),null,cancellationToken,options:Options(64*1024));if(c is null||c.SchemaVersion!=1||!Versions(c.SupportedVersions)||c.MaximumCandidates is<1 or>100_000||c.MaximumParameterCriteria is<1 or>32||c.Method!="POST"||!Versions(c.ComponentDetailVersions,true)||!Versions(c.RevisionHistoryVersions,true)||!Versions(c.CadPresentationVersions,true)||!Versions(c.PrepareCadPresentationVersions,true)||!Versions(c.ScopedLabelReadVersions,true)||!Versions(c.ScopedLabelWriteVersions,true))throw Invalid();return c with{SupportedVersions=Freeze(c.SupportedVersions),ComponentDetailVersions=Freeze(c.ComponentDetailVersions),RevisionHistoryVersions=Freeze(c.RevisionHistoryVersions),CadPresentationVersions=Freeze(c.CadPresentationVersions),PrepareCadPresentationVersions=Freeze(c.PrepareCadPresentationVersions),ScopedLabelReadVersions=Freeze(c.ScopedLabelReadVersions),ScopedLabelWriteVersions=Freeze(c.ScopedLabelWriteVersions)};}
    /// <summary>
    /// Capabilities are fetched again on every call. Detail and history need version 2,
    /// presentation and prepare need version 1, and an unknown feature name yields false, which
    /// throws.
    /// </summary>
    private async Task RequireAsync(LibraryContext context,string feature,CancellationToken ct)=>_=(await GetCapabilitiesAsync(context,ct))switch{{}c when(feature=="detail"?c.ComponentDetailVersions?.Contains(2):feature=="history"?c.RevisionHistoryVersions?.Contains(2):feature=="presentation"?c.CadPresentationVersions?.Contains(1):feature=="prepare"?c.PrepareCadPresentationVersions?.Contains(1):false)==true=>0,_=>throw new PluginException("This server has not enabled the requested component detail feature. Refresh supported features.",null,"library_detail_unavailable")};
    /// <summary>
    /// The order is context, identity, capability check, fetch, then validation. ReadAsync turns an
    /// oversized response into the bound error.
    /// </summary>
    public async Task<LibraryComponentDetailResponse> GetDetailAsync(LibraryContext context,Guid componentId,Guid revisionId,string contentKey,CancellationToken cancellationToken=default){context=Context(context);Identity(componentId,revisionId,contentKey);await RequireAsync(context,"detail",cancellationToken);return ValidateDetail(await ReadAsync<LibraryComponentDetailResponse>($"/v2/library/components/{componentId:D}/revisions/{revisionId:D}/detail"+Scope(context,'?'),MaximumResponseBytes,cancellationToken),context,componentId,revisionId,contentKey);}
    public async Task<LibraryComponentPresentationResponse> GetPresentationAsync(LibraryContext context,Guid componentId,Guid revisionId,string contentKey,CancellationToken cancellationToken=default)
    {
        context=Context(context);Identity(componentId,revisionId,contentKey);await RequireAsync(context,"presentation",cancellationToken);
        // The cap of 4_259_840 is 64 KiB above the 4_194_304-byte document limit checked in
        // ValidatePresentation. Here the transport is called directly rather than through
        // ReadAsync, so a too-large response keeps the transport's own error.
        var response=await transport.SendAsync<LibraryComponentPresentationResponse>(HttpMethod.Get,$"/v1/library/components/{componentId:D}/revisions/{revisionId:D}/presentation"+Scope(context,'?'),null,cancellationToken,options:Options(4_259_840));return ValidatePresentation(response,componentId,revisionId,contentKey);
    }
    public async Task<LibraryComponentRevisionHistoryResponse> GetHistoryAsync(LibraryContext context,Guid componentId,int limit=25,string? cursor=null,CancellationToken cancellationToken=default)
    {
        // The limit must be 1 to 100. A cursor, when given, must be non-blank, at most 2048
        // characters and free of control characters.
        context=Context(context);if(componentId==Guid.Empty||limit is<1 or>100||(cursor is not null&&!Text(cursor,2048)))throw Input();await RequireAsync(context,"history",cancellationToken);
        // The limit is formatted with the invariant culture and the cursor is URL-escaped.
        string path=$"/v2/library/components/{componentId:D}/revisions?limit={limit.ToString(System.Globalization.CultureInfo.InvariantCulture)}";if(cursor is not null)path+="&cursor="+Uri.EscapeDataString(cursor);
        // The scope uses '&' because the path already has a query. For example, limit 25 with an
        // organization gives "...revisions?limit=25&organizationId=...".
        return ValidateHistory(await ReadAsync<LibraryComponentRevisionHistoryResponse>(path+Scope(context,'&'),MaximumResponseBytes,cancellationToken),context,componentId,limit);
    }
    public LibraryPresentationCommand Prepare(LibraryContext context,Guid componentId,Guid revisionId,string contentKey,string? idempotencyKey=null)
    {
        // Preparation needs "library:prepare" on top of the "library:read" that Context checks.
        // This method builds the command locally and makes no network call.
        context=Context(context);Identity(componentId,revisionId,contentKey);if(!context.HasCapability("library:prepare"))throw new PluginException("This context does not permit CAD preparation.",null,"library_forbidden");
        // The default key is a new GUID in "N" format, which is 32 hex characters. Any key must be
        // at most 100 characters and contain no whitespace at all.
        idempotencyKey??=Guid.NewGuid().ToString("N");if(!Text(idempotencyKey,100)||idempotencyKey.Any(char.IsWhiteSpace))throw Input();return new(context.AccountId,context.OrganizationId,context.ProjectId,componentId,revisionId,contentKey,idempotencyKey);
    }
    public async Task<LibraryComponentPresentationResponse> SubmitAsync(LibraryContext context,LibraryPresentationCommand command,CancellationToken cancellationToken=default)
    {
        // The command must belong to the same account, organization and project as the context.
        // Prepare is rerun only to revalidate the identity, the capability and the key, and its
        // result is discarded.
        context=Context(context);if(command is null||command.AccountId!=context.AccountId||command.OrganizationId!=context.OrganizationId||command.ProjectId!=context.ProjectId)throw Input();Prepare(context,command.ComponentId,command.RevisionId,command.ContentKey,command.IdempotencyKey);await RequireAsync(context,"prepare",cancellationToken);
        // The body carries the expected content key, and the command's idempotency key travels in
        // the request options.
        var response=await transport.SendAsync<LibraryComponentPresentationResponse>(HttpMethod.Post,$"/v1/library/components/{command.ComponentId:D}/revisions/{command.RevisionId:D}/prepare-presentation"+Scope(context,'?'),new PrepareRequest(command.ContentKey),cancellationToken,options:Options(4_259_840)with{IdempotencyKey=command.IdempotencyKey});return ValidatePresentation(response,command.ComponentId,command.RevisionId,command.ContentKey);
    }
    public static LibraryComponentDetailResponse ValidateDetail(LibraryComponentDetailResponse response,LibraryContext context,Guid componentId,Guid revisionId,string contentKey)
    {
        // Revision checks are delegated to LibraryCatalogClient, but the content key must also
        // equal the requested one. Metadata is then checked against the validated component's
        // manufacturer.
        if(response is null||response.SchemaVersion!=2||response.Revision is null)throw Invalid();var revisionResponse=LibraryCatalogClient.ValidateRevisionResponse(response.Revision,context,componentId,revisionId);if(revisionResponse.Revision.ContentKey!=contentKey)throw Invalid();return response with{Revision=revisionResponse,Metadata=ValidateMetadata(response.Metadata,revisionResponse.Component.Manufacturer)};
    }
    internal static LibraryDiscoveryMetadata? ValidateMetadata(LibraryDiscoveryMetadata? metadata,string? componentManufacturer)
    {
        // An oversized payload throws the bound error rather than the invalid error. The Count
        // patterns fail on null lists, which protects the later Concat and Any calls. Null
        // parameters and documents are rejected before the distinct-PublicId projection
        // dereferences them. A null component manufacturer skips the case-insensitive manufacturer
        // match. Unit must be present but may be empty, and a parameter needs Min less than or
        // equal to Max only when both are set.
        if(metadata is null)return null;var m=metadata;if(JsonSerializer.SerializeToUtf8Bytes(m,Wire).Length>MaximumMetadataBytes)throw Bound();bool valid=m.Identity is not null&&m.Identity.PartPublicId!=Guid.Empty&&Text(m.Identity.ManufacturerSlug,500)&&Text(m.Identity.Manufacturer,500)&&Text(m.Identity.OrderingCode,500)&&(componentManufacturer is null||string.Equals(componentManufacturer,m.Identity.Manufacturer,StringComparison.OrdinalIgnoreCase))&&m.Categories?.Count is<=32&&m.Packages?.Count is<=32&&!m.Categories.Concat(m.Packages).Any(term=>!Text(term,1000))&&m.Parameters?.Count is<=128&&m.Documents?.Count is<=16&&!m.Parameters.Any(parameter=>!(parameter is not null&&Text(parameter.Symbol,128)&&Text(parameter.SpecificationClass,128)&&Optional(parameter.ValueType,80)&&Optional(parameter.ValueState,80)&&Text(parameter.Unit,128,true)&&MetadataText(parameter.EnumValue)&&MetadataText(parameter.Qualifier)&&MetadataText(parameter.Conditions)&&MetadataText(parameter.Applicability)&&parameter.ObservedAtUtc.Kind==DateTimeKind.Utc&&MetadataText(parameter.Source)&&!string.IsNullOrWhiteSpace(parameter.Source)&&parameter.DocumentPublicId!=Guid.Empty&&!(parameter.Min is decimal minimum&&parameter.Max is decimal maximum&&minimum>maximum)))&&!m.Documents.Any(document=>document is null||document.PublicId==Guid.Empty||!MetadataText(document.Title)||!MetadataText(document.Number)||!MetadataText(document.Revision)||!Url(document.SourceUrl))&&m.Documents.Select(document=>document.PublicId).Distinct().Count()==m.Documents.Count;
        // The copy is shallow per record, but each list becomes a new read-only array.
        if(!valid)throw Invalid();m=m with{Identity=m.Identity!=null?m.Identity with{}:null,Categories=Freeze(m.Categories),Packages=Freeze(m.Packages),Parameters=Array.AsReadOnly(m.Parameters.Select(parameter=>parameter with{}).ToArray()),Documents=Array.AsReadOnly(m.Documents.Select(document=>document with{}).ToArray())};return m;
    }
    public static LibraryComponentPresentationResponse ValidatePresentation(LibraryComponentPresentationResponse response,Guid component,Guid revision,string contentKey)
    {
        // A null MaterializationId or JobId passes here because only Guid.Empty is rejected. The
        // state-specific rules follow below.
        if(response is null||response.SchemaVersion!=1||response.ComponentId!=component||response.RevisionId!=revision||response.ContentKey!=contentKey||response.MaterializationId==Guid.Empty||response.JobId==Guid.Empty||response.PresentationSha256 is not null&&!Sha(response.PresentationSha256)||!Optional(response.FailureCode,100)||response.State is not("notPrepared"or"pending"or"ready"or"failed"))throw Invalid();
        // A ready response needs a document, a materialization, a hash and no failure code. The
        // document is re-serialized with the contract options, limited to 4 MiB, and its lowercase
        // hex SHA-256 must equal PresentationSha256. The server must therefore hash the same bytes
        // these options produce.
        if(response.State=="ready"){var document=response.Presentation??throw Invalid();if(response.MaterializationId is null||!Sha(response.PresentationSha256)||response.FailureCode is not null||!LibraryCadPresentationContract.IsValid(document)||document.ComponentId!=component||document.RevisionId!=revision||document.ContentKey!=contentKey)throw Invalid();var bytes=JsonSerializer.SerializeToUtf8Bytes(document,LibraryCadPresentationContract.JsonOptions);if(bytes.Length>4_194_304||Convert.ToHexStringLower(SHA256.HashData(bytes))!=response.PresentationSha256)throw Invalid();return response with{Presentation=FreezeDocument(document)};}
        // A non-ready response carries no document or hash. Pending needs a job, failed needs a
        // job and a non-blank failure code, and only failed may carry a failure code. notPrepared
        // may have no job.
        if(response.Presentation is not null||response.PresentationSha256 is not null||(response.State=="pending"&&response.JobId is null)||(response.State=="failed"&&(response.JobId is null||!Text(response.FailureCode,100)))||(response.State!="failed"&&response.FailureCode is not null))throw Invalid();return response with{};
    }
    public static LibraryComponentRevisionHistoryResponse ValidateHistory(LibraryComponentRevisionHistoryResponse response,LibraryContext context,Guid component,int limit)
    {
        // Items may not exceed the requested limit or Total (0 to 500). A next cursor is allowed
        // only alongside at least one item. Null rows are rejected before revision ids are read
        // for the duplicate check.
        if(response is null||response.SchemaVersion!=2||response.ComponentId!=component||response.Total is<0 or>500||response.Items is null||response.Items.Count>limit||response.Items.Count>response.Total||(response.NextCursor is not null&&(!Text(response.NextCursor,2048)||response.Items.Count==0))||response.Items.Any(row=>row is null)||response.Items.Select(row=>row.RevisionId).Distinct().Count()!=response.Items.Count)throw Invalid();
        // Attribution may be empty and multiline up to 16384 characters, but must be non-blank
        // when RequiresAttribution is set. Each row's review is checked against the context and
        // the row's own revision identity.
        foreach(var row in response.Items){if(row.RevisionId==Guid.Empty||!Text(row.Label,256)||!Sha(row.ContentKey)||row.CreatedAtUtc.Kind!=DateTimeKind.Utc||!Optional(row.CreatedByUserId,450)||!Text(row.SourceId,128)||!Text(row.SourceRelease,200)||!Text(row.SourcePath,2048)||!Text(row.SourceName,1000)||!Text(row.SourceKind,80)||!Sha(row.SourceDigest)||!Text(row.LicenseId,128)||!Url(row.LicenseUrl)||!Text(row.Attribution,16384,true,true)||(row.RequiresAttribution&&string.IsNullOrWhiteSpace(row.Attribution))||row.CadReadiness is not("ready"or"pending"))throw Invalid();LibraryCatalogClient.ValidateReview(row.OrganizationReview,context,new(row.RevisionId,row.Label,row.ContentKey,row.CadReadiness));}
        // Each row and its review are copied so the returned list does not share records with the
        // deserialized response.
        return response with{Items=Array.AsReadOnly(response.Items.Select(row=>row with{OrganizationReview=row.OrganizationReview is null?null:row.OrganizationReview with{}}).ToArray())};
    }
    /// <summary>
    /// Builds a deep copy of the nested collections as read-only arrays. The footprint view is
    /// optional.
    /// </summary>
    private static LibraryCadPresentationDocument FreezeDocument(LibraryCadPresentationDocument doc)=>doc with{SymbolViews=Array.AsReadOnly(doc.SymbolViews.Select(FreezeView).ToArray()),FootprintView=doc.FootprintView is null?null:FreezeView(doc.FootprintView),Pins=Array.AsReadOnly(doc.Pins.Select(pin=>pin with{Position=pin.Position with{},Alternates=Array.AsReadOnly(pin.Alternates.Select(alt=>alt with{}).ToArray())}).ToArray()),Pads=Array.AsReadOnly(doc.Pads.Select(pad=>pad with{Position=pad.Position with{},Layers=Freeze(pad.Layers)}).ToArray()),PinPadMapping=Array.AsReadOnly(doc.PinPadMapping.Select(mapping=>mapping with{PadIndexes=Freeze(mapping.PadIndexes)}).ToArray()),Properties=Array.AsReadOnly(doc.Properties.Select(property=>property with{}).ToArray())};
    private static LibraryCadView FreezeView(LibraryCadView view)=>view with{Bounds=view.Bounds with{},Primitives=Array.AsReadOnly(view.Primitives.Select(primitive=>primitive with{Points=Array.AsReadOnly(primitive.Points.Select(point=>point with{}).ToArray())}).ToArray())};
    /// <summary>
    /// A null input becomes an empty list. ToArray copies, so later changes to the source do not
    /// reach the result.
    /// </summary>
    private static IReadOnlyList<T> Freeze<T>(IReadOnlyList<T>? values)=>Array.AsReadOnly((values??[]).ToArray());
    /// <summary>
    /// The context is checked against its own ids by LibraryContextClient. Callers use the returned
    /// context from then on.
    /// </summary>
    private static LibraryContext Context(LibraryContext context){context=LibraryContextClient.ValidateResponse(context,new(context.AccountId,context.OrganizationId,context.ProjectId,null));if(!context.HasCapability("library:read"))throw new PluginException("This context does not permit component detail reads.",null,"library_forbidden");return context;}
    private static void Identity(Guid component,Guid revision,string contentKey){if(component==Guid.Empty||revision==Guid.Empty||!Sha(contentKey))throw Input();}
    /// <summary>
    /// A null list passes only when optional is set. For example, [1,2,2] fails on duplicates and
    /// [0] fails the 1-to-100 range.
    /// </summary>
    private static bool Versions(IReadOnlyList<int>? values,bool optional=false)=>values is null?optional:values.Count<=8&&values.All(value=>value is>=1 and<=100)&&values.Distinct().Count()==values.Count;
    /// <summary>
    /// Uppercase hex is rejected, so "ABC..." fails even at 64 characters.
    /// </summary>
    private static bool Sha(string? value)=>value is{Length:64}&&value.All(c=>c is>='0'and<='9'||c is>='a'and<='f');
    private static bool Optional(string? value,int maximum)=>value is null||Text(value,maximum,true);
    private static bool MetadataText(string? value)=>value is null||Text(value,MaximumMetadataBytes,true,true);
    /// <summary>
    /// The length counts UTF-16 code units. With multiline set, only tab, newline and carriage
    /// return are allowed among control characters.
    /// </summary>
    private static bool Text(string? value,int maximum,bool empty=false,bool multiline=false)=>value is not null&&value.Length<=maximum&&(empty||!string.IsNullOrWhiteSpace(value))&&!value.Any(c=>char.IsControl(c)&&(!multiline||c is not('\t'or'\n'or'\r')));
    /// <summary>
    /// Null passes. Otherwise the value must be an absolute http or https URL with a non-blank host
    /// and no user-info part.
    /// </summary>
    public static bool Url(string? value)=>value is null||Text(value,2048)&&Uri.TryCreate(value,UriKind.Absolute,out var uri)&&uri.Scheme is "http"or"https"&&uri.UserInfo.Length==0&&!string.IsNullOrWhiteSpace(uri.Host);
    /// <summary>
    /// Returns an empty string when the context has neither an organization nor a project, so no
    /// prefix is added.
    /// </summary>
    private static string Scope(LibraryContext context,char prefix='?'){var values=new List<string>();if(context.OrganizationId is{} organization)values.Add("organizationId="+organization.ToString(System.Globalization.CultureInfo.InvariantCulture));if(context.ProjectId is{} project)values.Add("projectId="+project.ToString("D"));return values.Count==0?"":prefix+string.Join('&',values);}
    private static CloudRequestOptions Options(int maximum)=>new(){RequestJsonOptions=Wire,ResponseJsonOptions=Wire,MaximumResponseBytes=maximum};
    /// <summary>
    /// Only the transport's "response_too_large" error is translated to the bound error; all other
    /// failures propagate unchanged.
    /// </summary>
    private async Task<T> ReadAsync<T>(string path,int maximum,CancellationToken ct){try{return await transport.SendAsync<T>(HttpMethod.Get,path,null,ct,options:Options(maximum));}catch(PluginException exception) when(exception.ErrorCode=="response_too_large"){throw Bound();}}
    private static PluginException Bound()=>new("This component detail exceeds the companion's supported response size. Inspect it in TorlaVoWeb.",null,"library_detail_bound_exceeded");
    private static PluginException Input()=>new("Select an exact component revision in the current context.",null,"invalid_library_request");
    private static PluginException Invalid()=>new("The component detail response is invalid or no longer matches this exact revision.",null,"library_detail_invalid");
    /// <summary>
    /// Starts from a copy of the CAD presentation contract options, so presentation documents keep
    /// the contract's serialization settings while the two status enums get exact-string handling.
    /// </summary>
    private static JsonSerializerOptions CreateWire(){var options=new JsonSerializerOptions(LibraryCadPresentationContract.JsonOptions);options.Converters.Add(new ExactEnum<LibraryReviewStatus>());options.Converters.Add(new ExactEnum<LibraryLifecycleStatus>());return options;}
    /// <summary>
    /// This is the POST body for preparation, naming the content key the server must match.
    /// </summary>
    private sealed record PrepareRequest(string ExpectedContentKey);
}
