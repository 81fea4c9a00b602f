/*
 * Checks a compiled board design against free-text design requirements and reports four kinds of
 * electrical-topology findings. These are LED nets that do not reach an active driver, off-board
 * connectors whose positive rail has no TVS/ESD-class device, required network classes missing
 * from the parts, and connector, ESD or LED pins on nets that no other pin shares. Evaluate
 * decides whether to run at all and builds one net-to-pin index, which the LED and single-endpoint
 * checks share. Parts are classified by case-insensitive substring or prefix tests on reference
 * designator, symbol library id, footprint library id and value. Each finding list is sorted
 * ordinally, so the output does not depend on part order.
 */
using System.Text.RegularExpressions;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Acceptance.Board;

/// <summary>
/// Deterministic electrical-topology census over compiled board IR against design-intent requirements.
/// Strictly additive and signal-pivoted: no knowledge of any named part or port.
/// </summary>
public static class ElectricalTopologyCensus
{
    /// <summary>
    /// Each entry pairs a report name with a test on the joined requirement text and a test on
    /// parts. A class is evaluated only when its text test matches; for example, a requirement
    /// mentioning "PMIC" activates PowerManagement.
    /// </summary>
    private static readonly (string Name, Func<string, bool> Class, Func<DesignPart, bool> Match)[] s_requiredNetworkClasses =
    [
        ("Jumper", t => Contains(t, "jumper"), IsJumperPart),
        ("PowerManagement", t => Contains(t, "power-management") || Contains(t, "power management")
            || Contains(t, "power-switch") || Contains(t, "power switch") || Contains(t, "pmic"), IsPowerManagementPart),
        ("BulkCaps", t => Contains(t, "bulk"), IsBulkCapPart),
    ];

    /// <summary>
    /// Returns null when the board has no connector, ESD or LED part, no requirement asks for rail
    /// TVS/ESD protection, and no network class is mentioned. Otherwise all four checks run and
    /// fill one section.
    /// </summary>
    public static BoardGateReport.ElectricalTopologySection? Evaluate(DesignSpec spec, BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(design);

        bool isMockBoard = design.Parts.Any(p => IsConnectorPart(p) || IsEsdPart(p) || IsLedPart(p));
        // Descriptions are joined so that class keywords are searched across every requirement at
        // once. The separator keeps the end of one description from fusing with the start of the
        // next.
        string reqText = string.Join(" \n ", spec.AdditionalRequirements.Select(r => r.Description));
        bool railProt = spec.AdditionalRequirements.Any(r => IsRailProtectionPhrase(r.Description));
        bool netClassified = s_requiredNetworkClasses.Any(c => c.Class(reqText));
        if (!isMockBoard && !railProt && !netClassified) return null;

        Dictionary<string, List<(string refDes, string pin)>> endpoints = IndexEndpoints(design);
        // Parts inside centerpiece block instances are the recognized LED drivers.
        HashSet<string> centerpieceRefDes = new(design.Parts.Where(p => design.CenterpieceBlockInstances.Contains(p.BlockInstance)).Select(p => p.RefDes));

        // The heuristic raw-driver fallback is allowed only for synthesized designs that have no
        // centerpiece block at all.
        bool allowRawActiveDrivers = spec.Archetype == DesignArchetype.Synthesized && design.CenterpieceBlockInstances.Count == 0;
        (int ledCount, List<string> ledFindings) = EvaluateDrivenLed(design, endpoints, centerpieceRefDes, allowRawActiveDrivers);
        (int portCount, int railProtCount, List<string> railFindings) = EvaluateRailEsd(spec, design);
        (List<BoardGateReport.RequiredNetworkEntry> netEntries, int missingNets) = EvaluateRequiredNetworks(reqText, design);
        List<string> singleEndpoint = EvaluateSingleEndpointInterfaceNets(design, endpoints);

        return new BoardGateReport.ElectricalTopologySection
        {
            LedRequirementNetCount = ledCount,
            UndrivenLedNetCount = ledFindings.Count,
            UndrivenLedFindings = ledFindings,
            PortCount = portCount,
            RailProtectedPortCount = railProtCount,
            UnprotectedRailPortFindings = railFindings,
            RequiredNetworks = netEntries,
            RequiredNetworkCount = netEntries.Count,
            MissingRequiredNetworkCount = missingNets,
            SingleEndpointInterfaceNetCount = singleEndpoint.Count,
            SingleEndpointInterfaceNetFindings = singleEndpoint,
        };
    }

