/*
 * Turns a list of SPICE deck lines into a SpiceSharp circuit, runs an operating-point and/or
 * transient analysis on it in-process, and returns node-voltage vectors with a bounded log tail.
 * Run drives the flow. ParsedDeck.Parse first lifts every .subckt body out in a pre-pass, parsing
 * each body recursively into its own circuit. It then applies directives in deck order while
 * buffering component cards, and builds those cards only after every .model is known. The parser
 * holds the entities, the node list in first-seen order and the first error, which stops parsing
 * and becomes a failed result. Warnings and notes from every stage go to one shared output list.
 */
using System.Globalization;
using SpiceSharp;
using SpiceSharp.Components;
using SpiceSharp.Entities;
using SpiceSharp.Simulations;
using SpiceSharp.Validation;
using Transient = SpiceSharp.Simulations.Transient;

namespace TorlaVo.Simulation;

/// <summary>
/// In-process SPICE engine. Translates the bounded deck subset that
/// <see cref="PcbDeckGenerator"/> emits — R/C/L/D/Q/M/V/I cards, optional
/// operating-point or transient control directives, <c>.model</c> definitions, <c>.subckt</c>
/// /<c>.ends</c> definitions with <c>X</c> instances, and <c>*</c> comments — into
/// a native SpiceSharp circuit that runs entirely inside the host process.
/// </summary>
public static class EmbeddedSpiceEngine
{
    /// <summary>Hard cap on <c>.tran</c> sample points, regardless of host capacity.</summary>
    public const int MaxTransientSamples = 100_000;

    /// <summary>
    /// Passed as the second argument to both analyses' Run enumerations; the loops below read the
    /// exports once for each item an enumeration yields.
    /// </summary>
    private const int AnalysisCheckEvery = 65_535;

    /// <summary>
    /// Run one complete analysis. <paramref name="deckLines"/> is the deck
    /// produced by <see cref="PcbDeckGenerator"/>; its <c>.op</c>/<c>.tran</c>
    /// directives select the analyses that run. Never returns
    /// <c>null</c>; every fault is a structured outcome.
    /// </summary>
    public static SpiceRunResult Run(IReadOnlyList<string> deckLines, int maxOutputLines = 200)
    {
        // A null deck throws instead of becoming a failed result, because it happens before the
        // try block.
        ArgumentNullException.ThrowIfNull(deckLines);

        // Shared log for parser warnings, analysis summaries and the caught error; only its last
        // maxOutputLines entries are returned.
        var output = new List<string>();
        try
        {
            // Parse reports deck problems through Error instead of throwing, so a malformed deck
            // fails here before any SpiceSharp object is built.
            var parsed = ParsedDeck.Parse(deckLines, output);
            if (parsed.Error is { } parseError)
            {
                return SpiceRunResult.Failed(parseError, Tail(output, maxOutputLines));
            }

            // Entities already include the model entities and Subcircuit instances that the parser
            // added next to the cards using them.
            var circuit = new Circuit(parsed.Entities);
            var vectors = new List<SimulationVector>();

            // With neither .op nor .tran in the deck, no analysis runs and Success is returned
            // with an empty vector list.
            if (parsed.WantOperatingPoint)
            {
                vectors.AddRange(RunOperatingPoint(circuit, parsed.Nodes));
                output.Add($"op: solved {parsed.Nodes.Count} node voltage(s).");
            }
            if (parsed.Transient is { } transient)
            {
                // The transient results are merged last, so where a name is shared the transient
                // series replaces the one-sample operating-point vector.
                vectors = MergeTransient(vectors, RunTransient(circuit, parsed.Nodes, transient));
                output.Add($"tran: step {Fmt(transient.Step)} stop {Fmt(transient.Stop)}.");
            }

            return SpiceRunResult.Success(vectors, Tail(output, maxOutputLines));
        }
        catch (Exception caught) when (caught is not OperationCanceledException)
        {
            // Any exception from circuit construction, validation or simulation, except
            // cancellation (which the filter lets through), becomes a failed result, so callers
            // handle one error path.
            output.Add($"error: {caught.Message}");
            return SpiceRunResult.Failed(
                $"The embedded SPICE engine rejected the circuit: {caught.Message}",
                Tail(output, maxOutputLines));
        }
    }

