namespace TorlaVo.AI.Ir;

using TorlaVo.AI.Ir.Blocks;
using TorlaVo.AI.Ir.Synthesis.Packaging;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Padstack;

/// <summary>
/// Normalized schematic extracted from AI connection output.
/// </summary>
public sealed class BoardDesign
{
	/// <summary>
	/// Gets the optional design title reported by the model.
	/// </summary>
	public string? Title { get; set; }

	/// <summary>
	/// Gets extracted components.
	/// </summary>
	public List<DesignPart> Parts
	{
		// The list is created once and cannot be replaced, so callers add and remove parts in
		// place; references held elsewhere stay valid.
		get;
	} = [];

	/// <summary>
	/// Gets normalized net names.
	/// </summary>
	public HashSet<string> Nets
	{
		// Matching is ordinal and case-sensitive, so names differing only in case count as
		// distinct nets.
		get;
	} = new(StringComparer.Ordinal);

	/// <summary>
	/// Gets normalized power pin names discovered from typed connection-graph
	/// power pins and legacy circuit-plan pins. Never topology-derived.
	/// </summary>
	public List<string> PowerNets
	{
		get;
	} = [];

	/// <summary>
	/// Gets symbol library ids required by the design.
	/// </summary>
	public List<string> RequiredSymbolLibIds
	{
		get;
	} = [];

	/// <summary>
	/// Gets footprint library directory nicknames required by the design.
	/// Sorted case-insensitively at emit time so synthesized output is stable
	/// across runs.
	/// </summary>
	public List<string> RequiredFootprintNicknames
	{
		// Entries are kept in insertion order here; nothing in this list removes duplicates.
		get;
	} = [];

	/// <summary>
	/// Gets normalization and inference notes.
	/// </summary>
	public List<string> Notes
	{
		get;
	} = [];

	/// <summary>
	/// Gets block instances that the composer treats as the schematic's
	/// functional focus. Those instances are placed at the design's logical
	/// origin so the centerpiece (SoC, FPGA, transceiver, etc.) lands in the
	/// middle of the synthesized layout rather than dominating one corner of
	/// the expanded board.
	/// </summary>
	public HashSet<string> CenterpieceBlockInstances
	{
		// Ordinal matching means a block instance name must match DesignPart.BlockInstance
		// exactly, case included.
		get;
	} = new(StringComparer.Ordinal);

	/// <summary>
	/// Gets typed bus interfaces for placement clustering. The generic placer
	/// laces the face/child parts into one radial orbit so the high-fanout bus
	/// (RMII, QSPI, HDMI, differential pairs, …) is local on the board.
	/// </summary>
	public List<BusInterface> BusInterfaces
	{
		get;
	} = [];

	/// <summary>
	/// Gets connection-graph declared copper-zone membership overrides, keyed by
	/// net name. Consumed by <c>ConnectionGraphZoneMaterializer</c> to force a
	/// specific connection mode for a net that would otherwise default to
	/// whatever <see cref="ZoneConnection"/> the net role maps to.
	/// </summary>
	public Dictionary<string, ZoneConnection> ZoneConnectionOverrides
	{
		// Keys match ignoring case, unlike Nets, so an override written as "gnd" still applies to
		// net "GND"; adding both spellings keeps only the last value set through the indexer.
		get;
	} = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Gets per-part placement bias, keyed by reference designator. Produced by
	/// <c>BoardDesignRefiners.ApplyCentralIcPlacementBias</c> and consumed by the
	/// generic radial placer so that peripheral parts hang off the central IC's
	/// footprint on the side balance demands rather than landing where their
	/// expanded block instance happened to be placed.
	/// </summary>
	public Dictionary<string, Vector2L> PlacementBiases
	{
		// Reference designators match ignoring case here, while DesignPart.HiddenFields uses
		// ordinal keys.
		get;
	} = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Gets the deterministic package refinement evidence for parts whose fixed
	/// package was selected from a generated family. The bootstrap and repair
	/// phases both apply the recorded decision, so they cannot drift apart.
	/// </summary>
	public Dictionary<string, PackageDecision> PackageDecisions
	{
		// Keys compare ordinally, so a lookup must use the exact case under which the decision was
		// recorded.
		get;
	} = new(StringComparer.Ordinal);

	/// <summary>
	/// Gets manufacturing requirements implied by block role.
	/// </summary>
	public ManufacturingImplications? ManufacturingImplications { get; set; }

	/// <summary>
	/// Gets a value indicating whether undriven typed power inputs should receive
	/// explicit sources. Defaults to false.
	/// </summary>
	public bool SupplyUndrivenPowerInputs { get; set; }

	/// <summary>
	/// Gets a value indicating whether the design uses hand-authored board anchors.
	/// </summary>
	public bool UsesHandAuthoredBoardAnchors { get; set; }
}
