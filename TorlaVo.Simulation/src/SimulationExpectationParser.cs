/*
 * Turns one textual EXPECT directive into a SimulationExpectation. TryParse trims the line, splits
 * it on whitespace, checks the leading keyword and that a node and verb are present, then uses the
 * verb (third token) to pick one of five shape parsers. Each shape parser enforces an exact token
 * count, reads numbers with EmbeddedSpiceEngine.TryParseSpiceNumber and the tolerance with
 * TryParseTolerance, and builds an id through MakeId. A failed parse returns false with an error
 * message that quotes the trimmed line. The class holds no state beyond its constants, so calls
 * are independent.
 */
using System;
using System.Globalization;

namespace TorlaVo.Simulation;

/// <summary>
/// Parses EXPECT directives used by the simulation check.
/// Each directive is a single line such as:
/// <c>EXPECT NODE_NAME V 3.3 0.03</c>
/// Tokenised so tolerances can be checked against simulation results.
/// </summary>
public static class SimulationExpectationParser
{
    // EXPECT keyword (matched case-sensitively).
    private const string ExpectKeyword = "EXPECT";
    /// <summary>
    /// Verb tokens matched by the switch in TryParse; a switch on constant strings compares
    /// exactly, so verbs are case-sensitive just like the EXPECT keyword.
    /// </summary>
    private const string VoltageKeyword = "V";
    private const string SettleKeyword = "VSETTLE";
    private const string DiffKeyword = "DIFF";
    private const string RatioKeyword = "RATIO";
    private const string SettlesKeyword = "SETTLES";
    /// <summary>
    /// These two are separators, not verbs, and are checked only at position t[5] in the two timed
    /// shapes.
    /// </summary>
    private const string AtKeyword = "@";
    private const string ByKeyword = "BY";

    /// <summary>
    /// Parses one directive line, returning true with the parsed expectation,
    /// or false (with <paramref name="error"/> populated) on a malformed line.
    /// </summary>
    public static bool TryParse(string line, out SimulationExpectation expectation, out string error)
    {
        // Out parameters must be assigned on every path, so callers should ignore expectation
        // whenever the method returns false.
        expectation = default;
        error = null;

        // Null, empty and whitespace-only lines are rejected here, before Trim is called on the
        // line.
        if (string.IsNullOrWhiteSpace(line))
        {
            error = "the expectation line is empty.";
            return false;
        }

        var trimmed = line.Trim();
        // A null separator array splits on any whitespace character, and RemoveEmptyEntries
        // collapses runs of spaces or tabs, e.g. "  EXPECT  VOUT V 3.3 1% " becomes EXPECT, VOUT,
        // V, 3.3, 1%.
        var tokens = trimmed.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // Ordinal comparison means a lowercase "expect" is rejected.
        if (tokens.Length == 0 || !string.Equals(tokens[0], ExpectKeyword, StringComparison.Ordinal))
        {
            error = $"expected a line starting with '{ExpectKeyword}', got: '{trimmed}'.";
            return false;
        }
        // Requiring at least three tokens keeps the reads of tokens[1] and tokens[2] in range;
        // each shape parser then checks its own exact count.
        if (tokens.Length < 3)
        {
            error = "malformed EXPECT directive (missing node or verb): '" + trimmed + "'.";
            return false;
        }
        var node = tokens[1];
        var verb = tokens[2];
        // Dispatch on the verb to the shape-specific parser.
        var parsed = verb switch
        {
            VoltageKeyword => TryParseNodeVoltageOp(tokens, node, trimmed, out expectation, out error),
            SettleKeyword => TryParseNodeVoltageSettled(tokens, node, trimmed, out expectation, out error),
            DiffKeyword => TryParseDifferential(tokens, node, trimmed, out expectation, out error),
            RatioKeyword => TryParseDividerRatio(tokens, node, trimmed, out expectation, out error),
            SettlesKeyword => TryParseRailSettlesWithin(tokens, node, trimmed, out expectation, out error),
            _ => Reject(trimmed, "unrecognized EXPECT verb '" + verb + "'", out expectation, out error)
        };
        // The chosen arm has already assigned both out parameters, so the result is returned as
        // is.
        return parsed;
    }

    // ---- shape parsers ----------------------------------------------------

