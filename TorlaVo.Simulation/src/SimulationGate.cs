using System.Globalization;
using TorlaVo.Core.Export;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Simulation;

/// <summary>
/// The non-interactive, deterministic safety net around the agent's analog work, run by
/// the headless sidecar after its bounded authoring phase. Re-runs this project's own
/// embedded SPICE engine — no external simulator, no agent environment — against the
/// schematic it actually carries at the end of the run, and compares each solved
/// operating point against the agent's declared expectation. The result gates the URI
/// handoff.
/// </summary>
/// <remarks>
/// This re-solves with <see cref="SpiceSharp" /> directly through <see cref="SimulationCheckService" />
/// rather than the exported .cir deck shipped on Explorer's clipboard, so it does not
/// shell out to ngspice or depend on the agent's container.
/// </remarks>
public static class SimulationGate
{
    // MARK: Private

    // The gate derives its bounded transient window from the schematic's declared expectations.
    private const double TransientWindowPaddingFraction = 0.05;
    /// <summary>
    /// The floor keeps a zero settle time from yielding a zero-length window: latest 0 gives end
    /// 1e-9 and step 5e-12.
    /// </summary>
    private const double TransientWindowMinimumPadding = 1e-9;
    private const int TransientSampleCount = 200;

    private const string GroundNode = "0";
    private const string TimeVectorName = "time";

    // MARK: Public

    /// <summary>
    /// Builds, runs, and compares the simulation deck for <paramref name="schematic" />.
    /// Never throws: an engine failure or an un-buildable deck resolves to a
    /// <see cref="SimulationGateReport.EngineRan" /> = false report carrying findings,
    /// not an exception.
    /// </summary>
    /// <param name="schematic">The working schematic as the agent left it.</param>
    /// <param name="expectations">The agent's declared expectations.</param>
    /// <param name="options">See <see cref="SimulationGateOptions" />.</param>
    /// <param name="runDeck">Replaceable deck runner, for deterministic testing without the native engine.</param>
    /// <param name="stubProvider">
    /// Resolves a part with no library model, passed through to the deck builder.
    /// </param>
    public static SimulationGateReport Evaluate(
        Schematic schematic,
        IReadOnlyList<SimulationExpectation> expectations,
        SimulationGateOptions? options = null,
        Func<IReadOnlyList<string>, int, SpiceRunResult>? runDeck = null,
        ISpiceStubProvider? stubProvider = null)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(expectations);

        options ??= new SimulationGateOptions();
        // The default runner goes straight to the embedded engine; tests pass a fake so no native
        // engine is needed.
        runDeck ??= static (deck, maxLines) => EmbeddedSpiceEngine.Run(deck, maxLines);

        // An empty report with engineRan false carries no results, so it cannot fail even when
        // not-evaluable counts as failure.
        if (expectations.Count == 0)
        {
            // No declared intent, so there is nothing to check: vacuous pass, no silent
            // open-ended run.
            return new SimulationGateReport(
                [],
                [],
                EngineRan: false,
                Deck: string.Empty)
            {
                TreatNotEvaluableAsFailure = options.TreatNotEvaluableAsFailure
            };
        }

        List<SimulationFinding> findings = [];

        // Derive a bounded transient window from the agent's own declared settle times
        // when the caller did not supply one.
        var checkOptions = new SimulationCheckOptions
        {
            MaxOutputLines = options.MaxOutputLines,
            TransientArguments = options.TransientArguments ?? DeriveTransientArguments(expectations)
        };
        // Deck-build problems go into findings, which every later report carries along with the
        // run's own findings.
        var (deck, deckBuilt) = SimulationCheckService.BuildDeck(schematic, checkOptions, findings, stubProvider);
        var deckText = string.Join(Environment.NewLine, deck);

        if (!deckBuilt)
        {
            // Every expectation is still reported, as NotEvaluable with its tolerance, so callers
            // see one result per expectation.
            return NotEvaluableReport(expectations, findings, deckText, options,
                "The simulation deck could not be built; see findings.");
        }