    /// <summary>DC operating point: every node voltage at one solution.</summary>
    private static List<SimulationVector> RunOperatingPoint(Circuit circuit, List<string> nodes)
    {
        var operatingPoint = new OP("op");
        // Each export measures a node's voltage against ground "0" and must be created before Run
        // so that it binds to this simulation.
        var exports = nodes
            .Select(node => new RealVoltageExport(operatingPoint, node, "0"))
            .ToList();

        // Stays all zeros if the enumeration yields nothing.
        var values = new double[nodes.Count];
        // Every yielded point overwrites the values, so the last solution the enumeration reports
        // is the one returned.
        foreach (var _ in operatingPoint.Run(circuit, AnalysisCheckEvery))
        {
            for (var i = 0; i < exports.Count; i++)
            {
                values[i] = exports[i].Value;
            }
        }

        // The result has one single-sample vector per node, in the order given by Nodes.
        return nodes
            .Select((node, i) => new SimulationVector(node, [values[i]]))
            .ToList();
    }

    /// <summary>Bounded time-domain sweep with one sample retained per accepted step.</summary>
    private static List<SimulationVector> RunTransient(Circuit circuit, List<string> nodes, TransientRequest request)
    {
        // Step and Stop reach here only after ApplyDirective checked that both are finite, 0 <
        // Step < Stop, and that the sample count fits the cap.
        var transient = new Transient("tran", request.Step, request.Stop);
        var exports = nodes
            .Select(node => new RealVoltageExport(transient, node, "0"))
            .ToList();

        var times = new List<double>();
        // series[i] runs parallel to nodes[i], and every list grows in step with times.
        var series = nodes.Select(_ => new List<double>()).ToList();
        foreach (var _ in transient.Run(circuit, AnalysisCheckEvery))
        {
            // The check comes before the append and the break ends the enumeration, so at most
            // MaxTransientSamples points are kept even if the solver takes more steps than
            // Stop/Step predicts.
            if (times.Count >= MaxTransientSamples)
            {
                break;
            }
            // The simulated time of the point just yielded, so the samples follow the solver's
            // accepted time points and not a fixed grid.
            times.Add(transient.Time);
            for (var i = 0; i < exports.Count; i++)
            {
                series[i].Add(exports[i].Value);
            }
        }

        // "time" comes first, and every node vector has the same length as it.
        var result = new List<SimulationVector> { new("time", times) };
        result.AddRange(nodes.Select((node, i) => new SimulationVector(node, series[i])));
        return result;
    }

    /// <summary>
    /// Combine analysis results into one vector set, letting a later analysis win
    /// a name collision, so <c>.op</c> followed by <c>.tran</c> in one deck
    /// does not silently discard the operating point.
    /// </summary>
    private static List<SimulationVector> MergeTransient(
        List<SimulationVector> existing,
        List<SimulationVector> transient)
    {
        // Names compare case-insensitively, just as Node does when it registers nodes, so a
        // case-only difference cannot produce two vectors.
        var byName = new Dictionary<string, SimulationVector>(StringComparer.OrdinalIgnoreCase);
        foreach (var vector in existing)
        {
            byName[vector.Name] = vector;
        }

        foreach (var vector in transient)
        {
            byName[vector.Name] = vector;
        }

        return byName.Values.ToList();
    }

