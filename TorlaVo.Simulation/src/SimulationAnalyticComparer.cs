/*
 * Compares a simulated operating point with hand-calculator predictions for two small circuit
 * shapes and adds an Info or Warning finding for each match. AddFindings keeps the single-valued,
 * finite, non-time vectors as a map from node name to voltage. ParseDeck then turns the netlist
 * cards into ground-referenced sources, resistors, diodes and a count of element terminals per
 * node. For each source, the divider and diode searches walk outward from its supply node, require
 * the intermediate node to have exactly two terminals, and pass a predicted voltage to
 * AddComparison.
 */
using System.Globalization;
using TorlaVo.Core.Calculators;

namespace TorlaVo.Simulation;

/// <summary>
/// Low-tolerance calculator comparisons for the analog motifs that pedagogical
/// design checks use most: two-resistor dividers and a resistor-driven diode/LED.
/// Unsupported topologies are deliberately silent so we do not attach a formula
/// and volt tolerance to a circuit whose loading, divider source, or diode drive
/// cannot be justified confidently.
/// </summary>
internal static class SimulationAnalyticComparer
{
    /// <summary>
    /// Ground is matched by exact text, so only a node literally named "0" counts as ground.
    /// </summary>
    private const string GroundNode = "0";
    /// <summary>
    /// A node touched by exactly two element terminals carries nothing but the pair being checked,
    /// so no other branch loads or drives it; the diode search reuses the same limit.
    /// </summary>
    private const int DividerDegree = 2;
    private const double DefaultRelativeTolerance = 0.1;
    private const double DefaultAbsoluteVoltageTolerance = 0.1;

