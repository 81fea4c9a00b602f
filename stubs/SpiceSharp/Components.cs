// Stands in for the SpiceSharp library (no package registry here serves it): only the types and
// members that TorlaVo.Simulation calls, written from those callers.
using SpiceSharp.Entities;

namespace SpiceSharp.Components;

/// <summary>An entity wired to circuit nodes; ground is node "0".</summary>
public abstract class Component : Entity
{
    protected Component(string name, params string[] nodes)
        : base(name)
    {
        foreach (var node in nodes)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(node);
        }
        Nodes = nodes;
    }

    public IReadOnlyList<string> Nodes { get; }
}

/// <summary>A two-terminal component carrying one value (ohms, farads, henries, volts, amperes).</summary>
public abstract class TwoTerminal : Component
{
    protected TwoTerminal(string name, string positive, string negative, double value)
        : base(name, positive, negative)
    {
        Value = value;
    }

    public double Value { get; }
}

public sealed class Resistor(string name, string a, string b, double resistance) : TwoTerminal(name, a, b, resistance);

/// <summary>Open at the operating point, integrated in a transient.</summary>
public sealed class Capacitor(string name, string a, string b, double capacitance) : TwoTerminal(name, a, b, capacitance);

/// <summary>Shorted at the operating point, integrated in a transient.</summary>
public sealed class Inductor(string name, string a, string b, double inductance) : TwoTerminal(name, a, b, inductance);

/// <summary>A DC voltage source: V(pos) − V(neg) = value.</summary>
public sealed class VoltageSource(string name, string pos, string neg, double dc) : TwoTerminal(name, pos, neg, dc);

/// <summary>A DC current source: the current flows from pos through the source to neg.</summary>
public sealed class CurrentSource(string name, string pos, string neg, double dc) : TwoTerminal(name, pos, neg, dc);

/// <summary>A semiconductor whose behaviour comes from a model entity named <see cref="Model"/>.</summary>
public abstract class Semiconductor : Component
{
    protected Semiconductor(string name, string model, params string[] nodes)
        : base(name, nodes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(model);
        Model = model;
    }

    public string Model { get; }
}

public sealed class Diode(string name, string anode, string cathode, string model)
    : Semiconductor(name, model, anode, cathode);

/// <summary>Nodes collector, base, emitter, substrate (the substrate carries no current here).</summary>
public sealed class BipolarJunctionTransistor(string name, string collector, string baseNode, string emitter, string substrate, string model)
    : Semiconductor(name, model, collector, baseNode, emitter, substrate);

/// <summary>Level-1 (Shichman-Hodges) MOSFET; nodes drain, gate, source, bulk (no body effect).</summary>
public sealed class Mosfet1(string name, string drain, string gate, string source, string bulk, string model)
    : Semiconductor(name, model, drain, gate, source, bulk);

/// <summary>Shockley diode: IS (saturation current), N (emission coefficient), RS (series ohms).</summary>
public sealed class DiodeModel : Entity
{
    public DiodeModel(string name)
        : base(name)
    {
        Define("is", 1e-14);
        Define("n", 1);
        Define("rs", 0);
    }
}

/// <summary>
/// Ebers-Moll transistor: IS, BF, BR, NF, NR; NPN unless the flag <c>pnp</c> is set (or
/// <c>npn</c> cleared).
/// </summary>
public sealed class BipolarJunctionTransistorModel : Entity
{
    public BipolarJunctionTransistorModel(string name)
        : base(name)
    {
        Define("is", 1e-16);
        Define("bf", 100);
        Define("br", 1);
        Define("nf", 1);
        Define("nr", 1);
    }

    internal bool IsPnp { get; private set; }

    public override bool TrySetParameter(string name, bool value)
    {
        if (string.Equals(name, "npn", StringComparison.OrdinalIgnoreCase))
        {
            IsPnp = !value;
            return true;
        }
        if (string.Equals(name, "pnp", StringComparison.OrdinalIgnoreCase))
        {
            IsPnp = value;
            return true;
        }
        return false;
    }
}

/// <summary>
/// Level-1 MOSFET: VTO (threshold), KP (transconductance, W/L = 1), LAMBDA (channel-length
/// modulation); NMOS unless the flag <c>pmos</c> is set (or <c>nmos</c> cleared).
/// </summary>
public sealed class Mosfet1Model : Entity
{
    public Mosfet1Model(string name)
        : base(name)
    {
        Define("vto", 0);
        Define("kp", 2e-5);
        Define("lambda", 0);
    }

    internal bool IsPmos { get; private set; }

    public override bool TrySetParameter(string name, bool value)
    {
        if (string.Equals(name, "nmos", StringComparison.OrdinalIgnoreCase))
        {
            IsPmos = !value;
            return true;
        }
        if (string.Equals(name, "pmos", StringComparison.OrdinalIgnoreCase))
        {
            IsPmos = value;
            return true;
        }
        return false;
    }
}

/// <summary>A reusable circuit with external pins, placed by <see cref="Subcircuit"/> instances.</summary>
public interface ISubcircuitDefinition
{
    IReadOnlyList<string> Pins { get; }

    Circuit Entities { get; }
}

public sealed class SubcircuitDefinition : ISubcircuitDefinition
{
    public SubcircuitDefinition(Circuit entities, params string[] pins)
    {
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(pins);
        Entities = entities;
        Pins = pins;
    }

    public IReadOnlyList<string> Pins { get; }

    public Circuit Entities { get; }
}

/// <summary>
/// An instance of a definition: its pins connect positionally to <see cref="Component.Nodes"/>;
/// its other nodes are private to the instance, except ground.
/// </summary>
public sealed class Subcircuit : Component
{
    public Subcircuit(string name, ISubcircuitDefinition definition, params string[] nodes)
        : base(name, nodes)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (nodes.Length != definition.Pins.Count)
        {
            throw new ArgumentException(
                $"Subcircuit '{name}' connects {nodes.Length} node(s) to a definition with {definition.Pins.Count} pin(s).");
        }
        Definition = definition;
    }

    public ISubcircuitDefinition Definition { get; }
}