    /// <summary>
    /// Returns the number of distinct non-power boundary nets examined and one finding for each net
    /// that lacks two or more endpoints including a driver. A net shared by several LEDs is
    /// examined and reported once.
    /// </summary>
    private static (int LedCount, List<string> Findings) EvaluateDrivenLed(
        BoardDesign design,
        Dictionary<string, List<(string, string)>> endpoints,
        HashSet<string> centerpieceRefDes,
        bool allowRawActiveDrivers)
    {
        List<string> findings = [];
        HashSet<string> boundaryNets = new(StringComparer.Ordinal);
        // Reference designators that appear on more than one part are dropped so that lookups are
        // unambiguous. Such a part is never followed as a series resistor.
        Dictionary<string, DesignPart> partsByRefDes = design.Parts
            .GroupBy(part => part.RefDes, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);

        HashSet<string> driverRefDes = [];
        foreach (string refDes in centerpieceRefDes)
        {
            driverRefDes.Add(refDes);
        }

        // The fallback applies only when the centerpiece set is empty, so heuristic drivers never
        // mix with centerpiece drivers.
        if (driverRefDes.Count == 0 && allowRawActiveDrivers)
            driverRefDes = design.Parts.Where(IsConservativeRawSignalDriver).Select(p => p.RefDes).ToHashSet(StringComparer.Ordinal);

        foreach (DesignPart led in design.Parts.Where(IsLedPart).OrderBy(part => part.RefDes, StringComparer.Ordinal))
        {
            foreach (KeyValuePair<string, string> pair in led.PinNets.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                // Example: if LED D1 has a pin on net N1, N1 holds only D1's pin and R1.1, and
                // R1.2 is on LED_CTRL, then LED_CTRL is the net that gets judged.
                string boundaryNet = ResolveLedBoundaryNet(led, pair.Value, endpoints, partsByRefDes);
                if (TorlaVo.Core.DesignQuality.PowerNetClassifier.IsGround(boundaryNet)
                    || TorlaVo.Core.DesignQuality.PowerNetClassifier.IsSupplyRail(boundaryNet))
                {
                    // Power rails are not signal-provenance questions and would inflate the count.
                    continue;
                }
                // Add returns false for a net that an earlier LED pin already resolved to, which
                // keeps the count and the findings free of duplicates.
                if (!boundaryNets.Add(boundaryNet))
                {
                    continue;
                }
                List<(string RefDes, string Pin)> attached = endpoints.TryGetValue(boundaryNet, out List<(string, string)>? refs) ? refs : [];
                bool hasDriverPeer = attached.Any(endpoint => driverRefDes.Contains(endpoint.RefDes));
                // A driver peer alone is not enough; the net also needs at least two endpoints.
                if (attached.Count >= 2 && hasDriverPeer) continue;
                findings.Add($"{led.BlockInstance} net '{boundaryNet}': {attached.Count} endpoint(s){(hasDriverPeer ? string.Empty : ", none on a recognized signal driver")} — not driven by an active device.");
            }
        }

        findings.Sort(StringComparer.Ordinal);
        return (boundaryNets.Count, findings);
    }

    private static string ResolveLedBoundaryNet(
        DesignPart led,
        string startNet,
        Dictionary<string, List<(string RefDes, string Pin)>> endpoints,
        Dictionary<string, DesignPart> partsByRefDes)
    {
        // The walk is followed only when the start net has exactly two pins and exactly one of
        // them belongs to this LED. Otherwise the LED pin's own net is the boundary.
        if (!endpoints.TryGetValue(startNet, out List<(string RefDes, string Pin)>? connections)
            || connections.Count != 2
            || connections.Count(endpoint => endpoint.RefDes.Equals(led.RefDes, StringComparison.Ordinal)) != 1)
        {
            return startNet;
        }

        string seriesRefDes = connections.Single(endpoint => !endpoint.RefDes.Equals(led.RefDes, StringComparison.Ordinal)).RefDes;
        // Only an unambiguous part that is a two-pin resistor with distinct nets is walked
        // through. Anything else stops the walk.
        if (!partsByRefDes.TryGetValue(seriesRefDes, out DesignPart? seriesPart) || !IsExactTwoPinResistor(seriesPart))
        {
            return startNet;
        }

        // The resistor's pin net other than the start net is the boundary. The one-element check
        // falls back to the start net if that net cannot be isolated.
        string[] otherNets = seriesPart.PinNets.Values.Where(net => !net.Equals(startNet, StringComparison.Ordinal)).Distinct(StringComparer.Ordinal).ToArray();
        return otherNets.Length == 1 ? otherNets[0] : startNet;
    }

