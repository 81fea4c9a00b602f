namespace TorlaVo.AI.Ir.Quality
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using TorlaVo.AI.Ir.Layout;
    using TorlaVo.AI.Models.Workflow;
    using TorlaVo.Core.Erc;
    using TorlaVo.Simulation;

    /// <summary>
    /// Derives machine expectations from the two typed artifacts the workflow
    /// already produces: the DesignSpec (machine Verification constraints) and
    /// the DesignIR (authored regulator parts + power-net naming convention).
    /// No natural-language parsing: the spec side relies on the semantic
    /// normalization boundary, the IR side on typed part/net evidence.
    /// </summary>
    public static class SimulationExpectationBuilder
    {
        private const string VerificationRequirementType = "verification";

        // Conservative role-derived DC tolerance, wide enough for loaded-rail
        // sag plus matching slack.
        private const double RoleDerivedRelativeTolerance = 0.05;

        // Canonical regulator output sink among a part's pins.  A part WITHOUT
        // a pin literally named "VOUT" is deliberately out of the role-derived
        // scope (no guessing at aliases).
        private const string OutputPinKey = "VOUT";

        // Only parts from the SPICE simulation symbol library qualify as
        // simulable drivers besides independent sources.
        private const string SpiceModelledSymbolPrefix = "Simulation_SPICE:";

        /// <summary>
        /// Extracts machine-checkable single-node DC expectations from a design
        /// spec's typed Verification constraints.
        /// </summary>
        /// <param name="spec">Typed design constraints.</param>
        public static IReadOnlyList<SimulationExpectation> FromSpec(DesignSpec spec)
        {
            ArgumentNullException.ThrowIfNull(spec);

            var expectations = new List<SimulationExpectation>();
            foreach (Requirement requirement in spec.AdditionalRequirements)
            {
                if (!string.Equals(
                        requirement.Type,
                        VerificationRequirementType,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                // Non-machine-checkable statements are dropped silently.
                if (SimulationExpectationParser.TryParse(
                        requirement.Description,
                        out SimulationExpectation expectation,
                        out string _))
                {
                    expectations.Add(expectation);
                }
            }

            return expectations;
        }

        /// <summary>
        /// Role-derived fallback: when the specification is silent, assert each
        /// independently simulated regulator output rail at its nominal voltage
        /// within a conservative ±5% tolerance.
        ///
        /// Scope is deliberately verifier-backed: a rail qualifies only when at
        /// least one simulable driver part ties to it.  No model → no check.
        /// A typed nominal is required — the name-convention table supplies it
        /// for named rails; unnamed rails stay unjudged.
        /// </summary>
        public static IReadOnlyList<SimulationExpectation> FromDesign(BoardDesign design)
        {
            ArgumentNullException.ThrowIfNull(design);

            // Keyed case-insensitively, so "+3V3" and "+3v3" count as one rail, and TryAdd keeps
            // the first expectation added.
            var expectations = new Dictionary<string, SimulationExpectation>(
                StringComparer.OrdinalIgnoreCase);

            // 1) Model-backed regulator outputs: the part's own VOUT names its
            //    (possibly fixed-voltage) output node.
            foreach (DesignPart part in design.Parts)
            {
                // Regulator outputs run first, so when a rail is both a regulator VOUT and a power
                // net, the regulator rationale is the one kept.
                if (!TryGetRegulatorOutputNet(part, out string outputNet)) continue;
                double? nominal = InferNominalOutputVoltage(part, outputNet);
                // A nominal without a simulable driver on the same net gives no expectation,
                // because there would be nothing in the simulation to check.
                if (!nominal.HasValue || !RailHasSimulableDriver(design, outputNet)) continue;
                expectations.TryAdd(
                    outputNet,
                    BuildNodeVoltageOp(
                        outputNet,
                        nominal.Value,
                        $"Role-derived: regulator '{part.BlockInstance}' ({part.RefDes}) output rail '{outputNet}' " +
                        $"nominal {nominal.Value.ToString("0.###", CultureInfo.InvariantCulture)} V +/-5%."));
            }

            // 2) Model-backed rails: a convention voltage alone (named
            //    alias) is not enough — no driver, nothing to simulate.
            foreach (string rail in design.PowerNets)
            {
                // Power nets go through the same voltage-from-name lookup as regulator outputs,
                // but there is no fixed-part fallback here.
                double? nominal = LayoutNets.RailVoltage(rail);
                if (!nominal.HasValue || !RailHasSimulableDriver(design, rail)) continue;
                expectations.TryAdd(
                    rail,
                    BuildNodeVoltageOp(
                        rail,
                        nominal.Value,
                        $"Role-derived: power rail '{rail}' nominal {nominal.Value.ToString("0.###", CultureInfo.InvariantCulture)} V +/-5%."));
            }

            // Order follows dictionary enumeration, which is not guaranteed to be insertion order.
            return expectations.Values.ToList();
        }

        private static bool RailHasSimulableDriver(BoardDesign design, string rail) =>
            design.Parts.Any(part =>
                IsSimulableDriverPart(part) &&
                part.PinNets.Values.Any(net => string.Equals(net, rail, StringComparison.OrdinalIgnoreCase)));

        private static bool IsSimulableDriverPart(DesignPart part)
        {
            string refDes = part.RefDes;
            // A refdes of the form I<digit> or V<digit> (any case) counts as an independent
            // source; "VR1" does not, because its second character is not a digit.
            if (refDes.Length >= 2 &&
                (char.ToUpperInvariant(refDes[0]) == 'I' || char.ToUpperInvariant(refDes[0]) == 'V') &&
                char.IsDigit(refDes[1]))
            {
                return true;
            }

            return part.SemanticSymbolLibId.StartsWith(
                SpiceModelledSymbolPrefix,
                StringComparison.OrdinalIgnoreCase);
        }

        private static readonly string[] s_regulatorSymbolPrefixes =
        {
            "Regulator_Linear:",
            "Regulator_Switching:",
        };

        private static readonly string[] s_regulatorRoleMarkers =
        {
            "LDO",
            "BUCK",
            "BOOST",
            "REGULATOR",
        };

        // Exact fixed-output part numbers with their known output voltage.
        private static readonly Dictionary<string, double> s_fixedOutputPartVoltages =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                { "AP2112K-3.3", 3.3 },
                { "AMS1117-3.3", 3.3 },
            };

        private static bool TryGetRegulatorOutputNet(DesignPart part, out string outputNet)
        {
            outputNet = string.Empty;
            // Any one signal makes a regulator: a regulator symbol library, or
            // LDO/BUCK/BOOST/REGULATOR appearing anywhere in the block instance or value,
            // case-insensitively.
            bool isRegulatorRole =
                Array.Exists(s_regulatorSymbolPrefixes, prefix =>
                    part.SemanticSymbolLibId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) ||
                Array.Exists(s_regulatorRoleMarkers, marker =>
                    part.BlockInstance.Contains(marker, StringComparison.OrdinalIgnoreCase)) ||
                Array.Exists(s_regulatorRoleMarkers, marker =>
                    part.Value.Contains(marker, StringComparison.OrdinalIgnoreCase));
            if (!isRegulatorRole) return false;

            // The pin lookup uses the pin map's own comparer, so whether "vout" matches depends on
            // how PinNets was built.
            if (!part.PinNets.TryGetValue(OutputPinKey, out string? net)) return false;
            outputNet = net;
            return true;
        }

        private static double? InferNominalOutputVoltage(DesignPart part, string outputNet)
        {
            // The net name is the typed evidence for BOTH an adjustable
            // regulator's programmed rail and a fixed part's physical rail.
            double? voltage = LayoutNets.RailVoltage(outputNet);
            // The rail name takes precedence, so an "AMS1117-3.3" on a net whose name encodes 5 V
            // is expected at 5 V.
            if (voltage.HasValue) return voltage;

            // The value is trimmed but otherwise has to match a table key exactly (ignoring case),
            // so "AMS1117-3.3 " matches and "AMS1117-3.30" does not.
            return s_fixedOutputPartVoltages.TryGetValue(part.Value.Trim(), out double v) ? v : null;
        }

        /// <summary>
        /// The id depends only on the node, so two expectations for the same rail would collide;
        /// the dictionary keying above keeps ids unique. With a floor of 0, a 3.3 V rail accepts
        /// 3.135 V to 3.465 V.
        /// </summary>
        private static SimulationExpectation BuildNodeVoltageOp(string node, double expectedValue, string rationale) =>
            new(
                Id: $"role-derived:{SimulationExpectationKind.NodeVoltageOp}:{node}",
                Kind: SimulationExpectationKind.NodeVoltageOp,
                Node: node,
                ReferenceNode: null,
                ExpectedValue: expectedValue,
                RelativeTolerance: RoleDerivedRelativeTolerance,
                AbsoluteTolerance: 0.0,
                AtTimeSeconds: null,
                Rationale: rationale);
    }
}
