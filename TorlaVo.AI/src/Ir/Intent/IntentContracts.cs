/*
 * Layout intent vocabulary: annotation kinds, flow directions and sheet roles. It also defines a
 * lookup from a signature to an optional block template, an author that plans layout against a
 * baseline sheet partition, and string tags recording where a plan came from.
 */
using TorlaVo.AI.Ir.Hierarchy;

namespace TorlaVo.AI.Ir.Intent;

public enum AnnotationKind
{
    Heading,
    Note,
    ConnectorPurpose,
    ConfigState,
}

public enum FlowDirection
{
    LeftToRight,
    TopToBottom,
}

internal interface IBlockTemplateStrategy
{
    /// <summary>
    /// The nullable return lets the strategy offer no template for a signature.
    /// </summary>
    BlockLayoutTemplate? TemplateFor(string signature);
}

public interface ILayoutIntentAuthor
{
    Task<LayoutIntentAuthorResult> AuthorAsync(
        BoardDesign design,
        IReadOnlyList<(string, IReadOnlyList<DesignPart>)> blocks,
        SheetPartition baseline,
        IReadOnlyList<string>? guardFindings = null,
        CancellationToken ct = default);
}

public static class PlanSources
{
    public const string Cache = "cache";
    public const string Author = "author";
    public const string None = "none";
    public const string EdgesGrafted = "author-edges-grafted";
    public const string Deterministic = "deterministic-floorplan";
}

public enum SheetRole
{
    Overview,
    Power,
    Mcu,
    ConnectorsIo,
    Interface,
    Analog,
}
