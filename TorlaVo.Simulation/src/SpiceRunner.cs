namespace TorlaVo.Simulation;

/// <summary>The result of a SPICE analysis run.</summary>
public sealed class SpiceRunResult
{
    /// <summary>
    /// Private so a result can only come from the three factories below, which keep
    /// EngineAvailable, Succeeded and Error in one of three fixed combinations.
    /// </summary>
    private SpiceRunResult()
    {
    }

    /// <summary>Everything produced falls into one of these three buckets.</summary>
    internal static SpiceRunResult Unavailable(string reason) => new()
    {
        EngineAvailable = false,
        Succeeded = false,
        Error = reason,
    };

    /// <summary>
    /// The engine ran but did not succeed; Vectors stays empty and Output keeps the raw text
    /// alongside Error.
    /// </summary>
    internal static SpiceRunResult Failed(string reason, string[] output) => new()
    {
        EngineAvailable = true,
        Succeeded = false,
        Error = reason,
        Output = output,
    };

    /// <summary>
    /// Error stays null here. Vectors is the passed list itself, so later changes to it show
    /// through.
    /// </summary>
    internal static SpiceRunResult Success(List<SimulationVector> vectors, string[] output) => new()
    {
        EngineAvailable = true,
        Succeeded = true,
        Vectors = vectors,
        Output = output,
    };

    /// <summary>
    /// False when no simulation engine is wired up.
    /// </summary>
    public bool EngineAvailable { get; private init; }

    /// <summary>True when an engine ran and converged.</summary>
    public bool Succeeded { get; private init; }

    /// <summary>
    /// One vector per variable recorded: <c>V(out)</c>, <c>I(R1)</c>, <c>time</c>, <c>freq</c>.
    /// </summary>
    public IReadOnlyList<SimulationVector> Vectors { get; private init; } = Array.Empty<SimulationVector>();

    /// <summary>Raw text output from the run.</summary>
    public IReadOnlyList<string> Output { get; private init; } = Array.Empty<string>();

    /// <summary>Populated when <see cref="EngineAvailable"/> is false or the run failed.</summary>
    public string? Error { get; private init; }
}

/// <summary>
/// The name of a stub device and the lines of its definition.
/// </summary>
public sealed record SpiceStub(
    string Name,
    IReadOnlyList<string> DefinitionLines);

public sealed record SpiceStubPin(
    string Number,
    string Name,
    string Net,
    SpiceStubPinRole Role);

/// <summary>
/// ValueOrModelHint may be null; the other strings are required.
/// </summary>
public sealed record SpiceStubRequest(
    string Reference,
    IReadOnlyList<SpiceStubPin> Pins,
    string? ValueOrModelHint,
    string LibId,
    string GroundNet,
    string SupplyRailNet);
