namespace TorlaVo.AI.Ir;

/// <summary>
/// A single component extracted into a <see cref="BoardDesign"/>.
/// </summary>
public sealed class DesignPart
{
	/// <summary>
	/// Gets the reference designator.
	/// </summary>
	public required string RefDes { get; init; }

	/// <summary>
	/// Gets the component value.
	/// </summary>
	public required string Value { get; init; }

	/// <summary>
	/// Gets the symbol library id used in the emitted schematic.
	/// </summary>
	public required string SymbolLibId { get; init; }

	/// <summary>
	/// Gets the symbol library id the part originally came from, if it differs.
	/// </summary>
	public string? SourceSymbolLibId { get; init; }

	/// <summary>
	/// Gets the symbol library id that carries the part's meaning: the source id
	/// when present, otherwise <see cref="SymbolLibId"/>.
	/// </summary>
	public string SemanticSymbolLibId => SourceSymbolLibId ?? SymbolLibId;

	/// <summary>
	/// Gets the footprint library id.
	/// </summary>
	public required string FootprintLibId { get; init; }

	/// <summary>
	/// Gets or sets the block instance the part belongs to.
	/// </summary>
	public required string BlockInstance { get; set; }

	/// <summary>
	/// Gets or sets the decoupling owner binding, if any.
	/// </summary>
	public DecouplingOwnerBinding? DecouplingOwner { get; set; }

	/// <summary>
	/// Gets the optional part description.
	/// </summary>
	public string? Description { get; init; }

	/// <summary>
	/// Gets a value indicating whether the part is an anchor connector.
	/// </summary>
	public bool IsAnchorConnector { get; init; }

	/// <summary>
	/// Gets hidden symbol fields, keyed by field name.
	/// </summary>
	public Dictionary<string, string> HiddenFields { get; init; } = new(StringComparer.Ordinal);

	/// <summary>
	/// Gets the net attached to each pin, keyed by pin.
	/// </summary>
	public Dictionary<string, string> PinNets { get; init; } = new();
}