    private static bool TryParseNodeVoltageOp(string[] t, string node, string original,
        out SimulationExpectation expectation, out string error)
    {
        // Layout: t[0]=EXPECT, t[1]=node, t[2]=V, t[3]=value, t[4]=tolerance.
        expectation = default;
        // EXPECT <node> V <value> <tol>  -> 5 tokens
        if (t.Length != 5)
        {
            error = "malformed 'V' expectation (expected 'EXPECT <node> V <value> <tol>'): '" + original + "'.";
            return false;
        }
        // Values go through the engine's number parser, so they follow the same number rules as
        // that engine.
        if (!EmbeddedSpiceEngine.TryParseSpiceNumber(t[3], out var value))
        {
            error = $"malformed value '{t[3]}' in: '{original}'.";
            return false;
        }
        // On success TryParseTolerance sets error to null, which is also what leaves this method's
        // error null when it returns true; on failure its message is suffixed with the directive.
        if (!TryParseTolerance(t[4], out var relTol, out var absTol, out error))
        {
            error = error + " in: '" + original + "'.";
            return false;
        }

        // No time or reference node goes into the id, so two V lines on node VOUT both get
        // "NodeVoltageOp:VOUT".
        expectation = new SimulationExpectation(
            id: MakeId(SimulationExpectationKind.NodeVoltageOp, node),
            kind: SimulationExpectationKind.NodeVoltageOp,
            node: node,
            referenceNode: null,
            expectedValue: value,
            relativeTolerance: relTol,
            absoluteTolerance: absTol,
            atTimeSeconds: null,
            originalDirective: original);
        return true;
    }

    private static bool TryParseNodeVoltageSettled(string[] t, string node, string original,
        out SimulationExpectation expectation, out string error)
    {
        // The separator check is combined with the count check, so a wrong separator yields the
        // shape message rather than a number error.
        expectation = default;
        // EXPECT <node> VSETTLE <value> <tol> @ <time>  -> 7 tokens
        if (t.Length != 7 ||
            !string.Equals(t[5], AtKeyword, StringComparison.Ordinal))
        {
            error = "malformed 'VSETTLE' expectation (expected 'EXPECT <node> VSETTLE <value> <tol> @ <time>'): '" + original + "'.";
            return false;
        }
        if (!EmbeddedSpiceEngine.TryParseSpiceNumber(t[3], out var value))
        {
            error = $"malformed value '{t[3]}' in: '{original}'.";
            return false;
        }
        if (!TryParseTolerance(t[4], out var relTol, out var absTol, out error))
        {
            error = error + " in: '" + original + "'.";
            return false;
        }
        // The time token sits after the @ separator at t[6].
        if (!EmbeddedSpiceEngine.TryParseSpiceNumber(t[6], out var atTime))
        {
            error = $"malformed time '{t[6]}' in: '{original}'.";
            return false;
        }

        expectation = new SimulationExpectation(
            id: MakeId(SimulationExpectationKind.NodeVoltageSettled, node, atTimeSeconds: atTime),
            kind: SimulationExpectationKind.NodeVoltageSettled,
            node: node,
            referenceNode: null,
            expectedValue: value,
            relativeTolerance: relTol,
            absoluteTolerance: absTol,
            atTimeSeconds: atTime,
            originalDirective: original);
        return true;
    }

    /// <summary>
    /// Here the node argument is the high side; the low node is read from t[3], which shifts the
    /// value and tolerance one slot right compared with the V shape.
    /// </summary>
    private static bool TryParseDifferential(string[] t, string hi, string original,
        out SimulationExpectation expectation, out string error)
    {
        expectation = default;
        // EXPECT <hi> DIFF <lo> <value> <tol>  -> 6 tokens
        if (t.Length != 6)
        {
            error = "malformed 'DIFF' expectation (expected 'EXPECT <hi> DIFF <lo> <value> <tol>'): '" + original + "'.";
            return false;
        }
        var lo = t[3];
        if (!EmbeddedSpiceEngine.TryParseSpiceNumber(t[4], out var value))
        {
            error = $"malformed value '{t[4]}' in: '{original}'.";
            return false;
        }
        if (!TryParseTolerance(t[5], out var relTol, out var absTol, out error))
        {
            error = error + " in: '" + original + "'.";
            return false;
        }

        // The id joins both nodes in order, e.g. "DifferentialVoltage:A-B", so A DIFF B and B DIFF
        // A get different ids.
        expectation = new SimulationExpectation(
            id: MakeId(SimulationExpectationKind.DifferentialVoltage, hi, referenceNode: lo),
            kind: SimulationExpectationKind.DifferentialVoltage,
            node: hi,
            referenceNode: lo,
            expectedValue: value,
            relativeTolerance: relTol,
            absoluteTolerance: absTol,
            atTimeSeconds: null,
            originalDirective: original);
        return true;
    }