    internal static void AddFindings(
        IReadOnlyList<string> deck,
        IReadOnlyList<SimulationVector> vectors,
        SimulationCheckOptions options,
        List<SimulationFinding> findings)
    {
        ArgumentNullException.ThrowIfNull(deck);
        ArgumentNullException.ThrowIfNull(vectors);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(findings);

        // Only vectors with one value can serve as an operating point. Names that differ only in
        // case collapse to the first vector seen, and nodes are later looked up by their bare deck
        // name.
        var values = vectors
            .Where(vector => vector.Values.Count == 1
                && !vector.Name.Equals("time", StringComparison.OrdinalIgnoreCase)
                && double.IsFinite(vector.Values[0]))
            .GroupBy(vector => vector.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Values[0], StringComparer.OrdinalIgnoreCase);
        // Without any usable value there is nothing to compare, so the deck is not even parsed.
        if (values.Count == 0)
        {
            return;
        }

        var sources = new List<SourceCard>();
        var resistors = new List<ResistorCard>();
        var diodes = new List<DiodeCard>();
        var nodeDegree = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        ParseDeck(deck, sources, resistors, diodes, nodeDegree);

        // Keys name the motif, source, components and node, so a repeated card in the deck yields
        // the same key again and is reported only once.
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            AddDividerFindings(source, resistors, nodeDegree, values, options, findings, emitted);
            AddDiodeFindings(source, resistors, diodes, nodeDegree, values, options, findings, emitted);
        }
    }

    private static void AddDividerFindings(
        SourceCard source,
        List<ResistorCard> resistors,
        Dictionary<string, int> nodeDegree,
        Dictionary<string, double> operatingPoint,
        SimulationCheckOptions options,
        List<SimulationFinding> findings,
        HashSet<string> emitted)
    {
        // Each resistor touching the supply is tried as the upper leg, and its far end is the
        // candidate midpoint.
        foreach (var upper in resistors.Where(resistor => resistor.Connects(source.SupplyNode)))
        {
            var midpoint = upper.OtherNode(source.SupplyNode);
            // Midpoints that are ground, carry a third connection, or have no simulated value are
            // skipped.
            if (midpoint is null
                || midpoint == GroundNode
                || !nodeDegree.TryGetValue(midpoint, out var degree)
                || degree != DividerDegree
                || !operatingPoint.TryGetValue(midpoint, out var actual))
            {
                continue;
            }

            // The lower leg must join the midpoint to ground and have a different reference from
            // the upper leg, so a resistor is never paired with itself. Example: V1 at 10 V, R1=1k
            // to mid and R2=1k from mid to ground give the cited formula 10·1k/(1k+1k) = 5 V.
            foreach (var lower in resistors.Where(resistor =>
                !resistor.Reference.Equals(upper.Reference, StringComparison.OrdinalIgnoreCase)
                && resistor.Connects(midpoint)
                && resistor.Connects(GroundNode)))
            {
                var key = $"divider:{source.Reference}:{upper.Reference}:{lower.Reference}:{midpoint}";
                if (!emitted.Add(key))
                {
                    continue;
                }

                // MinimumLoadOhms=∞ tests the ideal no-load equation.  This is
                // the contract: do not double-count divider loading unless a
                // future explicit load/source-impedance check names that risk.
                var expected = SchematicCalculator.VoltageDivider(
                    source.Voltage,
                    upper.ResistanceOhms,
                    lower.ResistanceOhms,
                    double.PositiveInfinity);
                // The compared value is the calculator's output voltage, not a value recomputed
                // here.
                AddComparison(
                    motif: "resistor divider",
                    node: midpoint,
                    actual: actual,
                    expected: expected.OutputVoltage,
                    formula: $"Vout = Vin·R2/(R1+R2), {upper.Reference}={Fmt(upper.ResistanceOhms)} Ω, {lower.Reference}={Fmt(lower.ResistanceOhms)} Ω",
                    options,
                    findings);
            }
        }
    }

    private static void AddDiodeFindings(
        SourceCard source,
        List<ResistorCard> resistors,
        List<DiodeCard> diodes,
        Dictionary<string, int> nodeDegree,
        Dictionary<string, double> operatingPoint,
        SimulationCheckOptions options,
        List<SimulationFinding> findings,
        HashSet<string> emitted)
    {
        // This is the same walk as the divider search, but the node past the series resistor must
        // feed a diode's anode.
        foreach (var series in resistors.Where(candidate => candidate.Connects(source.SupplyNode)))
        {
            var diodeNode = series.OtherNode(source.SupplyNode);
            if (diodeNode is null
                || diodeNode == GroundNode
                || !nodeDegree.TryGetValue(diodeNode, out var degree)
                || degree != DividerDegree)
            {
                continue;
            }

            // Only a diode whose cathode is ground completes the chain; a reversed diode, or one
            // ending on another node, is ignored.
            foreach (var diode in diodes.Where(candidate =>
                candidate.Anode.Equals(diodeNode, StringComparison.OrdinalIgnoreCase)
                && candidate.Cathode == GroundNode))
            {
                if (!operatingPoint.TryGetValue(diodeNode, out var actual))
                {
                    continue;
                }

                var key = $"diode:{source.Reference}:{series.Reference}:{diode.Reference}:{diodeNode}";
                if (!emitted.Add(key))
                {
                    continue;
                }

                // The model name decides which configured forward voltage applies: any model
                // containing "LED", in any case, uses the LED value.
                var isLed = diode.Model.Contains("LED", StringComparison.OrdinalIgnoreCase);
                var forward = isLed ? options.AnalyticLedForwardVoltage : options.AnalyticDiodeForwardVoltage;
                // The chain is checked only if the source exceeds the forward drop, which also
                // keeps the predicted current positive. Negative sources and a negative or
                // non-finite forward voltage are skipped.
                if (!double.IsFinite(forward) || forward < 0 || source.Voltage <= forward)
                {
                    continue;
                }

                // The current handed to the calculator is (Vs−Vf)/R. Its returned resistance is
                // used only in the predicted-current text, as 1000·(Vs−Vf)/R in milliamps.
                var expected = SchematicCalculator.LedSeriesResistor(
                    source.Voltage,
                    forward,
                    (source.Voltage - forward) / series.ResistanceOhms);
                // The node is compared with the forward voltage itself, since a conducting diode
                // holds its anode near Vf whatever the resistor value.
                AddComparison(
                    motif: isLed ? "resistor/LED chain" : "resistor/diode chain",
                    node: diodeNode,
                    actual,
                    expected: forward,
                    formula: $"Vnode ≈ Vf and If = (Vs−Vf)/R, Vf={Fmt(forward)} V, {series.Reference}={Fmt(series.ResistanceOhms)} Ω, predicted If={Fmt(1000 * (source.Voltage - forward) / expected.ResistanceOhms)} mA",
                    options,
                    findings);
            }
        }
    }

    private static void AddComparison(
        string motif,
        string node,
        double actual,
        double expected,
        string formula,
        SimulationCheckOptions options,
        List<SimulationFinding> findings)
    {
        // A negative or non-finite configured tolerance falls back to the 10% and 0.1 V defaults;
        // zero is accepted as given.
        var relative = double.IsFinite(options.AnalyticRelativeTolerance)
            && options.AnalyticRelativeTolerance >= 0
            ? options.AnalyticRelativeTolerance
            : DefaultRelativeTolerance;
        var absolute = double.IsFinite(options.AnalyticAbsoluteToleranceVolts)
            && options.AnalyticAbsoluteToleranceVolts >= 0
            ? options.AnalyticAbsoluteToleranceVolts
            : DefaultAbsoluteVoltageTolerance;
        var delta = Math.Abs(actual - expected);
        // The larger of the two bounds wins, so small voltages are judged in volts and large ones
        // in percent. Example: expected 5 V and actual 5.3 V give allowed max(0.1, 0.5) = 0.5 V
        // and delta 0.3 V, so agreement at 6%.
        var allowed = Math.Max(absolute, Math.Abs(expected) * relative);
        // A near-zero prediction gives no meaningful percentage, so the report shows 0% when the
        // result is within the absolute bound and infinity otherwise.
        var percent = Math.Abs(expected) > 1e-12
            ? 100 * delta / Math.Abs(expected)
            : (delta <= absolute ? 0 : double.PositiveInfinity);
        var withinTolerance = delta <= allowed;
        var verdict = withinTolerance ? "agreement" : "divergence";
        // Agreement is reported as Info and divergence as Warning, with the formula and tolerance
        // included so the verdict can be checked by hand.
        findings.Add(new SimulationFinding(
            withinTolerance ? SimulationFindingSeverity.Info : SimulationFindingSeverity.Warning,
            $"Calculator {verdict}: {motif}",
                $"{node} = {Fmt(actual)} V (calculator predicts {Fmt(expected)} V from {motif}; {verdict} {Fmt(percent)}%). Formula: {formula}. " +
                $"Tolerance: max({Fmt(100 * relative)}%, {Fmt(absolute)} V)."));
        }


    private static void ParseDeck(
        IReadOnlyList<string> deck,
        List<SourceCard> sources,
        List<ResistorCard> resistors,
        List<DiodeCard> diodes,
        Dictionary<string, int> nodeDegree)
    {
        foreach (var raw in deck)
        {
            var card = raw.Trim();
            // Dot-commands and star comments are skipped; the remaining cards are split on spaces
            // into the name and its node tokens.
            if (card.Length == 0 || card.StartsWith('.') || card.StartsWith('*'))
            {
                continue;
            }

            var tokens = card.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Degrees are counted for every element card, including ones not parsed below, so
            // capacitors, transistors or unparsed resistors on a node still rule it out.
            AddNodeDegrees(tokens, nodeDegree);
            switch (char.ToUpperInvariant(tokens[0][0]))
            {
                case 'R':
                    // A resistor is kept only if its fourth token is a positive, finite value.
                    if (tokens.Length >= 4
                        && EmbeddedSpiceEngine.TryParseSpiceNumber(tokens[3], out var ohms)
                        && double.IsFinite(ohms)
                        && ohms > 0)
                    {
                        resistors.Add(new ResistorCard(tokens[0], tokens[1], tokens[2], ohms));
                    }

                    break;
                case 'V':
                    if (TryParseSource(tokens, out var source))
                    {
                        sources.Add(source!);
                    }

                    break;
                // Diode cards need a fourth token, which is taken as the model name.
                case 'D' when tokens.Length >= 4:
                    diodes.Add(new DiodeCard(tokens[0], tokens[1], tokens[2], tokens[3]));
                    break;
            }
        }
    }

    private static void AddNodeDegrees(string[] tokens, Dictionary<string, int> nodeDegree)
    {
        // The element letter sets how many tokens after the name are nodes. Subcircuit calls count
        // every token except the name and the last one, and unknown letters count none.
        var nodeCount = char.ToUpperInvariant(tokens[0][0]) switch
        {
            'R' or 'C' or 'L' or 'V' or 'I' or 'D' => 2,
            'Q' => 3,
            'M' => 4,
            'X' => Math.Max(0, tokens.Length - 2),
            _ => 0,
        };
        // The loop stops early on short cards, so a truncated card adds only the nodes it has.
        for (var index = 1; index <= nodeCount && index < tokens.Length; index++)
        {
            var node = tokens[index];
            nodeDegree[node] = nodeDegree.GetValueOrDefault(node) + 1;
        }
    }

    private static bool TryParseSource(string[] tokens, out SourceCard? source)
    {
        source = null;
        if (tokens.Length < 4)
        {
            return false;
        }

        // Sources accept both "V n+ n- value" and "V n+ n- DC value".
        var valueIndex = tokens[3].Equals("dc", StringComparison.OrdinalIgnoreCase) ? 4 : 3;
        if (valueIndex >= tokens.Length
            || !EmbeddedSpiceEngine.TryParseSpiceNumber(tokens[valueIndex], out var rawVoltage)
            || !double.IsFinite(rawVoltage))
        {
            return false;
        }

        // The stored voltage is that of the non-ground node relative to ground. Example: "V1 0 in
        // 5" stores node "in" at −5 V.
        if (tokens[2] == GroundNode && tokens[1] != GroundNode)
        {
            source = new SourceCard(tokens[0], tokens[1], rawVoltage);
            return true;
        }

        if (tokens[1] == GroundNode && tokens[2] != GroundNode)
        {
            source = new SourceCard(tokens[0], tokens[2], -rawVoltage);
            return true;
        }

        // Sources between two non-ground nodes, or with both ends grounded, give no single supply
        // node and are rejected.
        return false;
    }

    /// <summary>
    /// Invariant culture and G6 keep findings identical across locales, with up to six significant
    /// digits.
    /// </summary>
    private static string Fmt(double value)
        => value.ToString("G6", CultureInfo.InvariantCulture);

    /// <summary>
    /// Voltage is the supply node's potential relative to ground, already sign-adjusted by
    /// TryParseSource.
    /// </summary>
    private sealed record SourceCard(string Reference, string SupplyNode, double Voltage);
    private sealed record ResistorCard(string Reference, string FirstNode, string SecondNode, double ResistanceOhms)
    {
        public bool Connects(string node) =>
            FirstNode.Equals(node, StringComparison.OrdinalIgnoreCase)
            || SecondNode.Equals(node, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the node at the opposite end, or null if the given node is not on this resistor.
        /// </summary>
        public string? OtherNode(string node)
        {
            if (FirstNode.Equals(node, StringComparison.OrdinalIgnoreCase)) return SecondNode;
            if (SecondNode.Equals(node, StringComparison.OrdinalIgnoreCase)) return FirstNode;
            return null;
        }
    }
    /// <summary>
    /// Anode and cathode follow the deck's node order, and Model is the raw fourth token.
    /// </summary>
    private sealed record DiodeCard(string Reference, string Anode, string Cathode, string Model);
}