    /// <summary>
    /// The prefix test accepts any symbol id beginning with "Device:R", case-insensitively,
    /// provided it has exactly two pins on two different nets.
    /// </summary>
    private static bool IsExactTwoPinResistor(DesignPart part)
        => part.SymbolLibId.StartsWith("Device:R", StringComparison.OrdinalIgnoreCase)
           && part.PinNets.Count == 2
           && part.PinNets.Values.Distinct(StringComparer.Ordinal).Count() == 2;

    private static bool IsConservativeRawSignalDriver(DesignPart part)
    {
        // The designator test is a case-sensitive check of the first character.
        if (!part.RefDes.StartsWith('U') && !part.RefDes.StartsWith('Q'))
            return false;
        // Three or more distinct pin nets guarantees at least one signal input for a typical active device.
        return part.PinNets.Values.Distinct(StringComparer.Ordinal).Count() >= 3 && !IsConnectorPart(part) && !IsLedPart(part) && !IsEsdPart(part);
    }

    /// <summary>
    /// Returns zeros and no findings unless some requirement asks for rail TVS/ESD protection.
    /// Anchor connectors are neither counted nor checked.
    /// </summary>
    private static (int PortCount, int ProtectedCount, List<string> Findings) EvaluateRailEsd(DesignSpec spec, BoardDesign design)
    {
        if (!spec.AdditionalRequirements.Any(r => IsRailProtectionPhrase(r.Description)))
            return (0, 0, new List<string>());

        List<DesignPart> connectors = design.Parts.Where(p => IsConnectorPart(p) && !p.IsAnchorConnector).OrderBy(p => p.RefDes, StringComparer.Ordinal).ToList();
        List<DesignPart> esdParts = design.Parts.Where(IsEsdPart).ToList();
        List<string> findings = [];
        int protectedCount = 0;
        foreach (DesignPart connector in connectors)
        {
            // Only the first positive-rail net in the connector's PinNets enumeration order is
            // checked; any other rail pins are ignored.
            string? railNet = connector.PinNets.Values.FirstOrDefault(TorlaVo.Core.DesignQuality.PowerNetClassifier.IsPositiveRail);
            // Any ESD-class part with any pin on that rail counts as protection; its placement and
            // other pins are not examined.
            bool protectedConnector = railNet != null && esdParts.Any(e => e.PinNets.ContainsValue(railNet));
            if (protectedConnector) protectedCount++; else findings.Add(railNet == null ? $"{connector.RefDes}: no positive-rail pin identified; rail protection cannot be verified." : $"{connector.RefDes}: rail net '{railNet}' carries no TVS/ESD-class device.");
        }

        findings.Sort(StringComparer.Ordinal);
        return (connectors.Count, protectedCount, findings);
    }

    /// <summary>
    /// A class is marked present when some matching part touches a positive rail, and the part with
    /// the lowest designator is reported. Classes not mentioned in the text produce no entry.
    /// </summary>
    private static (List<BoardGateReport.RequiredNetworkEntry> Entries, int MissingCount) EvaluateRequiredNetworks(string reqText, BoardDesign design)
    {
        List<BoardGateReport.RequiredNetworkEntry> entries = [];
        foreach ((string name, Func<string, bool> cls, Func<DesignPart, bool> partMatch) in s_requiredNetworkClasses)
        {
            if (!cls(reqText)) continue;
            DesignPart? match = design.Parts.Where(p => partMatch(p) && p.PinNets.Values.Any(TorlaVo.Core.DesignQuality.PowerNetClassifier.IsPositiveRail)).OrderBy(p => p.RefDes, StringComparer.Ordinal).FirstOrDefault();
            entries.Add(new BoardGateReport.RequiredNetworkEntry { ClassName = name, Present = match != null, MatchedByReference = match?.RefDes });
        }

        // MissingCount is the number of emitted entries with Present false, so it never exceeds
        // the entry count.
        return (entries, entries.Count(e => !e.Present));
    }

