using System.Collections.Generic;
using System.Linq;
using TorlaVo.AI.Ir.Specification;

namespace TorlaVo.AI.Ir.Blocks.Declarative
{
    /// <summary>
    /// An <see cref="ICircuitBlock"/> realized from a declarative <see cref="BlockSpec"/>
    /// rather than hand-written C#. Its <see cref="Build"/> emits the structural IR into a
    /// <em>fresh</em> <see cref="IrModule"/> that the caller then merges — exactly the contract
    /// the imperative blocks meet.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Net binding: <c>"$gnd"</c> resolves to the module's resolved ground net
    /// (<see cref="BlockInputs.GroundNet"/>) — shared, never label-scoped, so it rejoins the rest
    /// of the design; every other token resolves under the instance label exactly as the imperative
    /// blocks' net names do (a <c>gpio</c> port → the caller's net or <c>{label}_{name}</c>; a
    /// <c>rail</c> port → the global power net; a <c>bus</c> port → <c>{label}_{name}</c> plus the
    /// topology's internal pin binding).
    /// </para>
    /// </remarks>
    public sealed class DeclarativeCircuitBlock : ICircuitBlock
    {
        /// <summary>
        /// Held by reference and never copied, so the spec must stay frozen after construction for
        /// repeated builds to agree.
        /// </summary>
        private readonly BlockSpec _spec;

        /// <summary>
        /// Used only by AuthoredSupplyVoltageV when a spec declares neither supplyVoltageV nor
        /// vinV.
        /// </summary>
        private const double DefaultSupplyVoltageV = 5.0;

        public DeclarativeCircuitBlock(BlockSpec spec)
        {
            _spec = spec;
        }

        public string Id => _spec.Id;

        /// <summary>The frozen declarative spec this block shells — the immutable, composable artifact.</summary>
        public BlockSpec Spec => _spec;

        /// <summary>
        /// Each call returns a new module and never mutates the spec, so one block can be built
        /// under several instance labels.
        /// </summary>
        public IrModule Build(BlockInputs inputs)
        {
            var label = inputs.InstanceLabel;

            // ---- parameters (declared bindings + defaults) ----
            var env = new Dictionary<string, double>();
            // A later parameter with a duplicate name overwrites the earlier one in env, so the
            // last declaration wins.
            foreach (var p in _spec.Parameters)
                env[p.Name] = BindParameter(p, inputs);

            // The first gpio port resolves to the caller's net; every other port token is label-scoped.
            // A spec with no gpio port simply never produces one.
            string? firstGpioPort = _spec.Ports.FirstOrDefault(p => p.Kind == "gpio")?.Name;

            // Supply rails this block itself declares, keyed by port name -> its global net
            // (BlockNets.PowerNetName(voltage)). A part's pin whose net is "$rail:<name>" resolves here.
            var railNets = new Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var port in _spec.Ports)
            {
                // A rail port without a voltage never enters railNets, so a "$rail:" token naming
                // it throws and the port emits no interface.
                if (port.Kind == "rail" && port.VoltageV is { } railVoltage)
                    railNets[port.Name] = BlockNets.PowerNetName(railVoltage);
            }

            var module = new IrModule(_spec.Id, _spec.Title);

            // ---- parts ----
            foreach (var p in _spec.Parts)
            {
                // Only expression values are evaluated against env; literal values such as part
                // numbers pass through unchanged.
                string value = BlockExpr.IsExpression(p.Value)
                    ? BlockExpr.Evaluate(p.Value, env)
                    : p.Value;

                var part = new IrPart(p.RefPrefix, value, p.FallbackSymbolLibId, p.FootprintLibId);
                foreach (var (pin, rawNet) in p.PinNets)
                {
                    // Throws on an unknown token or an undeclared rail, so one bad pin fails the
                    // whole build instead of leaving a dangling net.
                    var net = ResolveNetToken(rawNet, label, inputs, firstGpioPort, railNets);
                    // Skipping "nc" leaves the pin absent from PinNets rather than mapped to an
                    // empty net name.
                    if (net is not null)                       // null = deliberately not wired
                        part.PinNets[pin] = net;
                }
                module.Parts.Add(part);
            }

