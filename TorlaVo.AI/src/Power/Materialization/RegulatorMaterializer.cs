using TorlaVo.AI.Ir;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power;
using TorlaVo.Core.Power.Materialization;
using TorlaVo.Core.Power.Selection;

namespace TorlaVo.AI.Power.Materialization;

/// <summary>
/// Materializes the converter sites into concrete parts on the reviewed
/// <see cref="BoardDesign"/> with no simulator and no write: each
/// <see cref="ConverterMaterializationJob"/> becomes the chosen regulator plus its
/// support passives, replacing (or adding to) the generic topology part.
///
/// <para><b>Symbol-safety contract.</b> The regulator symbol is always resolved through
/// the consented <see cref="IRegulatorSymbolSource"/> and proven by
/// <see cref="RegulatorSymbolValidator"/>; a selected part with no valid symbol is left
/// as a generic topology and reported, never shipped as a guessed pinout. Support
/// passives use the always-available KiCad <c>Device</c> library.</para>
/// </summary>
public static class RegulatorMaterializer
{
    /// <summary>Apply every materializable job; returns non-fatal warnings (never throws).</summary>
    public static async Task<IReadOnlyList<string>> MaterializeAsync(
        BoardDesign design, IReadOnlyList<ConverterMaterializationJob> jobs,
        IRegulatorSymbolSource symbolSource, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(symbolSource);

        List<string> warnings = [];
        // One allocator serves every job, so designators stay unique across all converters added
        // in this call.
        RefDesAllocator alloc = new(design.Parts.Select(p => p.RefDes));

        foreach (ConverterMaterializationJob job in jobs)
        {
            RegulatorSolution solution = job.Solution;
            ConverterSite site = job.Site;
            // A job without a chosen part is only reported; the design is left untouched for it.
            if (!solution.Found || solution.Part is null)
            {
                warnings.Add($"Converter {site.Reference}: no regulator selected; left as generic.");
                continue;
            }

            RegulatorCandidate part = solution.Part;
            SymbolRequest request = BuildRequest(part);

            ResolvedSymbol? resolved = await symbolSource
                .ResolveAsync(request, cancellationToken).ConfigureAwait(false);
            if (resolved is null)
            {
                warnings.Add($"Converter {site.Reference}: no symbol for '{part.Mpn}'; left as generic.");
                continue;
            }

            // A resolved symbol still has to pass validation against the requested pin roles
            // before anything is placed.
            SymbolValidation validation =
                RegulatorSymbolValidator.Validate(resolved.Symbol, request, resolved.Origin);
            if (!validation.IsValid)
            {
                warnings.Add($"Converter {site.Reference}: symbol for '{part.Mpn}' rejected "
                    + $"({string.Join("; ", validation.Problems)}); left as generic.");
                continue;
            }

            // Design changes happen only here, after every check passed, so a rejected job never
            // removes the generic part.
            ApplyJob(design, site, part, solution.Support, resolved, alloc);
        }

        return warnings;
    }

    private static SymbolRequest BuildRequest(RegulatorCandidate part)
    {
        List<RegulatorPinRole> wanted =
        [
            RegulatorPinRole.Vin, RegulatorPinRole.Vout, RegulatorPinRole.Gnd,
        ];
        // Feedback is requested only for adjustable parts and the switch node only for switchers,
        // matching the roles ApplyJob places.
        if (part.IsAdjustable) wanted.Add(RegulatorPinRole.Feedback);
        if (IsSwitcher(part.Kind)) wanted.Add(RegulatorPinRole.Switch);
        return new SymbolRequest(part.Mpn, part.Kind, part.IsAdjustable, wanted);
    }

    private static void ApplyJob(
        BoardDesign design, ConverterSite site, RegulatorCandidate part,
        IReadOnlyList<SupportComponent> support, ResolvedSymbol resolved,
        RefDesAllocator alloc)
    {
        // Replace the generic topology part, if the allowed action named one.
        if (!string.IsNullOrEmpty(site.ReplacePartRefDes))
        {
            // The removal runs before any new reference designator is used; the allocator was
            // seeded with the old parts, so the freed designator is not handed out again.
            _ = design.Parts.RemoveAll(p => string.Equals(
                p.RefDes, site.ReplacePartRefDes, StringComparison.Ordinal));
        }

        // The IC's pins follow the part's pinout so pins are never guessed:
        // the role map keys by the IC's own pin names (or numbers).
        IReadOnlyDictionary<RegulatorPinRole, LibSymbolPin> roleMap =
            RegulatorPinMapper.Map(resolved.Symbol);
        // The designator is taken before the FB and SW net names are built, so those nets are
        // private to this IC, e.g. "U3_FB" and "U3_SW".
        string icRefDes = alloc.Next("U");
        string fbNet = icRefDes + "_FB";
        string swNet = icRefDes + "_SW";
        Dictionary<string, string> icPinNets = new(StringComparer.Ordinal);
        void Place(RegulatorPinRole role, string net)
        {
            // A role the symbol does not expose is skipped quietly, so an optional pin such as
            // enable costs nothing when absent.
            if (!roleMap.TryGetValue(role, out LibSymbolPin? pin))
            {
                return;
            }
            // A pin is keyed by its name when it has one, else by its number, matching how the
            // role map identifies pins; two roles mapped to the same pin end with the later role's
            // net.
            string key = string.IsNullOrEmpty(pin.Name) ? pin.Number : pin.Name;
            icPinNets[key] = net;
            design.Nets.Add(net);
        }

        Place(RegulatorPinRole.Vin, site.InNet);
        Place(RegulatorPinRole.Vout, site.OutNet);
        Place(RegulatorPinRole.Gnd, site.GndNet);
        // An enable pin, when present, is tied to the input so the part is active.
        Place(RegulatorPinRole.Enable, site.InNet);
        if (part.IsAdjustable)
        {
            Place(RegulatorPinRole.Feedback, fbNet);
        }
        if (IsSwitcher(part.Kind))
        {
            Place(RegulatorPinRole.Switch, swNet);
        }

        design.Parts.Add(new DesignPart
        {
            RefDes = icRefDes,
            Value = part.Mpn,
            SymbolLibId = resolved.SymbolLibId,
            FootprintLibId = resolved.FootprintLibId,
            BlockInstance = site.BlockInstance,
            PinNets = icPinNets,
        });
        AddRequiredSymbol(design, resolved.SymbolLibId);
        AddRequiredFootprint(design, resolved.FootprintLibId);

        foreach (SupportComponent c in support)
        {
            (string a, string b) = WiringFor(c, part, site, fbNet, swNet);
            AddPassive(design, alloc, c, site.BlockInstance, a, b);
        }
    }

