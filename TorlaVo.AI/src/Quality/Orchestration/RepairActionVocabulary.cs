namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// What the repair actions mean to the loop: which ones append a design delta (and so are
/// scored one by one), and how each action encodes its target — the table the planner and the
/// specialists are shown so their targets parse in <see cref="RepairActionExecutor"/>.
/// </summary>
public static class RepairActionVocabulary
{
    /// <summary>The TARGET/REGION ENCODINGS table of the prompts, one action a line.</summary>
    public const string TargetEncodingHelp = """
        TARGET/REGION ENCODINGS:
        - RegenerateSchematic: "" (empty)
        - RegenerateBoard: "" (empty)
        - RerouteNets: comma-separated board net names, e.g. "SDA,SCL"
        - AddDecoupling: the IC reference designator, e.g. "U3"
        - InsertBlock: "blockId@connectorRef", e.g. "usb_esd@J1"
        - SetZoneConnection: "net:thermal" or "net:solid", e.g. "GND:thermal"
        - BiasPlacement: "ref:dxMm x dyMm", e.g. "C4:1.5x-0.5"
        - AdjustBoardSize: "WxH" in mm, e.g. "50x40"
        - ReportOnly: "" (put the rationale in notes)
        """;

    /// <summary>
    /// The small targeted repairs that append one delta to the design's delta store (then one
    /// regeneration applies them all): AddDecoupling, InsertBlock, SetZoneConnection, BiasPlacement.
    /// </summary>
    public static bool IsDeltaAppendAction(RepairAction action)
        => action is RepairAction.AddDecoupling
            or RepairAction.InsertBlock
            or RepairAction.SetZoneConnection
            or RepairAction.BiasPlacement;
}