    /// <summary>
    /// Parses SPICE engineering notation (<c>2.2k</c>, <c>100n</c>,
    /// <c>3.3meg</c>, <c>1e-12</c>) culture-invariantly.
    /// </summary>
    public static bool TryParseSpiceNumber(string text, out double value)
    {
        // On every false return the out value stays 0.
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var span = text.Trim();
        var index = 0;
        var sawDigit = false;
        // Scans the longest numeric prefix. Digits, signs and dots are accepted, and e/E only
        // after a digit and before a digit or sign. For example, in "1e-12" the whole text is
        // taken, but in "3.3meg" the scan stops at 'm'. Misplaced signs such as "1-2" pass the
        // scan but fail the double.TryParse below.
        while (index < span.Length
            && (char.IsAsciiDigit(span[index])
                || span[index] is '+' or '-' or '.'
                || ((span[index] == 'e' || span[index] == 'E') && sawDigit
                    && index + 1 < span.Length
                    && (char.IsAsciiDigit(span[index + 1]) || span[index + 1] is '+' or '-'))))
        {
            if (char.IsAsciiDigit(span[index]))
            {
                sawDigit = true;
            }
            index++;
        }

        // sawDigit rejects prefixes such as "." or "-" alone, and invariant culture keeps "." as
        // the decimal point whatever the host locale is.
        if (!sawDigit || !double.TryParse(
                span[..index], NumberStyles.Float, CultureInfo.InvariantCulture, out var mantissa))
        {
            return false;
        }

        // Everything after the number is the scale suffix. For example, "2.2k" becomes 2.2 × 1e3 =
        // 2200, and "100nF" becomes 100 × 1e-9 = 1e-7 because only the suffix's first letter
        // counts.
        var suffix = span[index..].Trim();
        value = mantissa * SuffixScale(suffix);
        return true;
    }

    private static double SuffixScale(string suffix)
    {
        if (suffix.Length == 0)
        {
            return 1.0;
        }
        // "meg" must be tested before the single-letter switch, otherwise its 'm' would give
        // milli: "3.3meg" is 3.3e6, while "3.3m" is 0.0033.
        if (suffix.StartsWith("meg", StringComparison.OrdinalIgnoreCase))
        {
            return 1e6;
        }
        // Only the first letter matters, case-insensitively, and any unrecognized suffix scales by
        // 1. So "5V" parses as 5 and the call still succeeds.
        return char.ToLowerInvariant(suffix[0]) switch
        {
            't' => 1e12,
            'g' => 1e9,
            'k' => 1e3,
            'm' => 1e-3,
            'u' => 1e-6,
            'n' => 1e-9,
            'p' => 1e-12,
            'f' => 1e-15,
            _ => 1.0,
        };
    }

