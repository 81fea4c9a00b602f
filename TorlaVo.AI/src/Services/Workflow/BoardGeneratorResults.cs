using TorlaVo.AI.Ir;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model;
using TorlaVo.Core.Power.Decoupling;
using TorlaVo.Core.Power.Selection;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// A board the generator wrote: its file, what it placed and netted, how many footprints the
/// written file parses back with, the board itself and the warnings on the way.
/// </summary>
public sealed class BoardGenerateResult
{
    public string BoardPath { get; init; } = string.Empty;
    public int FootprintsPlaced { get; init; }
    public int PadsNetted { get; init; }
    public int NetsCreated { get; init; }
    public int ReparsedFootprintCount { get; init; }
    public Board? Board { get; init; }
    public List<string> Warnings { get; } = [];
}

/// <summary>The GND stitching vias placed: beside SMD ground pads, along the perimeter, on the interior grid, and the pads with no free slot.</summary>
public sealed record GroundStitchingSummary(int PadVias, int PerimeterVias, int GridVias, int SkippedPads)
{
    public int TotalVias => PadVias + PerimeterVias + GridVias;
}

/// <summary>The demo design after power planning: the design, its decoupling plan, the library scanning its project, the regulators chosen and the warnings.</summary>
public sealed record DemoMaterializedDesign(
    BoardDesign Design,
    DecouplingPlan Plan,
    LibraryService Library,
    RegulatorSelectionReport Selection,
    IReadOnlyList<string> Warnings);
