namespace TorlaVo.Core.Help;

/// <summary>
/// The section a help article is listed under.
/// </summary>
public enum HelpCategory
{
    SchematicEditor,
    PcbEditor,
    Routing,
    ERC,
    DRC,
    Export,
    Git,
    AI,
    ThreeDViewer,
    HowTo,
    Reference
}