    /// <summary>
    /// Four significant digits, invariant culture, used only for the transient summary line; for
    /// example, 0.001 prints as "0.001".
    /// </summary>
    private static string Fmt(double value) =>
        value.ToString("G4", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps the last max lines, and a max below 1 is treated as 1. For example, 250 lines with max
    /// 200 skip the first 50, and max 0 keeps only the final line.
    /// </summary>
    private static string[] Tail(List<string> lines, int max) =>
        lines.Skip(Math.Max(0, lines.Count - Math.Max(1, max))).ToArray();

    /// <summary>
    /// Built only by ApplyDirective, after both values pass validation.
    /// </summary>
    private sealed record TransientRequest(double Step, double Stop);

    /// <summary>
    /// Parser state for one deck or one subcircuit body. Each recursive Parse call gets a fresh
    /// instance, so models, nodes and definitions do not leak between a body and the main deck.
    /// </summary>
    private sealed class ParsedDeck
    {
        /// <summary>
        /// Latest .model definition per name, fully filled before any component is built.
        /// </summary>
        private readonly Dictionary<string, ModelDefinition> _modelDefs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Model names whose entity has already been added, so each name yields exactly one model
        /// entity.
        /// </summary>
        private readonly HashSet<string> _createdModels = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Seeded with ground, so "0" is never added to Nodes and never exported.
        /// </summary>
        private readonly HashSet<string> _seenNodes = new(StringComparer.OrdinalIgnoreCase) { "0" };
        /// <summary>
        /// Filled by the pre-pass and looked up by X cards; because definitions are collected
        /// first, an instance may appear before its .subckt.
        /// </summary>
        private readonly Dictionary<string, ISubcircuitDefinition> _subcircuitDefinitions = new(StringComparer.OrdinalIgnoreCase);

        public List<IEntity> Entities { get; } = [];
        /// <summary>
        /// Non-ground nodes in order of first appearance on component cards; this order fixes the
        /// order of the output vectors.
        /// </summary>
        public List<string> Nodes { get; } = [];
        public bool WantOperatingPoint { get; private set; }
        public TransientRequest? Transient { get; private set; }
        /// <summary>
        /// First fatal problem; once set, parsing stops and the caller treats the deck as failed.
        /// </summary>
        public string? Error { get; private set; }

        public static ParsedDeck Parse(IReadOnlyList<string> deckLines, List<string> output)
        {
            var parsed = new ParsedDeck();
            // On a structural .subckt error the returned parser already carries Error.
            if (!parsed.ExtractSubcircuitDefinitions(deckLines, output, out var mainLines))
            {
                return parsed;
            }

            // Components are buffered until every directive is known, so model
            // references resolve regardless of card order.
            var componentTokens = new List<string[]>();
            foreach (var rawLine in mainLines)
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith('*'))
                {
                    continue;
                }

                // Tokens are split on single spaces only, with empty entries dropped, so tokens[0]
                // is never empty.
                var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (line.StartsWith('.'))
                {
                    // Directives apply immediately in deck order, so a later .tran or a same-named
                    // .model replaces an earlier one.
                    parsed.ApplyDirective(tokens, output);
                }
                else
                {
                    componentTokens.Add(tokens);
                }
                if (parsed.Error is not null)
                {
                    return parsed;
                }
            }

            // Components are built in deck order, which fixes both entity order and node order.
            foreach (var tokens in componentTokens)
            {
                parsed.AddComponent(tokens, output);
                if (parsed.Error is not null)
                {
                    return parsed;
                }
            }

            // A deck holding only directives and comments fails; this also applies to each
            // subcircuit body parsed recursively.
            if (componentTokens.Count == 0)
            {
                parsed.Error = "The deck contains no component cards.";
            }
            return parsed;
        }

        /// <summary>
        /// Routes <c>.model</c> directives and the analysis requests
        /// (<c>.op</c>/<c>.tran</c>) to their handlers. A later <c>.model</c>
        /// with the same name replaces the earlier definition.
        /// </summary>
        private void ApplyDirective(string[] tokens, List<string> output)
        {
            switch (tokens[0].ToLowerInvariant())
            {
                case ".op":
                    WantOperatingPoint = true;
                    break;
                case ".tran":
                    // Example: step 1n, stop 1u gives ceil(1000) + 1 = 1001 points and is
                    // accepted, while step 1n, stop 1m gives 1,000,001 and is rejected. A rejected
                    // .tran only logs a warning and leaves any earlier accepted request in place.
                    if (tokens.Length >= 3
                        && TryParseSpiceNumber(tokens[1], out var step)
                        && TryParseSpiceNumber(tokens[2], out var stop)
                        && double.IsFinite(step) && double.IsFinite(stop)
                        && step > 0
                        && stop > step
                        && Math.Ceiling(stop / step) + 1 <= MaxTransientSamples)
                    {
                        Transient = new TransientRequest(step, stop);
                    }
                    else
                    {
                        output.Add(
                            $"warning: .tran arguments '{string.Join(' ', tokens.Skip(1))}' rejected — " +
                            $"step and stop must be finite with 0 < step < stop and at most {MaxTransientSamples} sample points including t=0.");
                    }
                    break;
                case ".model":
                    // A .model with fewer than three tokens is dropped without a message.
                    if (tokens.Length >= 3)
                    {
                        // Rejoined with single spaces, so ".model D1 D (Is=1e-14 N=1.8)" gives
                        // rest "D (Is=1e-14 N=1.8)".
                        var rest = string.Join(' ', tokens.Skip(2));
                        _modelDefs[tokens[1]] = ParseModelDefinition(rest, tokens[1], output);
                    }
                    break;
                case ".end":
                case ".title":
                    break;
                default:
                    // Unknown directives are only warnings and are not fatal, unlike unknown
                    // component kinds.
                    output.Add($"warning: directive '{tokens[0]}' is not supported by the embedded engine and was ignored.");
                    break;
            }
        }