    /// <summary>
    /// Same five-token layout as the V shape; only the kind differs.
    /// </summary>
    private static bool TryParseDividerRatio(string[] t, string node, string original,
        out SimulationExpectation expectation, out string error)
    {
        expectation = default;
        // EXPECT <node> RATIO <value> <tol>  -> 5 tokens
        if (t.Length != 5)
        {
            error = "malformed 'RATIO' expectation (expected 'EXPECT <node> RATIO <value> <tol>'): '" + original + "'.";
            return false;
        }
        if (!EmbeddedSpiceEngine.TryParseSpiceNumber(t[3], out var value))
        {
            error = $"malformed value '{t[3]}' in: '{original}'.";
            return false;
        }
        if (!TryParseTolerance(t[4], out var relTol, out var absTol, out error))
        {
            error = error + " in: '" + original + "'.";
            return false;
        }

        expectation = new SimulationExpectation(
            id: MakeId(SimulationExpectationKind.DividerRatio, node),
            kind: SimulationExpectationKind.DividerRatio,
            node: node,
            referenceNode: null,
            expectedValue: value,
            relativeTolerance: relTol,
            absoluteTolerance: absTol,
            atTimeSeconds: null,
            originalDirective: original);
        return true;
    }

    /// <summary>
    /// Same layout as VSETTLE but with BY as the separator; the settle time is stored in the same
    /// atTimeSeconds field.
    /// </summary>
    private static bool TryParseRailSettlesWithin(string[] t, string node, string original,
        out SimulationExpectation expectation, out string error)
    {
        expectation = default;
        // EXPECT <node> SETTLES <value> <tol> BY <time>  -> 7 tokens
        if (t.Length != 7 || !string.Equals(t[5], ByKeyword, StringComparison.Ordinal))
        {
            error = "malformed 'SETTLES' expectation (expected 'EXPECT <node> SETTLES <value> <tol> BY <time>'): '" + original + "'.";
            return false;
        }
        if (!EmbeddedSpiceEngine.TryParseSpiceNumber(t[3], out var value))
        {
            error = $"malformed value '{t[3]}' in: '{original}'.";
            return false;
        }
        if (!TryParseTolerance(t[4], out var relTol, out var absTol, out error))
        {
            error = error + " in: '" + original + "'.";
            return false;
        }
        if (!EmbeddedSpiceEngine.TryParseSpiceNumber(t[6], out var settleTime))
        {
            error = $"malformed time '{t[6]}' in: '{original}'.";
            return false;
        }

        expectation = new SimulationExpectation(
            id: MakeId(SimulationExpectationKind.RailSettlesWithin, node, atTimeSeconds: settleTime),
            kind: SimulationExpectationKind.RailSettlesWithin,
            node: node,
            referenceNode: null,
            expectedValue: value,
            relativeTolerance: relTol,
            absoluteTolerance: absTol,
            atTimeSeconds: settleTime,
            originalDirective: original);
        return true;
    }

    /// <summary>
    /// Parses a tolerance token of either form: relative
    /// percentage (e.g. "1%" -> relativeTolerance 0.01) or
    /// absolute value (e.g. "0.03" -> absoluteTolerance 0.03).
    /// </summary>
    private static bool TryParseTolerance(string token, out double relativeTolerance, out double absoluteTolerance, out string error)
    {
        // Only one of the two tolerances is set on success; the other stays 0, which tells the
        // caller which form was used.
        relativeTolerance = 0;
        absoluteTolerance = 0;
        error = null;

        // token[..^1] drops the trailing percent sign, e.g. "1%" parses 1 and stores 0.01 as the
        // relative tolerance.
        if (token.EndsWith('%'))
        {
            if (!EmbeddedSpiceEngine.TryParseSpiceNumber(token[..^1], out var pct))
            {
                error = "malformed percentage tolerance '" + token + "'";
                return false;
            }
            relativeTolerance = pct / 100.0;
            return true;
        }

        // A token without a percent sign is absolute and is stored unchanged, e.g. "0.03" gives an
        // absolute tolerance of 0.03.
        if (!EmbeddedSpiceEngine.TryParseSpiceNumber(token, out var abs))
        {
            error = "malformed tolerance '" + token + "'";
            return false;
        }
        absoluteTolerance = abs;
        return true;
    }

    /// <summary>
    /// Builds a stable id for an expectation from its kind, node,
    /// optional reference node and optional time.
    /// </summary>
    private static string MakeId(SimulationExpectationKind kind, string node, double? atTimeSeconds = null, string referenceNode = null)
    {
        // The kind is formatted by its enum member name, e.g. "DividerRatio:VDIV".
        var id = $"{kind}:{node}";
        if (referenceNode is not null)
        {
            id += "-" + referenceNode;
        }
        if (atTimeSeconds is not null)
        {
            // Invariant culture with "G" keeps a period as the decimal separator on any locale,
            // e.g. 0.005 becomes "0.005" and 1e-7 becomes "1E-07".
            id += "@" + atTimeSeconds.Value.ToString("G", CultureInfo.InvariantCulture);
        }
        return id;
    }

    /// <summary>
    /// Reject has the same out-parameter shape as the shape parsers, so the switch's default arm
    /// can return a bool like the other arms.
    /// </summary>
    private static bool Reject(string original, string reason, out SimulationExpectation expectation, out string error)
    {
        expectation = default;
        error = reason + ": '" + original + "'.";
        return false;
    }
}
