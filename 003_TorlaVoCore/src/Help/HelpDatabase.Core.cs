namespace TorlaVo.Core.Help;

/// <summary>
/// The built-in help articles, filled from the article groups in the other parts of this class.
/// </summary>
public partial class HelpDatabase
{
    public List<HelpArticle> Articles { get; } = [];

    public HelpDatabase()
    {
        AddSchematicEditorArticles(this);
        AddAdvancedArticles(this);
        AddExportArticles(this);
        AddHowToArticles(this);
        AddReferenceArticles(this);
    }
}
