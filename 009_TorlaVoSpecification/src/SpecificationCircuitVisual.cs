using System.Text.Json.Serialization;

namespace TorlaVo.Specification;

/// <summary>What a request names of an attached circuit drawing: its page fact hash and the image's source, page and hash.</summary>
public sealed record SpecificationCircuitVisualReference(string PageHash, string SourceHash, int Page, string ImageHash);

/// <summary>A region of a page image on a 0..1000 full-page scale from the top left.</summary>
public sealed record SpecificationDiagramRegion(int X, int Y, int Width, int Height);

/// <summary>
/// What the model traced on an attached drawing for one research role and function: the path from
/// start to end, whether it is continuous, has a gap, is not shown or is ambiguous, and where.
/// </summary>
public sealed record SpecificationDiagramObservation(
    string Id,
    string Role,
    string Function,
    string PageHash,
    string ImageHash,
    string Start,
    string End,
    string Status,
    string Description,
    SpecificationDiagramRegion Region,
    IReadOnlyList<string> Conditions)
{
    /// <summary>Checks the fields against the bounds of the reply schema that produced them.</summary>
    public void Validate()
    {
        static bool Text(string? value, int maximum) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum;
        if (!Text(Id, 80) || !Text(Role, 80) || !Text(Function, 80) || !Text(PageHash, 200) || !Text(ImageHash, 200) ||
            !Text(Start, 160) || !Text(End, 160) || Status is not ("continuous" or "gap" or "not-shown" or "ambiguous") ||
            !Text(Description, 2000) || Region is null || Region.X is < 0 or > 999 || Region.Y is < 0 or > 999 ||
            Region.Width is < 1 or > 1000 || Region.Height is < 1 or > 1000 ||
            Conditions is null || Conditions.Count is < 1 or > 6 || Conditions.Any(condition => !Text(condition, 1000)))
            throw new InvalidDataException("The diagram observation is invalid.");
    }
}

/// <summary>A retained circuit drawing: the page fact it shows, its rendered image, and what was traced on it.</summary>
public sealed record SpecificationCircuitVisual(
    string PageHash,
    SpecificationSourceImage Image,
    IReadOnlyList<SpecificationDiagramObservation> Observations)
{
    [JsonIgnore]
    public SpecificationCircuitVisualReference Reference => new(PageHash, Image.SourceHash, Image.Page, Image.ImageHash);

    /// <summary>
    /// Checks a set of retained visuals: one per page, each image read by a document-image fact
    /// of its source and page, and each observation about its own image and a researched function.
    /// </summary>
    public static void Validate(
        IReadOnlyList<SpecificationCircuitVisual> visuals,
        IReadOnlyList<SpecificationCircuitFact> facts,
        SpecificationCircuitResearch? research)
    {
        if (visuals.Any(visual => visual is null || string.IsNullOrWhiteSpace(visual.PageHash) || visual.Image is null || visual.Observations is null) ||
            visuals.DistinctBy(visual => visual.PageHash).Count() != visuals.Count)
            throw new InvalidDataException("The retained circuit visuals are invalid.");
        foreach (var visual in visuals)
        {
            visual.Image.Validate();
            if (!facts.Any(fact => fact.Lookup.Kind == "document-image" &&
                    fact.Lookup.SourceHash == visual.Image.SourceHash && fact.Lookup.Page == visual.Image.Page))
                throw new InvalidDataException("A retained circuit visual was not read from its source.");
            foreach (var observation in visual.Observations)
            {
                observation.Validate();
                if (observation.PageHash != visual.PageHash || observation.ImageHash != visual.Image.ImageHash ||
                    research?.Roles.FirstOrDefault(role => role.Id == observation.Role)?.Functions?
                        .Any(function => function.Id == observation.Function) != true)
                    throw new InvalidDataException("A diagram observation does not belong to its image or a researched function.");
            }
            if (visual.Observations.DistinctBy(item => (item.Role, item.Function, item.Id)).Count() != visual.Observations.Count)
                throw new InvalidDataException("A diagram observation is repeated.");
        }
    }

    /// <summary>Checks that a request names exactly these visuals, in order.</summary>
    public static void ValidateRequest(SpecificationIntakeRequest request, IReadOnlyList<SpecificationCircuitVisual> visuals)
    {
        if (request.CircuitVisualReferences is not { } references ||
            !references.SequenceEqual(visuals.Select(visual => visual.Reference)) ||
            visuals.DistinctBy(visual => visual.PageHash).Count() != visuals.Count)
            throw new InvalidDataException("The request does not name its attached circuit visuals.");
    }
}
