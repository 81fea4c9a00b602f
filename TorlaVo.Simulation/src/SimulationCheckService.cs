/*
 * Turns a schematic into a runnable SPICE deck, runs it through a deck runner and reports the
 * outcome as severity-sorted findings. Run calls BuildDeck, which exports the netlist and keeps
 * only its component cards. It then stubs or excludes X-card parts, excludes parts with unresolved
 * pins, rewrites unparsable source values, checks for ground, and appends model and analysis
 * cards. Run then executes the deck and, on success, inspects the vectors and the engine output.
 * One findings list is threaded through every step, and one SpiceExportSettings instance gains
 * exclusions between netlist regenerations.
 */
using System.Globalization;

using TorlaVo.Core.Editing;
using TorlaVo.Core.Export;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Simulation;

/// <summary>
/// Orchestrates the embedded simulation check: builds a SPICE deck from a schematic,
/// runs it on the in-process SPICE engine, and distils the outcome into
/// <see cref="SimulationFinding"/> entries.
/// </summary>
/// <remarks>
/// The service is pure C# with no UI or host dependencies. The deck pipeline reuses
/// <see cref="SpiceNetlistExporter"/> and only adds what *running* a netlist needs over merely
/// producing one: a title line, a ground reference check, analysis cards, and <c>.model</c> cards
/// for primitives that reference a model you did not otherwise supply.
/// </remarks>
public static class SimulationCheckService
{
    // Default stub provider for the unmodeled-component substitution pass.
    private static readonly ISpiceStubProvider s_defaultStubProvider = new DeterministicStubFactory();