        SpiceRunResult run;
        try
        {
            // Cancellation is not caught and propagates, so a cancelled run is never reported as
            // an engine fault.
            run = runDeck(deck, options.MaxOutputLines);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Error,
                "Simulation engine fault",
                $"The simulation engine threw {ex.GetType().Name}: {ex.Message}"));
            return NotEvaluableReport(expectations, findings, deckText, options,
                "The simulation engine threw an exception.");
        }

        // Engine availability is checked before success, so a missing engine is a Warning rather
        // than an Error finding.
        if (!run.EngineAvailable)
        {
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Warning,
                "Simulation engine unavailable",
                run.Error ?? "The simulation engine could not be loaded."));
            return NotEvaluableReport(expectations, findings, deckText, options,
                run.Error ?? "The simulation engine was unavailable.");
        }

        if (!run.Succeeded)
        {
            findings.Add(new SimulationFinding(
                SimulationFindingSeverity.Error,
                "Simulation run failed",
                run.Error ?? "The embedded SPICE engine reported a failure."));
            return NotEvaluableReport(expectations, findings, deckText, options,
                run.Error ?? "The simulation run failed.");
        }

        // Names are matched case-insensitively, and a later vector with the same name replaces the
        // earlier one.
        var vectorsByNode = new Dictionary<string, SimulationVector>(StringComparer.OrdinalIgnoreCase);
        foreach (var vector in run.Vectors)
            vectorsByNode[vector.Name] = vector;

        var results = expectations
            .Select(expectation => EvaluateOne(expectation, vectorsByNode, deck))
            .ToList();

        return new SimulationGateReport(results, findings, EngineRan: true, deckText)
        {
            TreatNotEvaluableAsFailure = options.TreatNotEvaluableAsFailure
        };
    }

    // MARK: Private

    private static SimulationGateReport NotEvaluableReport(
        IReadOnlyList<SimulationExpectation> expectations,
        List<SimulationFinding> findings,
        string deckText,
        SimulationGateOptions options,
        string reason)
    {
        var results = expectations
            .Select(expectation => new SimulationExpectationResult(
                expectation,
                SimulationExpectationStatus.NotEvaluable,
                ActualValue: null,
                AbsoluteError: null,
                AppliedTolerance: ComputeTolerance(expectation),
                Message: reason))
            .ToList();

        return new SimulationGateReport(results, findings, EngineRan: false, deckText)
        {
            TreatNotEvaluableAsFailure = options.TreatNotEvaluableAsFailure
        };
    }

    private static bool IsSettleKind(SimulationExpectation expectation) =>
        expectation.Kind is SimulationExpectationKind.NodeVoltageSettled
            or SimulationExpectationKind.RailSettlesWithin;

    /// <summary>
    /// Derives a bounded, modest transient window from the settle kinds' declared
    /// <c>at_time_seconds</c> entries. Returns null when no settle expectation declares
    /// a usable settle time.
    /// </summary>
    private static string? DeriveTransientArguments(IReadOnlyList<SimulationExpectation> expectations)
    {
        var settleTimes = expectations
            .Where(IsSettleKind)
            .Select(e => e.AtTimeSeconds)
            .Where(t => t is { } value && double.IsFinite(value) && value >= 0)
            .Select(t => t!.Value)
            .ToList();

        if (settleTimes.Count == 0)
            return null;

        var latest = settleTimes.Max();
        // The end of the window is the latest settle time plus 5% of it, but never less than 1 ns;
        // for example, 2 ms gives 2.1 ms, split into 200 steps of 10.5 µs.
        var end = latest + Math.Max(latest * TransientWindowPaddingFraction, TransientWindowMinimumPadding);
        var step = end / TransientSampleCount;
        // Invariant culture keeps the decimal point out of locale formats, so the deck parses the
        // same everywhere; the output reads as step then end.
        return step.ToString("G", CultureInfo.InvariantCulture) + " " +
               end.ToString("G", CultureInfo.InvariantCulture);
    }

    private static SimulationExpectationResult EvaluateOne(
        SimulationExpectation expectation,
        IReadOnlyDictionary<string, SimulationVector> vectorsByNode,
        IReadOnlyList<string> deck)
    {
        var tolerance = ComputeTolerance(expectation);

        // Settle kinds are routed before the switch, so they judge the sample at their settle time
        // instead of the first.
        if (IsSettleKind(expectation))
            return EvaluateSettleKind(expectation, vectorsByNode, tolerance);

        return expectation.Kind switch
        {
            SimulationExpectationKind.NodeVoltageOp => EvaluateNodeVoltageOp(expectation, vectorsByNode, tolerance),
            SimulationExpectationKind.DifferentialVoltage => EvaluateDifferential(expectation, vectorsByNode, tolerance),
            SimulationExpectationKind.DividerRatio => EvaluateDividerRatio(expectation, vectorsByNode, deck, tolerance),
            _ => NotEvaluable(expectation, tolerance, $"unsupported expectation kind '{expectation.Kind}'.")
        };
    }

    private static SimulationExpectationResult EvaluateNodeVoltageOp(
        SimulationExpectation expectation,
        IReadOnlyDictionary<string, SimulationVector> vectorsByNode,
        double tolerance)
    {
        if (!TryGetNodeVoltage(expectation.Node, vectorsByNode, useLastSample: false, out var actual))
            return NotEvaluable(expectation, tolerance, $"node '{expectation.Node}' was not solved.");

        return Judge(expectation, actual, tolerance);
    }

    private static SimulationExpectationResult EvaluateSettleKind(
        SimulationExpectation expectation,
        IReadOnlyDictionary<string, SimulationVector> vectorsByNode,
        double tolerance)
    {
        if (expectation.AtTimeSeconds is not { } settleTime ||
            !double.IsFinite(settleTime) || settleTime < 0)
        {
            return NotEvaluable(expectation, tolerance,
                "the expectation's time is missing, negative, or non-finite.");
        }

        if (!vectorsByNode.TryGetValue(TimeVectorName, out var timeAxis) || timeAxis.Values.Count == 0)
            return NotEvaluable(expectation, tolerance, "no transient time axis was solved for this run.");

        var timeValues = timeAxis.Values;
        // The 1 ps slack keeps rounding at the final time point from rejecting a run that did
        // reach the settle time.
        if (timeValues[timeValues.Count - 1] + 1e-12 < settleTime)
        {
            return NotEvaluable(expectation, tolerance,
                $"the transient run stopped at {timeValues[timeValues.Count - 1].ToString("G6", CultureInfo.InvariantCulture)}s, " +
                $"before the requested {settleTime.ToString("G6", CultureInfo.InvariantCulture)}s.");
        }

        if (!TryGetNodeVoltage(expectation.Node, vectorsByNode, useLastSample: true, out var actual))
            return NotEvaluable(expectation, tolerance, $"node '{expectation.Node}' was not solved.");

        // The node is judged at its own settle time, not at the end of the run.
        var settleIndex = 0;
        while (timeValues[settleIndex] + 1e-12 < settleTime)
            settleIndex++;
        var spiceNode = SpiceNetlistExporter.ToSpiceNodeName(expectation.Node);
        if (spiceNode != GroundNode && vectorsByNode.TryGetValue(spiceNode, out var nodeVector))
            actual = nodeVector.Values[Math.Min(settleIndex, nodeVector.Values.Count - 1)];

        return Judge(expectation, actual, tolerance);
    }

    private static SimulationExpectationResult EvaluateDifferential(
        SimulationExpectation expectation,
        IReadOnlyDictionary<string, SimulationVector> vectorsByNode,
        double tolerance)
    {
        if (!TryGetNodeVoltage(expectation.Node, vectorsByNode, useLastSample: false, out var actual) ||
            !TryGetNodeVoltage(expectation.ReferenceNode ?? GroundNode, vectorsByNode, useLastSample: false, out var reference))
        {
            return NotEvaluable(expectation, tolerance, "one or both differential nodes were not solved.");
        }

        return Judge(expectation, actual - reference, tolerance);
    }

    private static SimulationExpectationResult EvaluateDividerRatio(
        SimulationExpectation expectation,
        IReadOnlyDictionary<string, SimulationVector> vectorsByNode,
        IReadOnlyList<string> deck,
        double tolerance)
    {
        if (!TryGetNodeVoltage(expectation.Node, vectorsByNode, useLastSample: false, out var actual))
            return NotEvaluable(expectation, tolerance, $"node '{expectation.Node}' was not solved.");

        // Without an explicit reference node, prefer the largest named DC independent
        // source on the deck; report NotEvaluable only when none exists.
        var referenceNodeName = expectation.ReferenceNode ?? FindSupplyNode(deck);
        if (referenceNodeName is null)
        {
            return NotEvaluable(expectation, tolerance,
                "no reference node was declared and no independent voltage source could be " +
                "identified as the divider's supply.");
        }

        // Near-zero supplies are rejected so the ratio does not blow up or divide by zero.
        if (!TryGetNodeVoltage(referenceNodeName, vectorsByNode, useLastSample: false, out var supply) ||
            Math.Abs(supply) < 1e-12)
        {
            return NotEvaluable(expectation, tolerance,
                $"the divider's reference node '{referenceNodeName}' was zero or unsolved.");
        }

        return Judge(expectation, actual / supply, tolerance);
    }

    /// <summary>
    /// The node driven positive by the deck's largest named independent DC source — a fallback
    /// only when the authored gate omits <c>reference_node</c>. Returns <c>null</c> when no
    /// independent source carries a positive magnitude, which callers report as NotEvaluable.
    /// </summary>
    private static string? FindSupplyNode(IReadOnlyList<string> deck)
    {
        string? node = null;
        var maxMagnitude = 0d;
        foreach (var line in deck)
        {
            var trimmed = line.Trim();
            // Only lines starting with V are considered, so comments, other elements and
            // directives are skipped.
            if (trimmed.Length == 0 || char.ToUpperInvariant(trimmed[0]) != 'V')
                continue; // only independent V sources set a supply level
            var parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4)
                continue;

            // V<name> <pos> <neg> [DC] <value> or V<name> <pos> <neg> <value>
            var isDcKeyword = string.Equals(parts[3], "dc", StringComparison.OrdinalIgnoreCase);
            // Without the DC keyword, the fourth token is taken as the value, so a source that is
            // not DC and has no keyword is skipped only if it fails to parse.
            var hasValue = isDcKeyword ? parts.Length >= 5 : true;
            if (!hasValue)
                continue;
            var valueToken = isDcKeyword ? parts[4] : parts[3];
            if (!EmbeddedSpiceEngine.TryParseSpiceNumber(valueToken, out var dc))
                continue;

            var magnitude = Math.Abs(dc);
            // A strict greater-than keeps the first of several equal-magnitude sources.
            if (magnitude <= maxMagnitude)
                continue;
            maxMagnitude = magnitude;
            // The non-ground terminal is taken; with neither terminal at ground, the positive one
            // wins.
            node = parts[1] == GroundNode ? parts[2] : parts[1];
        }

        // Zero-valued sources never count as a supply, even when they are the only ones.
        return maxMagnitude > 0 ? node : null;
    }

    private static bool TryGetNodeVoltage(
        string? node,
        IReadOnlyDictionary<string, SimulationVector> vectorsByNode,
        bool useLastSample,
        out double value)
    {
        var spiceNode = SpiceNetlistExporter.ToSpiceNodeName(node);
        // Ground always resolves to 0 V, even when the run produced no vector for it.
        if (spiceNode == GroundNode)
        {
            value = 0;
            return true;
        }

        if (!vectorsByNode.TryGetValue(spiceNode, out var vector) || vector.Values.Count == 0)
        {
            value = 0;
            return false;
        }

        // The first sample serves as the operating-point value and the last as the settled value.
        value = useLastSample ? vector.Values[^1] : vector.Values[0];
        return true;
    }

    private static SimulationExpectationResult Judge(
        SimulationExpectation expectation,
        double actual,
        double tolerance)
    {
        var deviation = Math.Abs(actual - expectation.ExpectedValue);
        // The boundary counts as a pass; a NaN actual always fails, because the comparison is
        // false.
        var passed = deviation <= tolerance;

        var actualText = actual.ToString("G6", CultureInfo.InvariantCulture);
        var expectedText = expectation.ExpectedValue.ToString("G6", CultureInfo.InvariantCulture);
        var toleranceText = tolerance.ToString("G6", CultureInfo.InvariantCulture);
        var message = passed
            ? $"{expectation.Kind} '{expectation.Node}' = {actualText} matched {expectedText} within ±{toleranceText}."
            : $"{expectation.Kind} '{expectation.Node}' = {actualText} missed {expectedText} by " +
              $"{deviation.ToString("G6", CultureInfo.InvariantCulture)} (tolerance ±{toleranceText}).";

        return new SimulationExpectationResult(
            expectation,
            passed ? SimulationExpectationStatus.Pass : SimulationExpectationStatus.Fail,
            actual,
            deviation,
            tolerance,
            message);
    }

    private static SimulationExpectationResult NotEvaluable(
        SimulationExpectation expectation,
        double tolerance,
        string reason) =>
        new(expectation, SimulationExpectationStatus.NotEvaluable, null, null, tolerance, reason);

    /// <summary>
    /// Whichever is larger wins: for 5 V with absolute 0.05 and relative 2%, the tolerance is ±0.1.
    /// </summary>
    private static double ComputeTolerance(SimulationExpectation expectation) =>
        Math.Max(
            expectation.AbsoluteTolerance,
            Math.Abs(expectation.ExpectedValue) * expectation.RelativeTolerance);
}