        /// <summary>
        /// Builds one component from a generator card, accumulating it
        /// into <see cref="Entities"/> rather than returning it: semiconductor
        /// cards also contribute their model entity. Called only after all
        /// directives are collected so model references resolve
        /// regardless of where the <c>.model</c> card sits in the deck.
        /// </summary>
        private void AddComponent(string[] tokens, List<string> output)
        {
            // The element kind is the first letter of the card name, case-insensitively; for
            // example, "r12" is a resistor.
            var kind = char.ToUpperInvariant(tokens[0][0]);
            switch (kind)
            {
                case 'R':
                    AddTwoTerminal(tokens, (name, a, b, value) => new Resistor(name, a, b, value));
                    break;
                case 'C':
                    AddTwoTerminal(tokens, (name, a, b, value) => new Capacitor(name, a, b, value));
                    break;
                case 'L':
                    AddTwoTerminal(tokens, (name, a, b, value) => new Inductor(name, a, b, value));
                    break;
                case 'D':
                    AddDiode(tokens, output);
                    break;
                case 'Q':
                    AddBjt(tokens, output);
                    break;
                case 'M':
                    AddMosfet(tokens, output);
                    break;
                case 'V':
                    AddSource(tokens, output, (name, p, m, dc) => new VoltageSource(name, p, m, dc));
                    break;
                case 'I':
                    AddSource(tokens, output, (name, p, m, dc) => new CurrentSource(name, p, m, dc));
                    break;
                case 'X':
                    AddSubcircuitInstance(tokens);
                    break;
                default:
                    // Setting Error here stops Parse after this card.
                    Error = $"Component card '{tokens[0]}' uses an element kind the embedded engine does not support.";
                    break;
            }
        }

        private void AddTwoTerminal(string[] tokens, Func<string, string, string, double, IEntity> factory)
        {
            // The card form is name, node, node, value; tokens after the value are ignored, and a
            // value such as "10k" or "4.7uF" parses through TryParseSpiceNumber.
            if (tokens.Length < 4 || !TryParseSpiceNumber(tokens[3], out var value))
            {
                Error = $"Component card '{tokens[0]}' has no parsable value.";
                return;
            }
            Entities.Add(factory(tokens[0], Node(tokens[1]), Node(tokens[2]), value));
        }

        private void AddDiode(string[] tokens, List<string> output)
        {
            if (tokens.Length < 4)
            {
                Error = $"Diode card '{tokens[0]}' is missing nodes or a model.";
                return;
            }
            // EnsureModel runs while the arguments are evaluated, so a new model entity is added
            // to Entities before the diode that uses it.
            Entities.Add(new Diode(
                tokens[0], Node(tokens[1]), Node(tokens[2]), EnsureModel(tokens[3], "D", output)));
        }

        private void AddBjt(string[] tokens, List<string> output)
        {
            if (tokens.Length < 5)
            {
                Error = $"BJT card '{tokens[0]}' is missing nodes or a model.";
                return;
            }
            // The card is read as name, collector, base, emitter, model, with the substrate fixed
            // to ground. An undeclared model name defaults to an NPN model.
            Entities.Add(new BipolarJunctionTransistor(
                tokens[0], Node(tokens[1]), Node(tokens[2]), Node(tokens[3]), "0",
                EnsureModel(tokens[4], "NPN", output)));
        }

        private void AddMosfet(string[] tokens, List<string> output)
        {
            if (tokens.Length < 6)
            {
                Error = $"MOSFET card '{tokens[0]}' is missing nodes or a model.";
                return;
            }
            // The card is read as name, drain, gate, source, bulk, model, built as a level-1
            // device; an undeclared model name defaults to NMOS.
            Entities.Add(new Mosfet1(
                tokens[0], Node(tokens[1]), Node(tokens[2]), Node(tokens[3]), Node(tokens[4]),
                EnsureModel(tokens[5], "NMOS", output)));
        }