    // Library ids of diode symbols that get a default diode model card.
    private static readonly HashSet<string> s_diodeLibIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "Device:D",
        "Device:D_Small",
        "Device:D_Zener",
        "Device:D_Schottky",
        "Device:LED",
        "Device:LED_Small",
    };

    // Leading keywords of a source value specification that the engine parses directly.
    private static readonly string[] s_sourceSpecKeywords = ["DC", "AC", "SIN", "PULSE", "PWL", "EXP", "SFFM", "AM", "TRNOISE", "TRRANDOM"];

    /// <summary>
    /// Always the first deck line. SPICE treats a deck's first line as its title, so no component
    /// card may go there.
    /// </summary>
    private const string TitleLine = "* TorlaVo simulation check";

    /// <summary>
    /// Runs a simulation check on the specified schematic.
    /// </summary>
    /// <param name="schematic">The loaded schematic to check (must not be <see langword="null"/>).</param>
    /// <param name="options">Check options; <see langword="null"/> uses defaults (operating point only).</param>
    /// <param name="runDeck">
    /// The deck runner; <see langword="null"/> invokes the embedded
    /// <see cref="EmbeddedSpiceEngine"/> in process.
    /// </param>
    /// <param name="stubProvider">
    /// The provider of behavioral stubs for unmodeled parts; <see langword="null"/> uses the
    /// default deterministic provider.
    /// </param>
    /// <returns>The check result; always returned, never throws an expected exception.</returns>
    public static SimulationCheckResult Run(
        Schematic schematic,
        SimulationCheckOptions? options = null,
        Func<IReadOnlyList<string>, int, SpiceRunResult>? runDeck = null,
        ISpiceStubProvider? stubProvider = null)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        // A null options value means defaults, which run the operating point only.
        options ??= new SimulationCheckOptions();
        // The runner receives the deck lines and the output-line cap. Callers can inject a runner
        // in place of the embedded engine.
        runDeck ??= (deck, maxLines) => EmbeddedSpiceEngine.Run(deck, maxLines);

        List<SimulationFinding> findings = new();
        (List<string> deckLines, bool runAnalysis) = BuildDeck(schematic, options, findings, stubProvider);
        // The joined deck text goes into every result, including early exits, so a caller can
        // always inspect the deck.
        string deckText = string.Join(Environment.NewLine, deckLines);

        // BuildDeck returns false when nothing maps to a primitive, ground is missing or no
        // analysis card was added. It has already recorded the reason as a finding.
        if (!runAnalysis)
        {
            return Finish(engineRan: false, findings, Array.Empty<SimulationVector>(), deckText);
        }

        SpiceRunResult runResult;
        try
        {
            runResult = runDeck(deckLines, options.MaxOutputLines);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any exception except cancellation becomes an Error finding.
            // OperationCanceledException is not caught and reaches the caller.
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Error,
                "Simulation engine fault",
                $"The simulation engine threw {exception.GetType().Name}: {exception.Message}"));
            return Finish(engineRan: false, findings, Array.Empty<SimulationVector>(), deckText);
        }

        // An unloadable engine is only a Warning, and EngineRan stays false because nothing was
        // solved.
        if (!runResult.EngineAvailable)
        {
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Warning,
                "Simulation engine unavailable",
                runResult.Error ?? "The simulation engine could not be loaded."));
            return Finish(engineRan: false, findings, Array.Empty<SimulationVector>(), deckText);
        }

        // A failed run counts as having run the engine. The message is followed by the last 15
        // engine output lines from FormatOutputTail.
        if (!runResult.Succeeded)
        {
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Error,
                "Simulation run failed",
                (runResult.Error ?? "The embedded SPICE engine reported a failure.") + FormatOutputTail(runResult.Output)));
            return Finish(engineRan: true, findings, Array.Empty<SimulationVector>(), deckText);
        }

        // Post-run analysis examines the solver's vectors for anomalies such as NaN/Infinity
        // values that indicate instability or a floating node.
        AnalyzeVectors(runResult.Vectors, options, findings);

        SimulationAnalyticComparer.AddFindings(deckLines, runResult.Vectors, options, findings);

        // Error and warning lines in the output are reported even after a successful solve.
        AddOutputErrorFindings(runResult.Output, findings);

        return Finish(engineRan: true, findings, runResult.Vectors, deckText);
    }

    /// <summary>
    /// Generates the simulation deck for <paramref name="schematic"/> without running it.
    /// </summary>
    public static (List<string> Lines, bool RunAnalysis) BuildDeck(
        Schematic schematic,
        SimulationCheckOptions options,
        List<SimulationFinding> findings,
        ISpiceStubProvider? stubProvider = null)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(findings);

        // When no provider is given, the shared DeterministicStubFactory instance is used.
        stubProvider ??= s_defaultStubProvider;

        // Comments are disabled so ExtractComponentLines sees only cards. This one settings object
        // is mutated later through ExcludeReferences and passed to each regeneration.
        SpiceExportSettings settings = new()
        {
            Title = "TorlaVo simulation check",
            IncludeComments = false,
            HonorKicadSpiceFields = true,
        };

        // First export, with nothing excluded. It is used to discover which X-card parts need
        // stubs.
        List<string> componentLines = ExtractComponentLines(SpiceNetlistExporter.Generate(schematic, settings));
        // X-cards are recognized purely by a leading 'X' or 'x', in either case.
        List<string> xCardLines = componentLines.Where(line => line.StartsWith('X') || line.StartsWith('x')).ToList();
        List<string> stubDecks = new();
        Dictionary<string, SpiceStub> stubs = new(StringComparer.Ordinal);

        if (xCardLines.Count > 0)
        {
            // Attempt behavioral substitution for unmodeled X-card parts, one stub per reference.
            List<SpiceStubRequest> requests = ScanFromXCardLines(schematic, xCardLines, settings.HonorKicadSpiceFields);
            List<string> unmodeled = new();
            for (int i = 0; i < xCardLines.Count; i++)
            {
                // The reference is the first token. requests[i] belongs to xCardLines[i] because
                // ScanFromXCardLines emits exactly one request per line, in order.
                string reference = xCardLines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
                SpiceStubRequest request = requests[i];
                if (stubProvider.TryGetStub(request, out SpiceStub? stub))
                {
                    // Stubs are keyed by the exact X-card reference token, so a repeated reference
                    // keeps the last stub.
                    stubs[reference] = stub;
                }
                else
                {
                    unmodeled.Add(reference);
                }
            }

            if (unmodeled.Count > 0)
            {
                // No stub available. Exclude from export and report a single summary warning.
                foreach (string referenceToken in unmodeled)
                {
                    // Both the token and the token without its first character are excluded,
                    // because the exporter may prefix the schematic reference with the instance
                    // letter; for example "XU1" excludes "XU1" and "U1".
                    settings.ExcludeReferences.Add(referenceToken);
                    if (referenceToken.Length > 1)
                    {
                        settings.ExcludeReferences.Add(referenceToken[1..]);
                    }
                }

                findings.Add(new SimulationFinding(
                    SimulationFindingSeverity.Warning,
                    "Components without SPICE models skipped",
                    "No SPICE model is available for: " + string.Join(", ", unmodeled) + ". The check simulates the remaining primitive components only."));
                // Regenerated with the exclusions applied. Lines of stubbed parts keep the same
                // reference tokens, so the stubs dictionary still matches them.
                componentLines = ExtractComponentLines(SpiceNetlistExporter.Generate(schematic, settings));
            }

            if (stubs.Count > 0)
            {
                // Keep the reference and its nets, replace the trailing subcircuit name with the stub's.
                for (int i = 0; i < componentLines.Count; i++)
                {
                    // Splits each card on spaces so the stubbed ones can be recognized by their
                    // first token.
                    string[] xCardTokens = componentLines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (xCardTokens.Length != 0 && stubs.TryGetValue(xCardTokens[0], out SpiceStub? stub))
                    {
                        // Every token except the first and last is a net. For example, "XU1 a b 0
                        // OPAMP" becomes "XU1 a b 0 <stub name>", while a two-token card keeps no
                        // nets.
                        string nets = xCardTokens.Length >= 2
                            ? string.Join(' ', xCardTokens[1..^1])
                            : string.Empty;
                        componentLines[i] = nets.Length > 0
                            ? $"{xCardTokens[0]} {nets} {stub.Name}"
                            : xCardTokens[0] + " " + stub.Name;
                        // Definition lines are appended once for each rewritten card, after all
                        // component cards.
                        stubDecks.AddRange(stub.DefinitionLines);
                    }
                }

                // Info-level finding, because the design still simulates with the substituted
                // stubs.
                findings.Add(new SimulationFinding(
                    SimulationFindingSeverity.Info,
                    "Unmodeled components simulated via behavioral stub",
                    "No SPICE model is available for: " + string.Join(", ", stubs.Keys) + ". A conservative, deterministic behavioral stub was substituted for each one so the design still simulates."));
            }
        }

        // Parts with unresolved pins are removed cleanly so no leftover nodes are joined.
        List<string> disconnected = RefsWithDisconnectedPins(componentLines);
        // NodeTokens yields no nodes for X-cards, so only R, C, L, D, I, V, Q and M cards with a
        // "?" node are caught here.
        if (disconnected.Count > 0)
        {
            foreach (string reference in disconnected)
            {
                // Same two-form exclusion as for unmodeled parts, so a letter-prefixed token also
                // excludes the bare schematic reference.
                settings.ExcludeReferences.Add(reference);
                if (reference.Length > 1)
                {
                    settings.ExcludeReferences.Add(reference[1..]);
                }
            }

            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Warning,
                "Components with disconnected pins skipped",
                "These components have pins the exporter could not resolve to a net and were excluded so unconnected pins are not electrically joined: " + string.Join(", ", disconnected)));
            // Regenerating drops the stub rewrite done above, so it is applied again to the new
            // componentLines; the stub definitions are already collected.
            componentLines = ExtractComponentLines(SpiceNetlistExporter.Generate(schematic, settings));
            // Reapplies the stub rewrite by keeping every token but the last. This gives the same
            // result as the first rewrite.
            for (int i = 0; i < componentLines.Count; i++)
            {
                string[] tokens = componentLines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length != 0 && stubs.TryGetValue(tokens[0], out SpiceStub? stub))
                {
                    string head = tokens.Length >= 2 ? string.Join(' ', tokens[..^1]) : tokens[0];
                    componentLines[i] = head + " " + stub.Name;
                }
            }
        }

        // Runs after the final regeneration, so the rewritten source values are the ones that
        // reach the deck.
        NormalizeSourceLines(componentLines, findings);

        // Deck order is title, component cards, stub definitions, model cards, analysis cards and
        // .end.
        List<string> deck = new() { TitleLine };
        deck.AddRange(componentLines);
        deck.AddRange(stubDecks);

        // With no cards left, the deck is just the title and .end, and no analysis is attempted.
        if (componentLines.Count == 0)
        {
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Info,
                "Nothing to simulate",
                "The schematic contains no components that map to SPICE primitives."));
            deck.Add(".end");
            return (deck, false);
        }

        // Ground is searched only in the node positions of primitive cards. A "0" that appears
        // only on X-card nets does not count.
        if (!HasGroundNode(componentLines))
        {
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Error,
                "No ground reference",
                "No net maps to SPICE ground (node 0). Add a GND power symbol so node voltages are defined; without it the simulation matrix is singular."));
            deck.Add(".end");
            return (deck, false);
        }

        // Model cards use the final exclusion set, so skipped parts add no .model lines.
        deck.AddRange(SynthesizeModelCards(schematic, settings.ExcludeReferences, settings.HonorKicadSpiceFields, findings));

        bool runAnalysis = false;
        if (options.RunOperatingPoint)
        {
            deck.Add(".op");
            runAnalysis = true;
        }

        string? transientArguments = options.TransientArguments?.Trim();
        if (!string.IsNullOrEmpty(transientArguments))
        {
            // A line break would split the argument text into separate deck lines, so the whole
            // argument is rejected with a warning.
            if (transientArguments.AsSpan().IndexOfAny('\r', '\n') >= 0)
            {
                findings.Add(new SimulationFinding(
                    SimulationFindingSeverity.Warning,
                    "Transient arguments ignored",
                    "TransientArguments must be a single-line .tran argument list (e.g. \"1u 10m\")."));
            }
            else
            {
                deck.Add(".tran " + transientArguments);
                runAnalysis = true;
            }
        }

        deck.Add(".end");

        // Reached when neither .op nor .tran was added. The deck is still complete and is returned
        // for inspection.
        if (!runAnalysis)
        {
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Info,
                "No analysis requested",
                "Enable the operating point or provide transient arguments to run a simulation."));
        }

        return (deck, runAnalysis);
    }

    private static List<string> ExtractComponentLines(string netlist)
    {
        // Lines are split on '\n' with '\r' and surrounding whitespace trimmed. Blank lines, '*'
        // comments and dot-commands are dropped, leaving only device cards.
        return netlist
            .Split('\n', StringSplitOptions.None)
            .Select(line => line.TrimEnd('\r').Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('*') && !line.StartsWith('.'))
            .ToList();
    }

    /// <summary>Lists the X-card stub requests for a schematic under the given symbol-pin metadata toggle, for diagnostics/tests.</summary>
    /// <param name="schematic">The schematic whose X-cards are scanned.</param>
    /// <param name="honorKicadSpiceFields">When <see langword="true"/>, explicit KiCad Sim.* pin orders override inferred ones.</param>
    /// <returns>One <see cref="SpiceStubRequest"/> per X-card.</returns>
    public static IReadOnlyList<SpiceStubRequest> ScanUnmodeledParts(Schematic schematic, bool honorKicadSpiceFields = true)
    {
        // Runs its own export with the given toggle and no exclusions, so it reports every X-card
        // in the schematic.
        ArgumentNullException.ThrowIfNull(schematic);

        SpiceExportSettings settings = new()
        {
            Title = "TorlaVo simulation check",
            IncludeComments = false,
            HonorKicadSpiceFields = honorKicadSpiceFields,
        };
        List<string> xCardLines = ExtractComponentLines(SpiceNetlistExporter.Generate(schematic, settings))
            .Where(line => line.StartsWith('X') || line.StartsWith('x'))
            .ToList();

        return ScanFromXCardLines(schematic, xCardLines, honorKicadSpiceFields);
    }

    /// <summary>Builds a <see cref="SpiceStubRequest"/> for each X-card.</summary>
    private static List<SpiceStubRequest> ScanFromXCardLines(
        Schematic schematic,
        List<string> xCardLines,
        bool honorKicadSpiceFields)
    {
        List<SpiceStubRequest> requests = new(xCardLines.Count);
        foreach (string xCardLine in xCardLines)
        {
            string[] tokens = xCardLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            requests.Add(BuildStubRequest(schematic, tokens, honorKicadSpiceFields));
        }

        return requests;
    }

    internal static SpiceStubRequest BuildStubRequest(
        Schematic schematic,
        string[] xCardTokens,
        bool honorKicadSpiceFields)
    {
        // With fewer than two tokens there is no reference-plus-name pair, so the request has no
        // ports, empty value and library id, and no ground or power net.
        if (xCardTokens.Length < 2)
        {
            return new SpiceStubRequest(
                            xCardTokens.Length == 0
                                ? string.Empty
                                : xCardTokens[0],
                            Array.Empty<SpiceStubPin>(),
                            string.Empty,
                            string.Empty,
                            null,
                            null);
        }

        string reference = xCardTokens[0];
        // The last X-card token is the subcircuit name; the tokens between are the port nets.
        string[] ports = xCardTokens[1..^1];
        SchSymbol? sym = FindUnmodeledSymbol(schematic, reference);

        IReadOnlyList<LibSymbolPin>? exactPins = null;
        // Pins come from sub-symbols of unit 0, which is shared by all units, or of this symbol's
        // unit, limited to body style 0 or 1.
        if (sym is not null && SchematicItemOperations.TryResolveLibSymbol(sym, schematic.LibSymbols, out LibSymbol? resolvedSymbol))
        {
            List<LibSymbolPin> proto = resolvedSymbol.SubSymbols
                .Where(s => s.Unit == 0 || s.Unit == sym.Unit)
                .Where(s => s.BodyStyle <= 1)
                .SelectMany(s => s.Pins)
                .ToList();

            IReadOnlyList<LibSymbolPin> resolvedPins = proto;
            if (honorKicadSpiceFields)
            {
                SpiceModelFields fields = SpiceModelFields.Read(sym);
                if (fields.HasAny)
                {
                    // When the symbol carries Sim.* fields, the resolver may replace resolvedPins
                    // with the explicit pin order.
                    SpicePinOrderResolver.TryResolve(fields, proto, ref resolvedPins);
                }
            }

            // Library pins are paired with ports only when the counts match exactly. Any mismatch
            // falls back to positional numbering.
            if (resolvedPins.Count == ports.Length)
            {
                exactPins = resolvedPins;
            }
        }

        List<SpiceStubPin> stubPorts = new(ports.Length);
        for (int i = 0; i < ports.Length; i++)
        {
            string net = ports[i];
            if (exactPins is not null)
            {
                LibSymbolPin pin = exactPins[i];
                stubPorts.Add(new SpiceStubPin(
                    pin.Number,
                    pin.Name,
                    net,
                    RoleOf(pin.ElectricalType, net)));
                continue;
            }

            // Fallback pins are numbered "1", "2" and so on in port order, with no name. Their
            // role is Unknown unless the net is "0".
            stubPorts.Add(new SpiceStubPin(
                (i + 1).ToString(CultureInfo.InvariantCulture),
                string.Empty,
                net,
                RoleOf(PinElectricalType.Unspecified, net)));
        }

        // The first ground port's net and the first power-supply port's net are reported. Either
        // is null when no port has that role.
        string? ground = stubPorts
            .Where(port => port.Role == SpiceStubPinRole.Ground)
            .Select(port => port.Net)
            .FirstOrDefault();
        string? powerRail = stubPorts
            .Where(port => port.Role == SpiceStubPinRole.PowerSupply)
            .Select(port => port.Net)
            .FirstOrDefault();

        return new SpiceStubRequest(
            sym?.Reference ?? reference,
            stubPorts,
            sym?.Value ?? string.Empty,
            sym?.LibId ?? string.Empty,
            ground,
            powerRail);
    }

    /// <summary>Finds a component collected into an X-card by its SPICE reference or KiCad symbol reference (accounting for the 'X' prefix).</summary>
    /// <param name="schematic">The schematic to search.</param>
    /// <param name="xCardReference">The reference token from the emitted X-card line.</param>
    /// <returns>The matching unmodeled symbol, or <see langword="null"/> if no symbol owns that reference.</returns>
    private static SchSymbol? FindUnmodeledSymbol(Schematic schematic, string xCardReference)
    {
        // Tries an exact ordinal match first and then the token without its first character.
        // Either way it returns the first matching symbol.
        SchSymbol? sym = schematic.Symbols.FirstOrDefault(s => string.Equals(s.Reference, xCardReference, StringComparison.Ordinal));
        if (sym is not null)
        {
            return sym;
        }

        if (xCardReference.Length <= 1)
        {
            return null;
        }

        // The exporter may prefix the KiCad reference with the SPICE instance letter.
        return schematic.Symbols.FirstOrDefault(s => string.Equals(s.Reference, xCardReference[1..], StringComparison.Ordinal));
    }

    private static SpiceStubPinRole RoleOf(PinElectricalType electricalType, string net)
    {
        // Net "0" is always Ground, whatever the pin's electrical type.
        if (net == "0")
        {
            return SpiceStubPinRole.Ground;
        }

        // Power input and output pins become PowerSupply, Unspecified becomes Unknown, and every
        // other type becomes Signal.
        return electricalType switch
        {
            PinElectricalType.PowerIn or PinElectricalType.PowerOut
                => SpiceStubPinRole.PowerSupply,
            PinElectricalType.Unspecified => SpiceStubPinRole.Unknown,
            _ => SpiceStubPinRole.Signal,
        };
    }

    /// <summary>Replaces source lines whose value the engine cannot evaluate with a benign DC 0, recording a warning.</summary>
    /// <param name="componentLines">The component card lines (mutated in place).</param>
    /// <param name="findings">The findings list to warn into.</param>
    internal static void NormalizeSourceLines(List<string> componentLines, List<SimulationFinding> findings)
    {
        List<string> normalized = [];
        for (int i = 0; i < componentLines.Count; i++)
        {
            string line = componentLines[i];
            // Only cards starting with 'I' or 'V' in either case are examined, meaning current and
            // voltage sources.
            if (line.Length == 0 || (char.ToUpperInvariant(line[0]) is not ('I' or 'V')))
            {
                continue;
            }

            string[] tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // At least a name, two nodes and one value token are needed. Shorter cards are left
            // untouched.
            if (tokens.Length < 4)
            {
                continue;
            }

            // tokens[0] is the instance name; the value specification starts at token 3.
            string value = string.Join(' ', tokens[3..]);
            if (!IsParsableSourceValue(value))
            {
                // Keeps the name and nodes and replaces the whole value. For example, "V1 in 0
                // myTemplate" becomes "V1 in 0 dc 0".
                componentLines[i] = $"{tokens[0]} {tokens[1]} {tokens[2]} dc 0";
                normalized.Add(tokens[0] + " ('" + value + "')");
            }
        }

        if (normalized.Count > 0)
        {
            // All replaced sources are reported in one warning, each as its name followed by the
            // original value.
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Warning,
                "Source values not translatable",
                "These sources use KiCad Sim.* parameters or templates that TorlaVo cannot yet translate to SPICE and were treated as DC 0: " + string.Join(", ", normalized)));
        }
    }

    /// <summary>Returns <see langword="true"/> when a source value specification starts with a numeric digit or a valid SPICE source keyword.</summary>
    private static bool IsParsableSourceValue(string value)
    {
        if (value.Length == 0)
        {
            return false;
        }

        // A leading digit, sign or dot counts as numeric, so "5", "-1.2" and ".5" all pass.
        if (char.IsDigit(value[0]) || value[0] is '+' or '-' or '.')
        {
            return true;
        }

        // Otherwise the value must begin with one of the keywords, compared case-insensitively as
        // a prefix.
        return s_sourceSpecKeywords.Any(keyword => value.StartsWith(keyword, StringComparison.OrdinalIgnoreCase));
    }

    internal static bool HasGroundNode(List<string> componentLines)
    {
        // True when any node position of any card holds exactly "0".
        return componentLines
            .SelectMany(NodeTokens)
            .Any(node => node == "0");
    }

    internal static List<string> RefsWithDisconnectedPins(List<string> componentLines)
    {
        // The reference is the text before the first space of a card that has a "?" in a node
        // position.
        return componentLines
            .Where(line => NodeTokens(line).Contains("?"))
            .Select(line => line.Split(' ', 2)[0])
            .ToList();
    }

    internal static IEnumerable<string> NodeTokens(string line)
    {
        string[] tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int nodeCount = char.ToUpperInvariant(line[0]) switch
        {
            'C' or 'D' or 'I' or 'L' or 'R' or 'V' => 2,
            'Q' => 3,
            'M' => 4,
            _ => 0,
        };

        // Stops at the end of the tokens, so a short card yields fewer nodes than its type
        // expects.
        for (int i = 1; i <= nodeCount && i < tokens.Length; i++)
        {
            yield return tokens[i];
        }
    }

    private static List<string> SynthesizeModelCards(
        Schematic schematic,
        HashSet<string> excludedReferences,
        bool honorKicadSpiceFields,
        List<SimulationFinding> findings)
    {
        Dictionary<string, string> models = new(StringComparer.OrdinalIgnoreCase);
        foreach (SchSymbol symbol in schematic.Symbols)
        {
            // Symbols with no reference, a reference starting with '#', or an excluded reference
            // get no model card.
            if (string.IsNullOrEmpty(symbol.Reference)
                || symbol.Reference.StartsWith('#')
                || excludedReferences.Contains(symbol.Reference))
            {
                continue;
            }

            string? modelType = ModelTypeFor(symbol.LibId, symbol.Reference);
            if (modelType is null)
            {
                continue;
            }

            // Sim.* fields are read only when honoring them. A symbol marked ExcludeFromSim is
            // skipped.
            SpiceModelFields? fields = honorKicadSpiceFields ? SpiceModelFields.Read(symbol) : null;
            if (fields is not null && fields.ExcludeFromSim)
            {
                continue;
            }

            // A non-blank Sim.* model name takes precedence over the symbol value.
            string modelName = fields is not null && fields.HasAny && !string.IsNullOrWhiteSpace(fields.Model)
                ? fields.Model
                : symbol.Value;
            string trimmed = modelName.Trim();
            // Only letters, digits, '-', '.' and '_' are accepted in a model name. Anything else
            // produces a warning instead of a card.
            if (trimmed.Length == 0
                || !trimmed.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_'))
            {
                findings.Add(new SimulationFinding(
                    SimulationFindingSeverity.Warning,
                    "Cannot synthesize model for " + symbol.Reference,
                    "Value '" + modelName + "' is not usable as a SPICE model name; the run may fail on this device."));
            }
            else
            {
                // The name is compared case-insensitively and the first type seen wins, so symbols
                // sharing a value share one card.
                models.TryAdd(trimmed, modelType);
            }
        }

        // Cards are sorted by name so the deck text is the same on each run. A card looks like
        // ".model MYDIODE D".
        return models
            .OrderBy(model => model.Key, StringComparer.OrdinalIgnoreCase)
            .Select(model => ".model " + model.Key + " " + model.Value)
            .ToList();
    }

    private static string? ModelTypeFor(string libId, string reference)
    {
        // Library ids are matched by substring for the four transistor kinds, checked in this
        // order.
        if (libId.Contains("Q_PNP", StringComparison.OrdinalIgnoreCase))
        {
            return "PNP";
        }

        if (libId.Contains("Q_NPN", StringComparison.OrdinalIgnoreCase))
        {
            return "NPN";
        }

        if (libId.Contains("Q_PMOS", StringComparison.OrdinalIgnoreCase))
        {
            return "PMOS";
        }

        if (libId.Contains("Q_NMOS", StringComparison.OrdinalIgnoreCase))
        {
            return "NMOS";
        }

        // Diode symbols are matched by exact library id, ignoring case.
        if (s_diodeLibIds.Contains(libId))
        {
            return "D";
        }

        // Otherwise the type is inferred from the reference letter: D gives a diode, Q gives NPN
        // and M gives NMOS. The reference is non-empty because the caller already skipped empty
        // ones.
        return char.ToUpperInvariant(reference[0]) switch
        {
            'D' => "D",
            'Q' => "NPN",
            'M' => "NMOS",
            _ => null,
        };
    }

    private static void AnalyzeVectors(
        IReadOnlyList<SimulationVector> vectors,
        SimulationCheckOptions options,
        List<SimulationFinding> findings)
    {
        if (vectors.Count == 0)
        {
            // An empty vector set yields a single warning and no other vector findings.
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Warning,
                "No result vectors",
                "The run completed but produced no readable vectors."));
            return;
        }

        List<string> nonFinite = new();
        List<string> suspicious = new();
        foreach (SimulationVector vector in vectors)
        {
            // The "time" sweep vector and empty vectors are ignored.
            if (vector.Name.Equals("time", StringComparison.OrdinalIgnoreCase) || vector.Values.Count == 0)
            {
                continue;
            }

            // A non-finite vector is reported only as non-finite and is not also peak-checked.
            if (vector.Values.Any(double.IsNaN) || vector.Values.Any(double.IsInfinity))
            {
                nonFinite.Add(vector.Name);
                continue;
            }

            // The peak is the largest magnitude. For example, with a threshold of 100, values of
            // -150 and 3 give a peak of 150, reported as "name peaks at 150".
            double peak = vector.Values.Max(value => Math.Abs(value));
            if (peak > options.SuspiciousVoltageThreshold)
            {
                suspicious.Add(vector.Name + " peaks at " + peak.ToString("G4", CultureInfo.InvariantCulture));
            }
        }

        if (nonFinite.Count > 0)
        {
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Error,
                "Non-finite simulation results",
                "These vectors contain NaN/Inf values (typically a floating node or missing source): " + string.Join(", ", nonFinite)));
        }

        if (suspicious.Count > 0)
        {
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Warning,
                "Implausibly large values",
                "Values exceed the plausibility threshold of " + options.SuspiciousVoltageThreshold.ToString("G4", CultureInfo.InvariantCulture) + ": " + string.Join("; ", suspicious)));
        }

        // The summary Info finding appears only when no vector was flagged.
        if (nonFinite.Count == 0 && suspicious.Count == 0)
        {
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Info,
                "Simulation completed",
                FormatVectorSummary(vectors)));
        }
    }

    private static string FormatVectorSummary(IReadOnlyList<SimulationVector> vectors)
    {
        // Single-value vectors are treated as operating-point results, and at most the first 12
        // are listed. The output reads, for example, "3 vector(s) solved. Operating point: v(out)
        // = 2.5".
        IEnumerable<string> operatingPoint = vectors
            .Where(vector => vector.Values.Count == 1)
            .Take(12)
            .Select(vector => vector.Name + " = " + vector.Values[0].ToString("G6", CultureInfo.InvariantCulture));
        string summary = string.Join(", ", operatingPoint);
        return vectors.Count.ToString(CultureInfo.InvariantCulture)
            + " vector(s) solved."
            + (summary.Length > 0 ? " Operating point: " + summary : string.Empty);
    }

    private static void AddOutputErrorFindings(IReadOnlyList<string> output, List<SimulationFinding> findings)
    {
        // Keeps at most the first five output lines containing "error" or "warning", ignoring
        // case.
        List<string> diagnostics = output
            .Where(line => line.Contains("error", StringComparison.OrdinalIgnoreCase)
                || line.Contains("warning", StringComparison.OrdinalIgnoreCase))
            .Take(5)
            .ToList();
        if (diagnostics.Count > 0)
        {
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Warning,
                "Simulation diagnostics",
                string.Join(Environment.NewLine, diagnostics)));
        }
    }

    private static string FormatOutputTail(IReadOnlyList<string> output)
    {
        if (output.Count == 0)
        {
            return string.Empty;
        }

        // Keeps the last 15 lines. For example, 40 lines skip the first 25, and fewer than 15
        // lines are kept whole.
        IEnumerable<string> tail = output.Skip(Math.Max(0, output.Count - 15));
        return Environment.NewLine + "Last engine output:" + Environment.NewLine + string.Join(Environment.NewLine, tail);
    }

    private static SimulationCheckResult Finish(
        bool engineRan,
        List<SimulationFinding> findings,
        IReadOnlyList<SimulationVector> vectors,
        string deckText)
    {
        // Findings are sorted by severity from the highest enum value down. The sort is stable, so
        // findings of equal severity keep the order they were added in.
        return new SimulationCheckResult
        {
            EngineRan = engineRan,
            Findings = findings.OrderByDescending(finding => finding.Severity).ToList(),
            OperatingPoint = vectors,
            Deck = deckText,
        };
    }
}
