namespace TorlaVo.Specification;

public static class SpecificationResearchIntakeLinks
{
    /// <summary>
    /// Reads the requirements accepted from discussions of a source page that carried a captured
    /// research finding: the document discussion links whose retained discussion holds one.
    /// </summary>
    public static IReadOnlyList<SpecificationDocumentIntakeLink> Read(SpecificationSnapshot snapshot) =>
        [.. SpecificationDocumentIntakeLinks.Read(snapshot).Where(link => link.Discussion.ResearchFinding is not null)];
}