        private void AddSource(string[] tokens, List<string> output, Func<string, string, string, double, IEntity> factory)
        {
            if (tokens.Length < 4)
            {
                Error = $"Source card '{tokens[0]}' is missing nodes or a value.";
                return;
            }
            // Examples: "V1 in 0 5" and "V1 in 0 DC 5" both give 5, while "V1 in 0 PULSE(...)" or
            // "AC 1" give 0 with a note. After a "DC" keyword, an unparsable value leaves dc at 0
            // without a note.
            double dc = 0;
            var spec = tokens[3];
            // A waveform specification (PULSE/SIN/AC/PWL) cannot round-trip through
            // SpiceSharp's single-number model; treat it as DC 0 and say so in the log.
            if (string.Equals(spec, "dc", StringComparison.OrdinalIgnoreCase) && tokens.Length >= 5)
            {
                TryParseSpiceNumber(tokens[4], out dc);
            }
            else if (!TryParseSpiceNumber(spec, out dc))
            {
                dc = 0;
                output.Add($"note: source '{tokens[0]}' uses a waveform specification; treated as DC 0 for this check.");
            }
            Entities.Add(factory(tokens[0], Node(tokens[1]), Node(tokens[2]), dc));
        }

        /// <summary>
        /// <c>X&lt;name&gt; &lt;node&gt;... &lt;subckt-name&gt;</c> → a
        /// <see cref="Subcircuit"/> of the recorded definition, mapping the
        /// instance's node arguments positionally onto the definition's external
        /// pins.
        /// </summary>
        private void AddSubcircuitInstance(string[] tokens)
        {
            if (tokens.Length < 3)
            {
                Error = $"Subcircuit instance card '{tokens[0]}' is missing nodes or a subcircuit name.";
                return;
            }
            // The last token names the definition and every token between it and the card name is
            // a node; for example, "X1 in out 0 AMP" connects in, out and 0.
            var definitionName = tokens[^1];
            if (!_subcircuitDefinitions.TryGetValue(definitionName, out var definition))
            {
                Error = $"Subcircuit instance '{tokens[0]}' references undefined subcircuit '{definitionName}'.";
                return;
            }

            string[] nodeArgs = tokens[1..^1];
            // The node count must equal the definition's pin count exactly, because pins are
            // mapped by position.
            if (nodeArgs.Length != definition.Pins.Count)
            {
                Error = $"Subcircuit instance '{tokens[0]}' connects {nodeArgs.Length} node(s) but " +
                    $"'{definitionName}' declares {definition.Pins.Count} external node(s).";
                return;
            }

            // Only the instance's connection nodes join Nodes; nodes internal to the definition
            // belong to its own circuit and are not exported.
            var connectedNodes = nodeArgs.Select(Node).ToArray();
            Entities.Add(new Subcircuit(tokens[0], definition, connectedNodes));
        }

        /// <summary>
        /// Returns (and, once, constructs) the SpiceSharp model for a generator
        /// model name.
        /// </summary>
        private string EnsureModel(string modelName, string fallbackType, List<string> output)
        {
            // Runs once per name, case-insensitively. The type comes from the .model definition if
            // there is one; otherwise the first card using the name chooses the fallback type with
            // default parameters, and later users share that entity.
            if (_createdModels.Add(modelName))
            {
                var modelType = fallbackType;
                IReadOnlyList<(string Name, double Value)> modelParameters = Array.Empty<(string, double)>();
                if (_modelDefs.TryGetValue(modelName, out var definition))
                {
                    modelType = definition.Type;
                    modelParameters = definition.Params;
                }
                Entities.Add(CreateModel(modelName, modelType, modelParameters, output));
            }
            return modelName;
        }

