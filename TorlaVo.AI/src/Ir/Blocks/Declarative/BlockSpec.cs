namespace TorlaVo.AI.Ir.Blocks.Declarative;

/// <summary>
/// A declarative circuit block: parameters with defaults, ports (gpio, rail, bus), parts whose
/// pins name net tokens (<c>$gnd</c>, <c>$vcc</c>, <c>$rail:NAME</c>, <c>port:NAME</c>,
/// <c>local:NAME</c>, <c>nc</c>), and a layout hint. Frozen once built: a
/// <see cref="DeclarativeCircuitBlock"/> holds it by reference.
/// </summary>
public sealed record BlockSpec
{
    /// <summary>Gets the schema version the spec was written in.</summary>
    public string SchemaVersion { get; init; } = "1";

    /// <summary>Gets the block id.</summary>
    public required string Id { get; init; }

    /// <summary>Gets the block title.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Gets the block description.</summary>
    public string? Description { get; init; }

    /// <summary>Gets where the spec came from (authored, corpus, hand-written).</summary>
    public string? Provenance { get; init; }

    /// <summary>Gets the numeric parameters part values may refer to.</summary>
    public IReadOnlyList<BlockSpecParameter> Parameters { get; init; } = [];

    /// <summary>Gets the ports the block exposes.</summary>
    public IReadOnlyList<BlockSpecPort> Ports { get; init; } = [];

    /// <summary>Gets the block's parts.</summary>
    public IReadOnlyList<BlockSpecPart> Parts { get; init; } = [];

    /// <summary>Gets the layout strategy the block asks for, if any.</summary>
    public string? LayoutHint { get; init; }
}

/// <summary>A named numeric parameter and its default value.</summary>
public sealed record BlockSpecParameter(string Name, double Default);

/// <summary>Which way a port's signal or power flows.</summary>
public enum BlockPortDirection
{
    Input,
    Output,
    Bidirectional,
    Power,
}

/// <summary>A port: its name, kind (<see cref="PortKind"/>), direction and, for rails, voltage.</summary>
public sealed record BlockSpecPort(string Name, string Kind)
{
    /// <summary>Gets the port's direction.</summary>
    public BlockPortDirection Direction { get; init; } = BlockPortDirection.Bidirectional;

    /// <summary>Gets the rail voltage, for rail and power ports.</summary>
    public double? VoltageV { get; init; }
}

/// <summary>
/// A part: reference prefix, value (a literal or an expression over the parameters), the symbol
/// query and the library id used when the query resolves nothing, footprint, and the net token
/// of each pin.
/// </summary>
public sealed record BlockSpecPart
{
    /// <summary>Gets the reference prefix, e.g. "R".</summary>
    public required string RefPrefix { get; init; }

    /// <summary>Gets the value or value expression.</summary>
    public required string Value { get; init; }

    /// <summary>Gets the free-text symbol query, if any.</summary>
    public string? SymbolQuery { get; init; }

    /// <summary>Gets the symbol library id used when the query finds nothing.</summary>
    public required string FallbackSymbolLibId { get; init; }

    /// <summary>Gets the footprint library id.</summary>
    public string FootprintLibId { get; init; } = string.Empty;

    /// <summary>Gets the net token of each pin.</summary>
    public IReadOnlyDictionary<string, string> PinNets { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
}

/// <summary>
/// What the acceptance gate found for one block: whether it passed, ERC counts, the DQA score and
/// threshold, the fixture schematic, failures, connectivity, protected-readability evidence and
/// advisory findings.
/// </summary>
public sealed record BlockGateReport(
    string BlockId,
    bool Passed,
    int ErcErrorCount,
    int ErcWarningCount,
    double DqaOverallScore,
    double DqaThreshold,
    string? SchematicPath,
    IReadOnlyList<string> Failures,
    bool ConnectivityConsistent,
    BlockProtectedReadabilityState ProtectedReadability = BlockProtectedReadabilityState.Unknown,
    string? ProtectedReadabilityRuleSet = null,
    string? ProtectedReadabilityOracleVersion = null,
    int ProtectedReadabilityViolationCount = 0,
    IReadOnlyList<string>? AdvisoryFindings = null);
