// Stands in for the SpiceSharp library (no package registry here serves it): only the types and
// members that TorlaVo.Simulation calls, written from those callers.
using SpiceSharp.Components;
using SpiceSharp.Entities;
using SpiceSharp.Validation;

namespace SpiceSharp.Simulations;

/// <summary>
/// Modified nodal analysis of a flattened circuit: node voltages plus one branch current per
/// voltage source and inductor, solved by Newton iteration (junction voltages limited) with
/// source stepping as the fallback at the operating point.
/// </summary>
internal sealed class Solver
{
    private const double Gmin = 1e-12;
    private const double ThermalVoltage = 0.0258646; // kT/q at 300.15 K
    private const int OperatingPointIterations = 150;
    private const int TimePointIterations = 50;

    private readonly Dictionary<string, int> _nodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _nodeNames = [];
    private readonly List<Element> _elements = [];
    private readonly int _size;
    private double[] _x;
    private readonly double[,] _a;
    private readonly double[] _b;
    private double _step; // 0 at the operating point
    private double _sourceScale = 1;
    private bool _limited;

    public Solver(Circuit circuit)
    {
        Flatten(circuit, name => name == "0" ? -1 : Node(name), _ => null, string.Empty);

        var rules = new CircuitRules(_nodeNames.Count);
        var branches = 0;
        foreach (var element in _elements)
        {
            var n = element.Nodes;
            switch (element.Component)
            {
                case Resistor resistor when resistor.Value == 0:
                    throw new ValidationFailedException($"Resistor '{element.Name}' has zero resistance.");
                case Resistor:
                    rules.DcPath(n[0], n[1]);
                    break;
                case VoltageSource or Inductor:
                    rules.VoltageBranch(element.Name, n[0], n[1]);
                    element.Branch = _nodeNames.Count + branches++;
                    break;
                case Diode:
                    rules.DcPath(n[0], n[2]);
                    rules.DcPath(n[2], n[1]);
                    break;
                case BipolarJunctionTransistor:
                    rules.DcPath(n[1], n[0]);
                    rules.DcPath(n[1], n[2]);
                    break;
                case Mosfet1:
                    rules.DcPath(n[0], n[2]);
                    break;
            }
        }
        rules.Check(i => _nodeNames[i]);

        _size = _nodeNames.Count + branches;
        _x = new double[_size];
        _a = new double[_size, _size];
        _b = new double[_size];
    }

    public double Voltage(string node)
    {
        if (node == "0")
        {
            return 0;
        }
        return _nodes.TryGetValue(node, out var index)
            ? _x[index]
            : throw new ArgumentException($"The circuit has no node named '{node}'.");
    }

    public void SolveOperatingPoint()
    {
        _step = 0;
        // When plain Newton fails, SpiceSharp first tries Gmin stepping and then source stepping,
        // with configurable step counts; this stub skips Gmin stepping and always ramps the
        // sources in ten fixed steps of a tenth each.
        if (!Newton(OperatingPointIterations))
        {
            // Source stepping: ramp every source up from zero, each solution seeding the next.
            Array.Clear(_x);
            for (var k = 1; k <= 10; k++)
            {
                _sourceScale = k / 10.0;
                if (!Newton(OperatingPointIterations))
                {
                    _sourceScale = 1;
                    throw new InvalidOperationException("The operating point did not converge.");
                }
            }
            _sourceScale = 1;
        }

        foreach (var element in _elements)
        {
            element.PreviousVoltage = V(element.Nodes[0]) - V(element.Nodes[1]);
            element.PreviousCurrent = element.Component is Inductor ? _x[element.Branch] : 0;
        }
    }

