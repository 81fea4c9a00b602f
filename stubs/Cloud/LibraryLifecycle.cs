// The library stand-in's lifecycle reads (Library.cs): no supplier lifecycle source is connected,
// so no ordering variant of a part is bound and its lifecycle evidence is unknown and unverified;
// the binding read names the part's maker and part number, with the component's version, and its
// binding candidates are the catalogue's parts whose part number is the ordering code asked (any case).
namespace TorlaVo.CloudStub;

public static partial class Library
{
    private static void MapLifecycle(WebApplication app)
    {
        app.MapGet(RevisionRoute + "/lifecycle", (Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
            Scoped(context, data, _ => Find(data, componentId, revisionId) is null ? Missing() : Results.Json(new
            {
                schemaVersion = 1, componentId, revisionId, bindingVersion = (long?)null,
                evidence = new
                {
                    status = "unknown", sourceStatus = (string?)null, observedAtUtc = (DateTime?)null, source = (string?)null, lastTimeBuyDate = (DateOnly?)null,
                    sourceUrl = (string?)null, documentPublicId = (Guid?)null, corpusPartPublicId = (Guid?)null, exactOrderingCode = (string?)null, hasVerifiedVariant = false
                },
                observations = Array.Empty<object>(), morePermittedObservations = false
            })));

        app.MapGet(RevisionRoute + "/lifecycle-binding", (Guid componentId, Guid revisionId, HttpContext context, CloudData data) =>
            Scoped(context, data, _ => Find(data, componentId, revisionId) is not ({ } component, _) ? Missing() : Results.Json(new
            {
                schemaVersion = 1, componentId, revisionId, componentVersion = ComponentVersion(data, component), manufacturer = component.Manufacturer,
                manufacturerPartNumber = component.ManufacturerPartNumber, canConfirm = false, binding = (object?)null, history = Array.Empty<object>()
            })));

        app.MapGet(RevisionRoute + "/lifecycle-binding/candidates", (Guid componentId, Guid revisionId, string? orderingCode, HttpContext context, CloudData data) =>
            Scoped(context, data, _ => Find(data, componentId, revisionId) is not ({ } component, _) ? Missing()
                : string.IsNullOrWhiteSpace(orderingCode) ? Account.Error(400, "invalid_request", "Name an ordering code.") : Results.Json(new
                {
                    schemaVersion = 1, componentId, revisionId, componentVersion = ComponentVersion(data, component), bindingVersion = 0L, manufacturer = component.Manufacturer,
                    manufacturerPartNumber = component.ManufacturerPartNumber, requestedOrderingCode = orderingCode.Trim(),
                    candidates = Components(data).Where(c => c.ManufacturerPartNumber.Equals(orderingCode.Trim(), StringComparison.OrdinalIgnoreCase)).Select(c => new
                    {
                        corpusPartPublicId = PartId(c), corpusManufacturerSlug = Slug(c), exactManufacturer = c.Manufacturer, exactOrderingCode = c.ManufacturerPartNumber
                    })
                })));
    }
}