    /// <summary>
    /// Wire a support component from its role. Inputs and input decoupling near the input
    /// net, output caps near out, the inductor across the switch node, and the feedback
    /// divider across the FB net. Unrecognized classes fall back to output decoupling.
    /// </summary>
    private static (string A, string B) WiringFor(
        SupportComponent support, RegulatorCandidate part, ConverterSite site,
        string fbNet, string swNet)
    {
        // Role text is upper-cased so the Contains checks below match regardless of casing.
        string role = support.Role.ToUpperInvariant();
        switch (support.Class)
        {
            case "C":
                // Only a role containing "INPUT" goes to the input net; every other capacitor is
                // treated as output decoupling.
                return role.Contains("INPUT", StringComparison.Ordinal)
                    ? (site.InNet, site.GndNet) : (site.OutNet, site.GndNet);
            case "L":
                // A boost puts the inductor from the input to the switch node; buck and buck-boost
                // put it from the switch node to the output.
                return part.Kind == ConverterKind.Boost
                    ? (site.InNet, swNet) : (swNet, site.OutNet);
            // Feedback divider: the top/R1 leg from OUT to FB, the bottom/R2 leg FB to ground.
            case "R" when role.Contains("R1", StringComparison.Ordinal)
                || role.Contains("TOP", StringComparison.Ordinal):
                return (site.OutNet, fbNet);
            // Any resistor not named as the top leg becomes the bottom leg, so a divider's role
            // text must contain "R1" or "TOP" to land between OUT and FB.
            case "R":
                return (fbNet, site.GndNet);
            default:
                return (site.OutNet, site.GndNet);
        }
    }

    private static void AddPassive(
        BoardDesign design, RefDesAllocator alloc, SupportComponent support,
        string blockInstance, string netA, string netB)
    {
        // Classes other than C, L and R fall back to a capacitor symbol, matching the
        // output-decoupling wiring they get in WiringFor.
        string symbol = support.Class switch { "C" => "Device:C", "L" => "Device:L", "R" => "Device:R", _ => "Device:C" };
        string footprint = FootprintPicker.ForPassive(support.Class, support.Value);
        design.Parts.Add(new DesignPart
        {
            RefDes = alloc.Next(support.Class),
            Value = support.Display,
            SymbolLibId = symbol,
            FootprintLibId = footprint,
            BlockInstance = blockInstance,
            PinNets = new(StringComparer.Ordinal) { ["1"] = netA, ["2"] = netB },
        });
        design.Nets.Add(netA);
        design.Nets.Add(netB);
        AddRequiredSymbol(design, symbol);
        AddRequiredFootprint(design, footprint);
    }

    /// <summary>
    /// Every other kind is treated as linear, with no switch node or inductor wiring.
    /// </summary>
    private static bool IsSwitcher(ConverterKind kind) =>
        kind is ConverterKind.BuckBoost or ConverterKind.Buck or ConverterKind.Boost;

    private static void AddRequiredSymbol(BoardDesign design, string libId)
    {
        // Required ids are kept free of duplicates, since several converters can share one symbol.
        if (!design.RequiredSymbolLibIds.Contains(libId, StringComparer.Ordinal))
        {
            design.RequiredSymbolLibIds.Add(libId);
        }
    }

    private static void AddRequiredFootprint(BoardDesign design, string footprintLibId)
    {
        // Only the library nickname before the first colon is recorded; an id with no colon, or
        // one starting with a colon, adds no nickname rather than recording an empty one.
        int colon = footprintLibId.IndexOf(':', StringComparison.Ordinal);
        if (colon <= 0)
        {
            return;
        }
        string nickname = footprintLibId[..colon];
        if (!design.RequiredFootprintNicknames.Contains(nickname, StringComparer.Ordinal))
        {
            design.RequiredFootprintNicknames.Add(nickname);
        }
    }
}
