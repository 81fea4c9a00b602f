namespace TorlaVo.AI.Ir;

/// <summary>
/// The structural IR one circuit block builds: its parts with their pin-to-net maps, the
/// interfaces it exposes and the net each interface binds to. Callers flatten it into a
/// <see cref="BoardDesign"/>.
/// </summary>
public sealed class IrModule(string id, string title)
{
	/// <summary>Gets the id of the block that built the module.</summary>
	public string Id { get; } = id;

	/// <summary>Gets the human-readable title of the module.</summary>
	public string Title { get; } = title;

	/// <summary>Gets or sets the traits the module asks of its host.</summary>
	public ModuleTrait Traits { get; set; }

	/// <summary>Gets the module's parts, in build order.</summary>
	public List<IrPart> Parts { get; } = [];

	/// <summary>Gets the interfaces the module exposes.</summary>
	public List<IrInterface> Interfaces { get; } = [];

	/// <summary>Gets the net each interface (by name) binds to.</summary>
	public Dictionary<string, string> InterfaceNets { get; } = new(StringComparer.Ordinal);

	/// <summary>Gets the typed bus ports the module exposes.</summary>
	public List<BusInterface> BusInterfaces { get; } = [];
}

/// <summary>
/// One part of an <see cref="IrModule"/>: a reference prefix (numbered at flatten time), value,
/// symbol and footprint library ids, and the net each pin (by number or name) connects to.
/// </summary>
public sealed class IrPart(string referencePrefix, string value, string symbolLibId, string footprintLibId)
{
	/// <summary>Gets the reference prefix, e.g. "R" or "U".</summary>
	public string ReferencePrefix { get; } = referencePrefix;

	/// <summary>Gets the part value.</summary>
	public string Value { get; } = value;

	/// <summary>Gets the symbol library id ("Lib:Symbol").</summary>
	public string SymbolLibId { get; } = symbolLibId;

	/// <summary>Gets the footprint library id ("Lib:Footprint").</summary>
	public string FootprintLibId { get; } = footprintLibId;

	/// <summary>Gets the net each pin connects to.</summary>
	public Dictionary<string, string> PinNets { get; init; } = new(StringComparer.Ordinal);
}

/// <summary>An interface a module exposes, by name.</summary>
public abstract record IrInterface(string Name);

/// <summary>A single GPIO line.</summary>
public sealed record GpioInterface(string Name) : IrInterface(Name);

/// <summary>An I2C bus (SDA/SCL).</summary>
public sealed record I2CInterface(string Name) : IrInterface(Name);

/// <summary>A power rail at a voltage, with the current it can carry or needs.</summary>
public sealed record PowerInterface(string Name, double VoltageV, double CurrentA) : IrInterface(Name);

/// <summary>
/// A typed bus port: the interface name, the block's port name, the net it binds to and the
/// internal "{refPrefix}.{pin}" endpoint it maps to, when one is known.
/// </summary>
public sealed record BusInterface(string Name, string PortName, string Net, string? InternalRef);
