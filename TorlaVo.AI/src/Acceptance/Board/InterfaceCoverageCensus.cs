using System.Text.RegularExpressions;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Acceptance.Board;

/// <summary>
/// Deterministic STEP 2 census:
/// parse spec/acceptance Interfaces[] phrases into required counts per class and
/// count matching IR parts. Each requirement gets its own match bucket so
/// duplicates (two LED rows) cannot over-count. Hard gate: required &gt; matched.
/// </summary>
public static class InterfaceCoverageCensus
{
    /// <summary>
    /// Builds the Hard interface-coverage gate section from spec Interfaces[] and
    /// the FINAL IR. Returns null when no classifiable interfaces are authored
    /// (SSOT: backward compat -- old specs without Interfaces pass).
    /// </summary>
    public static BoardGateReport.InterfaceCoverageSection? Evaluate(DesignSpec spec, BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(design);
        // Blank phrases are dropped before classification, so a spec of only blank entries returns
        // null like one with none.
        var phrases = spec.Interfaces.Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
        if (phrases.Count == 0)
        {
            return null;
        }

        var rows = phrases.Select(Classify).ToList();

        // "ESD on every port" binds to the sum of all authored Connector counts.
        // Without any Connector count in the same phrase set, the phrase keeps
        // its own parsed count (1 when none was parsed).
        var connectorTotal = rows.Where(r => r.Kind == InterfaceRequirementKind.Connector).Sum(r => r.RequiredCount ?? 0);
        foreach (var esd in rows.Where(r => r.Kind == InterfaceRequirementKind.Esd && IsEveryPortPhrase(r.Phrase)))
        {
            // Example: connector rows of 2 and 3 make an "ESD on every port" row require 5,
            // overriding any number in the ESD phrase itself.
            esd.RequiredCount = connectorTotal > 0 ? connectorTotal : esd.RequiredCount ?? 1;
        }

        // Each kind matches against its own pool and its own consumed set, so one part may count
        // as both a connector and an ESD or LED part.
        MatchRows(rows, InterfaceRequirementKind.Connector, design.Parts
            .Where(IsConnectorPart).ToList());
        MatchRows(rows, InterfaceRequirementKind.Esd, design.Parts
            .Where(IsEsdPart).ToList());
        MatchRows(rows, InterfaceRequirementKind.Led, design.Parts
            .Where(IsLedPart).ToList());

        var entries = rows.Select(r => new BoardGateReport.InterfaceCoverageEntry
        {
            Phrase = r.Phrase,
            Kind = r.Kind,
            RequiredCount = r.RequiredCount,
            MatchedCount = r.MatchedCount,
            // Missing computed when required is authored; indeterminate rows
            // (null required) are never counted against the gate.
            Missing = r.RequiredCount.HasValue ? Math.Max(0, r.RequiredCount.Value - r.MatchedCount) : 0,
            RequiredPinCount = r.PinCount,
            DualColorRequired = r.DualColorRequired,
            DualColorSatisfied = r.DualColorSatisfied,
        }).ToList();

        return new BoardGateReport.InterfaceCoverageSection
        {
            Rows = entries,
            Notes = design.Notes.ToList(),
            MissingConnectorCount = entries.Where(e => e.Kind == InterfaceRequirementKind.Connector).Sum(e => e.Missing),
            MissingEsdCount = entries.Where(e => e.Kind == InterfaceRequirementKind.Esd).Sum(e => e.Missing),
        };
    }

    private static readonly string[] s_dualColorTokens =
        ["dual-color", "dual color", "bicolor", "red/green"];

    /// <summary>Authored 10H multi-color LED packages (deterministic topology rule).</summary>
    private static readonly string[] s_multiColorLedTokens = ["bicolor", "dual", "rgb", "tricolor"];