    /// <summary>Advances by <paramref name="h"/>; on failure the last accepted state is kept.</summary>
    public bool TryStep(double h)
    {
        var accepted = (double[])_x.Clone();
        _step = h;
        if (!Newton(TimePointIterations))
        {
            _x = accepted;
            return false;
        }

        foreach (var element in _elements)
        {
            var voltage = V(element.Nodes[0]) - V(element.Nodes[1]);
            if (element.Component is Capacitor capacitor)
            {
                // Trapezoidal rule: i(n) = 2C/h (v(n) - v(n-1)) - i(n-1).
                element.PreviousCurrent = 2 * capacitor.Value / h * (voltage - element.PreviousVoltage) - element.PreviousCurrent;
            }
            else if (element.Component is Inductor)
            {
                element.PreviousCurrent = _x[element.Branch];
            }
            element.PreviousVoltage = voltage;
        }
        return true;
    }

    private int Node(string name)
    {
        if (!_nodes.TryGetValue(name, out var index))
        {
            index = _nodeNames.Count;
            _nodes[name] = index;
            _nodeNames.Add(name);
        }
        return index;
    }

    /// <summary>
    /// Adds the components of <paramref name="circuit"/>; a subcircuit instance adds its
    /// definition's components with its pins mapped onto the instance's nodes and every other node
    /// (but ground) renamed "instance/node". Models resolve in the innermost scope first.
    /// </summary>
    private void Flatten(Circuit circuit, Func<string, int> node, Func<string, IEntity?> outerLookup, string prefix)
    {
        IEntity? Lookup(string name) => circuit.TryGetEntity(name, out var entity) ? entity : outerLookup(name);

        foreach (var entity in circuit)
        {
            if (entity is Subcircuit instance)
            {
                var pins = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < instance.Nodes.Count; i++)
                {
                    pins[instance.Definition.Pins[i]] = node(instance.Nodes[i]);
                }
                var inner = prefix + instance.Name + "/";
                Flatten(
                    instance.Definition.Entities,
                    name => name == "0" ? -1 : pins.TryGetValue(name, out var pin) ? pin : Node(inner + name),
                    Lookup,
                    inner);
                continue;
            }
            if (entity is not Component component)
            {
                continue;
            }

            var name = prefix + component.Name;
            var nodes = component.Nodes.Select(node).ToList();
            Entity? model = null;
            if (component is Semiconductor semiconductor)
            {
                model = Lookup(semiconductor.Model) as Entity
                    ?? throw new ValidationFailedException($"'{name}' references model '{semiconductor.Model}', which is not defined.");
                var expected = component switch
                {
                    Diode => typeof(DiodeModel),
                    BipolarJunctionTransistor => typeof(BipolarJunctionTransistorModel),
                    _ => typeof(Mosfet1Model),
                };
                if (model.GetType() != expected)
                {
                    throw new ValidationFailedException($"'{name}' needs a {expected.Name}; '{model.Name}' is a {model.GetType().Name}.");
                }
                if (model is DiodeModel diodeModel)
                {
                    // The junction sits behind RS on an internal anode node.
                    nodes.Add(diodeModel["rs"] > 0 ? Node(name + "#anode") : nodes[0]);
                }
            }
            _elements.Add(new Element(name, component, nodes.ToArray(), model));
        }
    }

    private bool Newton(int maxIterations)
    {
        for (var iteration = 0; iteration < maxIterations; iteration++)
        {
            Array.Clear(_a);
            Array.Clear(_b);
            _limited = false;
            foreach (var element in _elements)
            {
                Load(element);
            }

            var next = Solve();
            var converged = iteration > 0 && !_limited;
            for (var i = 0; i < _size; i++)
            {
                if (!double.IsFinite(next[i]))
                {
                    return false;
                }
                // SPICE's defaults are a relative tolerance of 1e-3, 1e-6 V for node voltages and
                // 1e-12 A for currents; this stub accepts branch currents within 1e-9 A, a looser
                // test than SpiceSharp's default.
                var tolerance = 1e-3 * Math.Max(Math.Abs(next[i]), Math.Abs(_x[i])) + (i < _nodeNames.Count ? 1e-6 : 1e-9);
                converged &= Math.Abs(next[i] - _x[i]) <= tolerance;
            }
            _x = next;
            if (converged)
            {
                return true;
            }
        }
        return false;
    }

    private void Load(Element element)
    {
        var n = element.Nodes;
        switch (element.Component)
        {
            case Resistor resistor:
                Conductance(n[0], n[1], 1 / resistor.Value);
                break;
            // Only capacitors and inductors store energy in this stub's transient; SpiceSharp's
            // diode, bipolar and MOSFET models also carry junction and gate capacitances, which
            // are absent here.
            case Capacitor capacitor when _step > 0:
                var geq = 2 * capacitor.Value / _step;
                Conductance(n[0], n[1], geq);
                Current(n[0], n[1], -(geq * element.PreviousVoltage + element.PreviousCurrent));
                break;
            case Inductor inductor:
                BranchVoltage(element, 0);
                if (_step > 0)
                {
                    // Trapezoidal rule: v(n) + v(n-1) = 2L/h (i(n) - i(n-1)).
                    var req = 2 * inductor.Value / _step;
                    _a[element.Branch, element.Branch] -= req;
                    _b[element.Branch] -= req * element.PreviousCurrent + element.PreviousVoltage;
                }
                break;
            case VoltageSource source:
                BranchVoltage(element, source.Value * _sourceScale);
                break;
            case CurrentSource source:
                Current(n[0], n[1], source.Value * _sourceScale);
                break;
            case Diode:
                LoadDiode(element, (DiodeModel)element.Model!);
                break;
            case BipolarJunctionTransistor:
                LoadBjt(element, (BipolarJunctionTransistorModel)element.Model!);
                break;
            case Mosfet1:
                LoadMosfet(element, (Mosfet1Model)element.Model!);
                break;
        }
    }

    private void LoadDiode(Element element, DiodeModel model)
    {
        // SpiceSharp's diode can also model reverse breakdown and junction charge; this stub's
        // diode is only the Shockley law with RS and Gmin, so it carries no breakdown current and
        // stores no charge in a transient.
        int anode = element.Nodes[0], cathode = element.Nodes[1], junction = element.Nodes[2];
        if (junction != anode)
        {
            Conductance(anode, junction, 1 / model["rs"]);
        }
        var nvt = model["n"] * ThermalVoltage;
        var saturation = model["is"];
        var vd = LimitJunction(V(junction) - V(cathode), ref element.State[0], nvt, saturation);
        var e = Math.Exp(vd / nvt);
        var id = saturation * (e - 1) + Gmin * vd;
        var gd = saturation * e / nvt + Gmin;
        Conductance(junction, cathode, gd);
        Current(junction, cathode, id - gd * vd);
    }

    /// <summary>Ebers-Moll transport model; currents as functions of Vbe and Vbc.</summary>
    private void LoadBjt(Element element, BipolarJunctionTransistorModel model)
    {
        // SpiceSharp's bipolar transistor is the Gummel-Poon model with terminal resistances; this
        // stub uses plain Ebers-Moll and never reads the substrate node in Nodes[3].
        int c = element.Nodes[0], b = element.Nodes[1], e = element.Nodes[2];
        var p = model.IsPnp ? -1.0 : 1.0;
        var saturation = model["is"];
        double bf = model["bf"], br = model["br"];
        double vtf = model["nf"] * ThermalVoltage, vtr = model["nr"] * ThermalVoltage;
        var vbe = LimitJunction(p * (V(b) - V(e)), ref element.State[0], vtf, saturation);
        var vbc = LimitJunction(p * (V(b) - V(c)), ref element.State[1], vtr, saturation);
        double ef = Math.Exp(vbe / vtf), er = Math.Exp(vbc / vtr);
        double forward = saturation * (ef - 1), gForward = saturation * ef / vtf;
        double reverse = saturation * (er - 1), gReverse = saturation * er / vtr;

        double ic = forward - reverse - reverse / br, icBe = gForward, icBc = -gReverse - gReverse / br;
        double ib = forward / bf + reverse / br, ibBe = gForward / bf, ibBc = gReverse / br;
        var constantC = p * (ic - icBe * vbe - icBc * vbc);
        var constantB = p * (ib - ibBe * vbe - ibBc * vbc);
        Terminal(c, constantC, [(b, icBe + icBc), (c, -icBc), (e, -icBe)]);
        Terminal(b, constantB, [(b, ibBe + ibBc), (c, -ibBc), (e, -ibBe)]);
        Terminal(e, -constantC - constantB,
            [(b, -(icBe + icBc + ibBe + ibBc)), (c, icBc + ibBc), (e, icBe + ibBe)]);
        Conductance(b, e, Gmin);
        Conductance(b, c, Gmin);
    }

    /// <summary>Shichman-Hodges square law; drain and source swap roles when Vds is negative.</summary>
    private void LoadMosfet(Element element, Mosfet1Model model)
    {
        // SpiceSharp's level-1 MOSFET applies the body effect through the bulk node, scales KP by
        // W/L and adds bulk junctions; here the bulk node in Nodes[3] is never read and KP is used
        // as it stands.
        int d = element.Nodes[0], g = element.Nodes[1], s = element.Nodes[2];
        var p = model.IsPmos ? -1.0 : 1.0;
        var vgs = LimitStep(p * (V(g) - V(s)), ref element.State[0]);
        var vds = LimitStep(p * (V(d) - V(s)), ref element.State[1]);
        var von = p * model["vto"];
        double kp = model["kp"], lambda = model["lambda"];
        double f, fg, fd;
        if (vds >= 0)
        {
            (f, fg, fd) = Channel(vgs - von, vds, kp, lambda);
        }
        else
        {
            var (reverse, gm, gds) = Channel(vgs - vds - von, -vds, kp, lambda);
            (f, fg, fd) = (-reverse, -gm, gm + gds);
        }
        var constant = p * (f - fg * vgs - fd * vds);
        Terminal(d, constant, [(g, fg), (d, fd), (s, -(fg + fd))]);
        Terminal(s, -constant, [(g, -fg), (d, -fd), (s, fg + fd)]);
        Conductance(d, s, Gmin);
    }

    private static (double Id, double Gm, double Gds) Channel(double overdrive, double vds, double kp, double lambda)
    {
        if (overdrive <= 0)
        {
            return (0, 0, 0);
        }
        var modulation = 1 + lambda * vds;
        if (vds < overdrive)
        {
            var linear = kp * (overdrive * vds - vds * vds / 2);
            return (linear * modulation, kp * vds * modulation, kp * (overdrive - vds) * modulation + linear * lambda);
        }
        var saturated = kp / 2 * overdrive * overdrive;
        return (saturated * modulation, kp * overdrive * modulation, saturated * lambda);
    }

    /// <summary>SPICE's pn-junction limiting: large forward steps are taken logarithmically.</summary>
    private double LimitJunction(double value, ref double previous, double vt, double saturation)
    {
        var critical = vt * Math.Log(vt / (Math.Sqrt(2) * saturation));
        if (value > critical && Math.Abs(value - previous) > 2 * vt)
        {
            if (previous > 0)
            {
                var arg = 1 + (value - previous) / vt;
                value = arg > 0 ? previous + vt * Math.Log(arg) : critical;
            }
            else
            {
                value = vt * Math.Log(value / vt);
            }
            _limited = true;
        }
        previous = value;
        return value;
    }

    private double LimitStep(double value, ref double previous)
    {
        // SPICE limits MOSFET gate and drain voltage changes with its fetlim and limvds rules;
        // this stub instead clamps each change to 2 V per Newton iteration and marks the iteration
        // as limited.
        const double maxStep = 2;
        if (Math.Abs(value - previous) > maxStep)
        {
            value = previous + Math.Sign(value - previous) * maxStep;
            _limited = true;
        }
        previous = value;
        return value;
    }

    private double V(int node) => node < 0 ? 0 : _x[node];

    private void Add(int row, int column, double value)
    {
        if (row >= 0 && column >= 0)
        {
            _a[row, column] += value;
        }
    }

    private void Conductance(int a, int b, double g)
    {
        Add(a, a, g);
        Add(b, b, g);
        Add(a, b, -g);
        Add(b, a, -g);
    }

    /// <summary>A current <paramref name="i"/> flowing from node a through the element to node b.</summary>
    private void Current(int a, int b, double i)
    {
        if (a >= 0) _b[a] -= i;
        if (b >= 0) _b[b] += i;
    }

    /// <summary>V(a) - V(b) = value, the branch current flowing from a through the element to b.</summary>
    private void BranchVoltage(Element element, double value)
    {
        int a = element.Nodes[0], b = element.Nodes[1], k = element.Branch;
        Add(a, k, 1);
        Add(b, k, -1);
        Add(k, a, 1);
        Add(k, b, -1);
        _b[k] += value;
    }

    /// <summary>Linearised current into a device terminal: constant + Σ g·V(node).</summary>
    private void Terminal(int node, double constant, ReadOnlySpan<(int Node, double G)> terms)
    {
        if (node < 0)
        {
            return;
        }
        _b[node] -= constant;
        foreach (var (column, g) in terms)
        {
            Add(node, column, g);
        }
    }

    /// <summary>Gaussian elimination with partial pivoting on the loaded system.</summary>
    private double[] Solve()
    {
        // SpiceSharp solves a sparse matrix with its own LU factoriser; this stub eliminates the
        // dense _a and _b, which Newton clears and reloads on every iteration.
        var n = _size;
        for (var col = 0; col < n; col++)
        {
            var pivot = col;
            for (var row = col + 1; row < n; row++)
            {
                if (Math.Abs(_a[row, col]) > Math.Abs(_a[pivot, col]))
                {
                    pivot = row;
                }
            }
            if (Math.Abs(_a[pivot, col]) < 1e-300)
            {
                throw new InvalidOperationException(
                    $"The circuit matrix is singular at {(col < _nodeNames.Count ? $"node '{_nodeNames[col]}'" : "a source branch")}.");
            }
            if (pivot != col)
            {
                for (var k = 0; k < n; k++)
                {
                    (_a[col, k], _a[pivot, k]) = (_a[pivot, k], _a[col, k]);
                }
                (_b[col], _b[pivot]) = (_b[pivot], _b[col]);
            }
            for (var row = col + 1; row < n; row++)
            {
                var factor = _a[row, col] / _a[col, col];
                if (factor == 0)
                {
                    continue;
                }
                for (var k = col; k < n; k++)
                {
                    _a[row, k] -= factor * _a[col, k];
                }
                _b[row] -= factor * _b[col];
            }
        }

        var x = new double[n];
        for (var row = n - 1; row >= 0; row--)
        {
            var sum = _b[row];
            for (var k = row + 1; k < n; k++)
            {
                sum -= _a[row, k] * x[k];
            }
            x[row] = sum / _a[row, row];
        }
        return x;
    }

    private sealed class Element(string name, Component component, int[] nodes, Entity? model)
    {
        public string Name { get; } = name;
        public Component Component { get; } = component;
        public int[] Nodes { get; } = nodes;
        public Entity? Model { get; } = model;
        public int Branch { get; set; } = -1;

        /// <summary>The junction voltages used at the last iteration (for limiting).</summary>
        public double[] State { get; } = new double[2];

        public double PreviousVoltage { get; set; }
        public double PreviousCurrent { get; set; }
    }
}