        /// <summary>
        /// Pre-pass over the deck: every <c>.subckt</c>/<c>.ends</c> definition
        /// body is parsed into its own <see cref="Circuit"/> (reusing the exact
        /// same directive/component/model handling as the main deck, so a
        /// definition body may carry its own <c>.model</c>) and returns only the
        /// lines *outside* any definition. Nested definitions and an unmatched
        /// <c>.ends</c> are rejected.
        /// </summary>
        private bool ExtractSubcircuitDefinitions(
            IReadOnlyList<string> deckLines, List<string> output, out List<string> mainLines)
        {
            // Lines outside any definition collect here and become mainLines.
            var retained = new List<string>();
            string? currentName = null;
            string[]? currentExternalNodes = null;
            List<string>? currentBody = null;

            foreach (var rawLine in deckLines)
            {
                var line = rawLine.Trim();

                // Blank and comment lines go to whichever list is current, so a body keeps its
                // comments.
                if (line.Length == 0 || line.StartsWith('*'))
                {
                    (currentBody ?? retained).Add(rawLine);
                    continue;
                }

                var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var isDefinitionStart = string.Equals(tokens[0], ".subckt", StringComparison.OrdinalIgnoreCase);
                var isDefinitionEnd = string.Equals(tokens[0], ".ends", StringComparison.OrdinalIgnoreCase);

                if (currentBody is null)
                {
                    if (isDefinitionStart)
                    {
                        // A definition needs a name and at least one external pin.
                        if (tokens.Length < 3)
                        {
                            Error = $"'.subckt' card '{line}' needs a name and at least one external node.";
                            mainLines = [];
                            return false;
                        }
                        currentName = tokens[1];
                        // tokens[2..] is the definition's external pin signature.
                        currentExternalNodes = tokens[2..];
                        currentBody = [];
                    }
                    else if (isDefinitionEnd)
                    {
                        // An .ends outside any definition is fatal.
                        Error = $"'.ends' card found without a matching '.subckt' (near '{line}').";
                        mainLines = [];
                        return false;
                    }
                    else
                    {
                        retained.Add(rawLine);
                    }
                }
                else
                {
                    // A .subckt inside a body is rejected, so each body passed to Parse contains
                    // no definitions of its own.
                    if (isDefinitionStart)
                    {
                        Error = $"Nested '.subckt' definitions are not supported by the embedded engine " +
                            $"('{(tokens.Length > 1 ? tokens[1] : "?")}' declared inside '{currentName}').";
                        mainLines = [];
                        return false;
                    }

                    if (isDefinitionEnd)
                    {
                        // The body is parsed with the same Parse and log. Only its entities are
                        // kept; its node list and any .op or .tran inside it are discarded
                        // together with the body parser.
                        var body = Parse(currentBody!, output);
                        if (body.Error is not null)
                        {
                            Error = $"Subcircuit '{currentName}' body failed to parse: {body.Error}";
                            mainLines = [];
                            return false;
                        }

                        // A later definition with the same name replaces the earlier one. Any name
                        // after .ends is not compared with the opening name.
                        _subcircuitDefinitions[currentName!] =
                            new SubcircuitDefinition(new Circuit(body.Entities), currentExternalNodes!);

                        currentName = null;
                        currentExternalNodes = null;
                        currentBody = null;
                    }
                    else
                    {
                        currentBody!.Add(rawLine);
                    }
                }
            }

            // Reaching the end of the deck inside a body is fatal.
            if (currentBody is not null)
            {
                Error = $"'.subckt' definition '{currentName}' has no matching '.ends'.";
                mainLines = [];
                return false;
            }

            mainLines = retained;
            return true;
        }

        /// <summary>
        /// Holds the type token in upper case and the name/value pairs that parsed.
        /// </summary>
        private sealed record ModelDefinition(string Type, IReadOnlyList<(string Name, double Value)> Params);

