namespace TorlaVo.Core.Help;

/// <summary>
/// One help article: a stable id that other articles link to, its category, search tags and body.
/// </summary>
public sealed class HelpArticle
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public HelpCategory Category { get; init; }
    public string[] Tags { get; init; } = [];
    public string Body { get; init; } = "";
    /// <summary>Ids of articles shown as "see also".</summary>
    public string[] RelatedArticles { get; init; } = [];
}