            // ---- ports ----
            foreach (var p in _spec.Ports)
            {
                // For example label "U3" and port "SDA" give the interface name "U3_SDA", the same
                // name the scoped net gets.
                var ifaceName = label + "_" + p.Name;
                switch (p.Kind)
                {
                    case "gpio":
                    {
                        // Goes through the same resolver as part pins, so the interface net
                        // matches the net the parts were wired to.
                        var net = ResolveNetToken("port:" + p.Name, label, inputs, firstGpioPort, railNets)
                                  ?? throw new System.InvalidOperationException(
                                      $"Unresolvable net for gpio port '{p.Name}'.");
                        module.Interfaces.Add(new GpioInterface(ifaceName));
                        module.InterfaceNets[ifaceName] = net;
                        break;
                    }
                    case "rail":
                    {
                        // Power nets are global, so a power port binds to the same net name
                        // instantiation wires to a board supply.
                        if (railNets.TryGetValue(p.Name, out var rail))
                        {
                            // The null-forgiving access holds because railNets only contains ports
                            // whose VoltageV has a value.
                            module.Interfaces.Add(new PowerInterface(ifaceName, p.VoltageV!.Value, 0.0));
                            module.InterfaceNets[ifaceName] = rail;
                        }
                        break;
                    }
                    case "bus":
                    {
                        // For the first gpio port this may be the caller's SignalNet; otherwise it
                        // is the label-scoped name.
                        var busNet = ResolveNetToken("port:" + p.Name, label, inputs, firstGpioPort, railNets)
                                     ?? throw new System.InvalidOperationException(
                                         $"Unresolvable net for bus port '{p.Name}'.");
                        // May be null when no part pin references the port; the interface is still
                        // added.
                        string? internalRef = FindBusPinRef(_spec.Parts, p.Name);
                        module.BusInterfaces.Add(new BusInterface(ifaceName, p.Name, busNet, internalRef));
                        break;
                    }
                }
            }

            return module;
        }

        // ---------------- parameter binding ----------------

        // Only supplyVoltageV / vinV and ioutA are caller-drivable; any other parameter takes its
        // declared default.
        private static double BindParameter(BlockSpecParameter p, BlockInputs inputs) => p.Name switch
        {
            "supplyVoltageV" or "vinV" => inputs.SupplyVoltageV,
            "ioutA" when inputs.OutputCurrentA is { } iout => iout,
            _ => p.Default
        };

        /// <summary>
        /// The supply voltage a declarative package was <em>authored</em> at — its
        /// <c>supplyVoltageV</c> (or, on a fixed-output spec, <c>vinV</c>) parameter default.
        /// Falls back to 5 V when no such parameter is declared.
        /// </summary>
        public static double AuthoredSupplyVoltageV(BlockSpec spec)
        {
            System.ArgumentNullException.ThrowIfNull(spec);
            // supplyVoltageV takes precedence over vinV when a spec declares both.
            var parameter = spec.Parameters.FirstOrDefault(static p => p.Name == "supplyVoltageV")
                            ?? spec.Parameters.FirstOrDefault(static p => p.Name == "vinV");
            // With neither parameter declared this returns 5.0, so a 3.3 V spec without them would
            // report 5 V.
            return parameter?.Default ?? DefaultSupplyVoltageV;
        }

        /// <summary>
        /// The output voltage a <strong>fixed-output</strong> spec was authored at — its
        /// <c>voutV</c> parameter default — or <c>null</c> when the spec declares no such
        /// parameter. Pairs with <see cref="AuthoredSupplyVoltageV"/>.
        /// </summary>
        public static double? AuthoredOutputVoltageV(BlockSpec spec)
        {
            System.ArgumentNullException.ThrowIfNull(spec);
            // Null rather than a default, so callers can tell an adjustable spec from a fixed one.
            return spec.Parameters.FirstOrDefault(static p => p.Name == "voutV")?.Default;
        }

        // ---------------- net-token resolution ----------------

        private static string? ResolveNetToken(string token, string label, BlockInputs inputs,
            string? firstGpioPort, Dictionary<string, string> railNets) => token switch
        {
            "$gnd" => inputs.GroundNet,
            "$vcc" => BlockNets.PowerNetName(inputs.SupplyVoltageV),
            "nc" => null,
            _ when token.StartsWith("port:", System.StringComparison.Ordinal) =>
                token["port:".Length..] is var portName && portName == firstGpioPort
                    ? (inputs.SignalNet ?? (label + "_" + portName))   // caller net, else scoped
                    : label + "_" + portName,
            _ when token.StartsWith("$rail:", System.StringComparison.Ordinal) =>
                token["$rail:".Length..] is var railName &&
                railNets.TryGetValue(railName, out var net)
                    ? net
                    : throw new System.InvalidOperationException(
                        $"Net token '{token}' references '{railName}', which is not a declared " +
                        "rail port with a voltage."),
            _ when token.StartsWith("local:", System.StringComparison.Ordinal) =>
                label + "_" + token["local:".Length..],
            _ => throw new System.InvalidOperationException($"Unknown net token '{token}'.")
        };

        /// <summary>
        /// The internal "{refPrefix}.{pin}" endpoint an interface port maps to — the part pin the
        /// bus exposes.
        /// </summary>
        private static string? FindBusPinRef(IReadOnlyList<BlockSpecPart> parts, string portName)
        {
            // Matches the raw spec token, not the resolved net, so it works before any label is
            // applied.
            string token = "port:" + portName;
            foreach (var p in parts)
                foreach (var (pin, net) in p.PinNets)
                    if (net == token)
                        return p.RefPrefix + "." + pin;
            // Only the first matching part pin is returned, in part and pin-map order.
            return null;
        }
    }
}