        /// <summary>
        /// <c>.model &lt;name&gt; &lt;TYPE&gt;(&lt;param&gt;=&lt;value&gt; ...)</c> — the type
        /// token and the parenthesized parameter list may be separated by
        /// whitespace ("D (Is=1e-14 N=1.8)"). A bare type token with no
        /// parentheses keeps the type's own SpiceSharp defaults.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex s_modelTypeAndParamsPattern =
            new(@"^(?<type>[A-Za-z][A-Za-z0-9]*)\s*(?:\(\s*(?<params>.*?)\s*\))?$",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Parses a model's type and its <c>name=value</c> parameters; malformed
        /// or unparsable parameter tokens are skipped with a note in the log.
        /// </summary>
        private static ModelDefinition ParseModelDefinition(string rest, string modelName, List<string> output)
        {
            // Examples: "D (Is=1e-14 N=1.8)" gives type D with two parameters, and "NPN" gives
            // type NPN with none. "D Is=1e-14" has no parentheses, so the pattern fails and the
            // whole text "D IS=1E-14" becomes the type; CreateModel then treats it as a diode
            // model.
            var trimmed = rest.Trim();
            var match = s_modelTypeAndParamsPattern.Match(trimmed);
            if (!match.Success)
            {
                output.Add($"note: model '{modelName}' declaration '{trimmed}' could not be parsed for " +
                    $"parameters; using it as a bare type name.");
                return new ModelDefinition(trimmed.ToUpperInvariant(), []);
            }

            // Upper-casing here lets CreateModel compare types exactly while accepting any case in
            // the deck.
            var type = match.Groups["type"].Value.ToUpperInvariant();
            var paramList = match.Groups["params"].Success ? match.Groups["params"].Value : string.Empty;

            var parameters = new List<(string Name, double Value)>();
            // Spaces and commas both separate pairs, so "Is=1e-14, N=1.8" works. However, "Is =
            // 1e-14" splits into three tokens that are each skipped as malformed.
            foreach (var pair in paramList.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                // Rejects a token with no '=', a leading '=' such as "=5", and a trailing '=' such
                // as "Is=".
                if (equals <= 0 || equals == pair.Length - 1)
                {
                    output.Add($"note: model '{modelName}' parameter token '{pair}' is malformed and was skipped.");
                    continue;
                }

                var paramName = pair[..equals];
                var paramValueText = pair[(equals + 1)..];
                if (!TryParseSpiceNumber(paramValueText, out var paramValue))
                {
                    output.Add($"note: model '{modelName}' parameter '{paramName}' has an unparsable value " +
                        $"'{paramValueText}' and was skipped.");
                    continue;
                }
                parameters.Add((paramName, paramValue));
            }

            return new ModelDefinition(type, parameters);
        }

        private static IEntity CreateModel(
            string name, string type, IReadOnlyList<(string Name, double Value)> parameters, List<string> output)
        {
            // Only these four exact upper-case types select transistor models; "D" and every other
            // type string build a diode model.
            var isBjt = type is "NPN" or "PNP";
            var isMos = type is "NMOS" or "PMOS";
            if (isBjt)
            {
                var model = new BipolarJunctionTransistorModel(name);
                // The polarity flag is set before the user parameters are applied.
                model.TrySetParameter(type == "PNP" ? "pnp" : "npn", true);
                ApplyModelParameters(model, name, parameters, output);
                return model;
            }
            if (isMos)
            {
                var model = new Mosfet1Model(name);
                model.TrySetParameter(type == "PMOS" ? "pmos" : "nmos", true);
                ApplyModelParameters(model, name, parameters, output);
                return model;
            }
            var diode = new DiodeModel(name);
            ApplyModelParameters(diode, name, parameters, output);
            return diode;
        }

        private static void ApplyModelParameters(
            SpiceSharp.ParameterSets.ParameterSetCollection model, string modelName,
            IReadOnlyList<(string Name, double Value)> parameters, List<string> output)
        {
            foreach (var (paramName, paramValue) in parameters)
            {
                // A parameter name SpiceSharp does not accept is logged and skipped and does not
                // fail the deck.
                if (!model.TrySetParameter(paramName, paramValue))
                {
                    output.Add($"note: model '{modelName}' parameter '{paramName}' is not recognized by " +
                        $"the embedded engine and was skipped.");
                }
            }
        }

        private string Node(string node)
        {
            // Ground is never registered. Other names are added once, case-insensitively, in
            // first-seen order, and every name is returned unchanged for the SpiceSharp
            // constructor.
            if (node != "0" && _seenNodes.Add(node))
            {
                Nodes.Add(node);
            }
            return node;
        }
    }
}
