namespace TorlaVo.AI.Ir.Repairs;

/// <summary>
/// A typed change to the design: its kind, the target it names (a net, a reference designator,
/// a connector or a rail-block instance), the new value, why it was made, and for rail-block
/// inserts the bound input voltage, output voltage and output current (null = block default).
/// </summary>
public sealed record DesignDelta(
    DesignDeltaKind Kind,
    string Target,
    string Value,
    string Rationale,
    double? VinV = null,
    double? VoutV = null,
    double? IoutA = null);

/// <summary>How applying one <see cref="DesignDelta"/> ended, with a message saying what happened.</summary>
public sealed record DeltaOutcome(DesignDelta Delta, bool Applied, string Detail);

/// <summary>The persisted delta sidecar: its schema version and the deltas, in order.</summary>
internal sealed record DesignDeltaFile(string SchemaVersion, IReadOnlyList<DesignDelta> Deltas);