    /// <summary>
    /// Timeouts bound regex time on authored phrases; a match past two seconds throws rather than
    /// returning.
    /// </summary>
    private static readonly Regex s_pinCountPattern = new(
        @"\(\s*(\d+)\s*-\s*pin\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromSeconds(2));

    private static readonly Regex s_parenPattern = new(
        @"\([^)]*\)",
        RegexOptions.Compiled,
        TimeSpan.FromSeconds(2));

    private static readonly Regex s_versionPattern = new(
        @"\b\d+\.\d+\b",
        RegexOptions.Compiled,
        TimeSpan.FromSeconds(2));

    /// <summary>
    /// Mutable because the ESD "every port" pass rewrites RequiredCount and MatchRows fills
    /// MatchedCount and DualColorSatisfied after classification.
    /// </summary>
    internal sealed class ParsedRow
    {
        public required string Phrase { get; init; }

        public required InterfaceRequirementKind Kind { get; init; }

        public int? RequiredCount { get; set; }

        public int? PinCount { get; init; }

        public bool DualColorRequired { get; init; }

        public int MatchedCount { get; set; }

        public bool DualColorSatisfied { get; set; }
    }

    /// <summary>
    /// Order of the checks decides the kind: a phrase naming both a TVS/ESD device and a port is an
    /// Esd row, and an "LED header" is an Led row, never a Connector row.
    /// </summary>
    internal static ParsedRow Classify(string phrase)
    {
        if (ContainsAny(phrase, "tvs", "esd"))
        {
            return new ParsedRow
            {
                Phrase = phrase,
                Kind = InterfaceRequirementKind.Esd,
                RequiredCount = BoardDesignAssembler.ParseInterfaceCount(phrase),
            };
        }

        if (Regex.IsMatch(phrase, @"(?<![a-z])leds?(?![a-z])", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2)))
        {
            return new ParsedRow
            {
                Phrase = phrase,
                Kind = InterfaceRequirementKind.Led,
                RequiredCount = BoardDesignAssembler.ParseInterfaceCount(phrase),
                DualColorRequired = s_dualColorTokens.Any(t => Contains(phrase, t)),
            };
        }

        // Connector rows: explicit connector/port/header phrases. Strip a
        // parenthesized "(N-pin)" qualifier from the digit scan so a pin-count
        // pin-out spec does not become the count, record it separately, and
        // drop ASCII version/sub-spec numerics like "1.1" (would also be
        // mis-read as 11) so only the real requirement count wins.
        if (ContainsAny(phrase, "port", "header", "connector"))
        {
            int? pinCount = null;
            var pinMatch = s_pinCountPattern.Match(phrase);
            if (pinMatch.Success)
            {
                // The pattern captures only digits, so this parse fails only on a value too large
                // for int.
                pinCount = int.Parse(pinMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }

            // Example: "2x USB 1.1 port (4-pin)" scans as "2x USB   port  ", so the count comes
            // from the 2, while the 4 is kept as PinCount.
            var noParens = s_parenPattern.Replace(phrase, " ");
            var scanText = s_versionPattern.Replace(noParens, " ");
            return new ParsedRow
            {
                Phrase = phrase,
                Kind = InterfaceRequirementKind.Connector,
                RequiredCount = BoardDesignAssembler.ParseInterfaceCount(scanText),
                PinCount = pinCount,
            };
        }

        // Unknown phrases (e.g. "SWD marked") parse to null -- indeterminate,
        // never "1 missing".
        return new ParsedRow
        {
            Phrase = phrase,
            Kind = InterfaceRequirementKind.Unknown,
            RequiredCount = null,
        };
    }

    private static bool IsEveryPortPhrase(string phrase)
    {
        return Contains(phrase, "every") && Contains(phrase, "port");
    }

    /// <summary>
    /// Matches pool parts to requirement rows: each row greedily claims at most
    /// RequiredCount unconsumed parts of its kind. A part is consumed by at most
    /// one row so duplicate rows cannot double-count. A Connector row with
    /// PinCount only claims parts with exactly that many pins.
    /// </summary>
    private static void MatchRows(List<ParsedRow> rows, InterfaceRequirementKind kind, List<DesignPart> pool)
    {
        var consumed = new bool[pool.Count];
        foreach (var row in rows.Where(r => r.Kind == kind))
        {
            int required = row.RequiredCount ?? 0;
            var claimed = new List<DesignPart>();
            // Parts are tried in pool order, so an earlier row can claim a part a later row
            // needed; with a null or zero count the loop never runs and the row matches nothing.
            for (var i = 0; i < pool.Count && claimed.Count < required; i++)
            {
                if (consumed[i])
                {
                    continue;
                }

                var part = pool[i];
                // Pin filter compares against PinNets.Count, so a 4-pin part never satisfies a
                // "(6-pin)" row even when unclaimed; such parts stay free for later rows.
                if (row.PinCount is { } pin && part.PinNets.Count != pin)
                {
                    continue;
                }

                consumed[i] = true;
                claimed.Add(part);
            }

            row.MatchedCount = claimed.Count;

            // Per-package dual-color pin budget (10H, deterministic topology):
            // satisfied when some claimed LED is authored as a multi-color
            // package (bicolor/dual/rgb) OR every required LED supplies two pins.
            if (kind == InterfaceRequirementKind.Led)
            {
                // Because claiming stops at required, claimed.Count never exceeds required, so the
                // two-pins branch can only hold when the pool holds no parts; in practice a
                // multi-color package is what satisfies it.
                row.DualColorSatisfied = row.DualColorRequired
                    && (claimed.Any(IsMultiColorLedPart)
                        || (required > 0 && claimed.Count >= 2 * required));
            }
        }
    }

    private static bool IsConnectorPart(DesignPart part)
    {
        // RefDes prefix test is case-sensitive, unlike the library-id tests.
        return part.RefDes.StartsWith('J')
            || part.SymbolLibId.StartsWith("Connector", StringComparison.OrdinalIgnoreCase)
            || part.FootprintLibId.StartsWith("Connector", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsEsdPart(DesignPart part)
    {
        return Contains(part.SymbolLibId, "esd")
            || Contains(part.SymbolLibId, "tvs")
            || Contains(part.FootprintLibId, "esd")
            || Contains(part.FootprintLibId, "tvs")
            || Contains(part.Value, "esd")
            || Contains(part.Value, "tvs")
            || part.SymbolLibId.StartsWith("Power_Protection", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLedPart(DesignPart part)
    {
        return Contains(part.SymbolLibId, "led")
            || Contains(part.FootprintLibId, "led")
            || Contains(part.Value, "led");
    }

    private static bool IsMultiColorLedPart(DesignPart part)
    {
        return s_multiColorLedTokens.Any(t => Contains(part.SymbolLibId, t) || Contains(part.Value, t));
    }

    private static bool Contains(string text, string token)
    {
        return text.Contains(token, StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsAny(string text, params string[] tokens)
    {
        return tokens.Any(t => Contains(text, t));
    }
}
