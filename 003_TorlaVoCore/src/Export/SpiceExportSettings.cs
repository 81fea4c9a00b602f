namespace TorlaVo.Core.Export;

/// <summary>Options of <see cref="SpiceNetlistExporter.Generate"/>.</summary>
public sealed class SpiceExportSettings
{
    /// <summary>The deck's title, written as its first (comment) line.</summary>
    public string Title { get; set; } = "KiCad schematic";

    /// <summary>When true, each card is preceded by a comment naming the symbol it comes from.</summary>
    public bool IncludeComments { get; set; } = true;

    /// <summary>
    /// When true, the KiCad simulation fields of a symbol (<c>Sim.Device</c>, <c>Sim.Name</c>,
    /// <c>Sim.Pins</c>, <c>Sim.Enable</c> and their legacy <c>Spice_*</c> forms) choose its
    /// card, model name and pin order, and can leave it out.
    /// </summary>
    public bool HonorKicadSpiceFields { get; set; } = true;

    /// <summary>References (as written on the symbol, or with the card letter in front) left out of the deck.</summary>
    public HashSet<string> ExcludeReferences { get; } = new(StringComparer.Ordinal);
}