    private static List<string> EvaluateSingleEndpointInterfaceNets(BoardDesign design, Dictionary<string, List<(string, string)>> endpoints)
    {
        List<string> findings = [];
        foreach (DesignPart part in design.Parts)
        {
            if (!(IsConnectorPart(part) || IsEsdPart(part) || IsLedPart(part))) continue;
            foreach ((string pin, string net) in part.PinNets)
            {
                // The index is built from the same parts, so every pin's net has at least this
                // pin, and a count of 1 means no other pin shares it.
                int count = endpoints.TryGetValue(net, out List<(string, string)>? refs) ? refs.Count : 0;
                if (count == 1) findings.Add($"{part.RefDes}.{pin} net '{net}': single endpoint (only this pin references it).");
            }
        }

        findings.Sort(StringComparer.Ordinal);
        return findings;
    }

    /// <summary>
    /// Maps each net name, compared ordinally, to every (reference designator, pin) pair on it.
    /// Entries follow the order of Parts and then of each part's PinNets.
    /// </summary>
    private static Dictionary<string, List<(string, string)>> IndexEndpoints(BoardDesign design)
    {
        Dictionary<string, List<(string, string)>> endpoints = new(StringComparer.Ordinal);
        foreach (DesignPart part in design.Parts)
            foreach ((string pin, string net) in part.PinNets)
            {
                if (!endpoints.TryGetValue(net, out List<(string, string)>? list)) { list = []; endpoints[net] = list; }
                list.Add((part.RefDes, pin));
            }
        return endpoints;
    }

    /// <summary>
    /// Both "rail" and one of "tvs" or "esd" must appear; "TVS on the 5V rail" qualifies, but "ESD
    /// protection on USB data" does not.
    /// </summary>
    private static bool IsRailProtectionPhrase(string text)
        => !string.IsNullOrWhiteSpace(text) && ContainsAny(text, ["tvs", "esd"]) && Contains(text, "rail");

    private static bool IsJumperPart(DesignPart part) => Contains(part.SymbolLibId, "jumper") || Contains(part.FootprintLibId, "jumper") || Contains(part.Value, "jumper");

    /// <summary>
    /// "power" alone is not enough; it must appear together with "switch" or "management" in the
    /// same field.
    /// </summary>
    private static bool IsPowerManagementPart(DesignPart part)
        => Contains(part.Value, "pmic") || Contains(part.SymbolLibId, "pmic")
           || Contains(part.Value, "load switch") || Contains(part.SymbolLibId, "load_switch")
           || (Contains(part.Value, "power") && (Contains(part.Value, "switch") || Contains(part.Value, "management")))
           || (Contains(part.SymbolLibId, "power") && (Contains(part.SymbolLibId, "switch") || Contains(part.SymbolLibId, "management")));

    /// <summary>
    /// Only the three listed capacitor symbols qualify, and their value must parse to at least the
    /// floor; 22 µF passes and 4.7 µF fails.
    /// </summary>
    private static bool IsBulkCapPart(DesignPart part)
        => part.SymbolLibId is "Device:C" or "Device:CP" or "Device:C_Polarized"
           && TorlaVo.Core.DesignQuality.CapacitorValue.TryParseFarads(part.Value, out double farads)
           && farads >= BulkCapFaradsFloor;

    /// <summary>
    /// Any one of the three tests suffices, so a part from a "Connector" footprint library counts
    /// even without a J designator.
    /// </summary>
    private static bool IsConnectorPart(DesignPart part) => part.RefDes.StartsWith('J') || part.SymbolLibId.StartsWith("Connector", StringComparison.OrdinalIgnoreCase) || part.FootprintLibId.StartsWith("Connector", StringComparison.OrdinalIgnoreCase);

    private static bool IsEsdPart(DesignPart part) => Contains(part.SymbolLibId, "esd") || Contains(part.SymbolLibId, "tvs") || Contains(part.FootprintLibId, "esd") || Contains(part.FootprintLibId, "tvs") || Contains(part.Value, "esd") || Contains(part.Value, "tvs") || part.SymbolLibId.StartsWith("Power_Protection", StringComparison.OrdinalIgnoreCase);

    private static bool IsLedPart(DesignPart part) => Contains(part.SymbolLibId, "led") || Contains(part.FootprintLibId, "led") || Contains(part.Value, "led");

    /// <summary>
    /// All substring tests in this class are case-insensitive, so "TVS", "Tvs" and "tvs" match
    /// alike.
    /// </summary>
    private static bool Contains(string text, string token) => text.Contains(token, StringComparison.OrdinalIgnoreCase);

    private static bool ContainsAny(string text, params string[] tokens) => tokens.Any(t => Contains(text, t));

    /// <summary>
    /// 1e-5 F is 10 µF, the smallest value IsBulkCapPart accepts.
    /// </summary>
    private const double BulkCapFaradsFloor = 1e-5;
}
