// Stands in for the SpiceSharp library (no package registry here serves it): only the types and
// members that TorlaVo.Simulation calls, written from those callers.
namespace SpiceSharp.Simulations;

/// <summary>
/// An analysis of a <see cref="Circuit"/>. <see cref="Run"/> sets the circuit up (subcircuits
/// flattened, rules checked) and yields an event code each time a solution can be exported; only
/// codes that share a bit with the mask are yielded.
/// </summary>
public abstract class Simulation
{
    private Solver? _solver;

    protected Simulation(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
    }

    public string Name { get; }

    public IEnumerable<int> Run(Circuit circuit, int mask = -1)
    {
        ArgumentNullException.ThrowIfNull(circuit);
        _solver = new Solver(circuit);
        foreach (var code in Execute(_solver))
        {
            if ((code & mask) != 0)
            {
                yield return code;
            }
        }
    }

    private protected abstract IEnumerable<int> Execute(Solver solver);

    internal double Voltage(string node) =>
        (_solver ?? throw new InvalidOperationException($"Simulation '{Name}' has not been run.")).Voltage(node);
}

/// <summary>DC operating point: capacitors open, inductors shorted; one export event.</summary>
public sealed class OP(string name) : Simulation(name)
{
    public const int ExportOperatingPoint = 0x1;

    private protected override IEnumerable<int> Execute(Solver solver)
    {
        solver.SolveOperatingPoint();
        yield return ExportOperatingPoint;
    }
}

/// <summary>
/// Time-domain analysis from the operating point at t = 0 to <see cref="Final"/>, trapezoidal
/// integration in steps of <see cref="Step"/> (cut down where Newton fails to converge); one
/// export event per accepted time point, t = 0 included.
/// </summary>
public sealed class Transient : Simulation
{
    public const int ExportTimePoint = 0x2;

    public Transient(string name, double step, double final)
        : base(name)
    {
        if (!(step > 0) || !(final > 0) || !double.IsFinite(step) || !double.IsFinite(final))
        {
            throw new ArgumentException("The transient step and final time must be finite and positive.");
        }
        Step = step;
        Final = final;
    }

    public double Step { get; }

    public double Final { get; }

    /// <summary>The time of the point last exported.</summary>
    public double Time { get; private set; }

    private protected override IEnumerable<int> Execute(Solver solver)
    {
        solver.SolveOperatingPoint();
        Time = 0;
        yield return ExportTimePoint;
        while (Final - Time > Step * 1e-9)
        {
            var h = Math.Min(Step, Final - Time);
            while (!solver.TryStep(h))
            {
                h /= 4;
                if (h < Step * 1e-6)
                {
                    throw new InvalidOperationException($"The transient did not converge at t = {Time:G4} s (timestep too small).");
                }
            }
            Time += h;
            yield return ExportTimePoint;
        }
    }
}

/// <summary>The voltage of a node relative to a reference node, read from the current solution.</summary>
public sealed class RealVoltageExport(Simulation simulation, string node, string reference = "0")
{
    public double Value => simulation.Voltage(node) - simulation.Voltage(reference);
}
