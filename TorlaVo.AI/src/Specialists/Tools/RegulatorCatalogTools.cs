/*
 * Two Semantic Kernel functions give the model access to a regulator catalog: one lists the
 * catalog entries, optionally filtered by converter kind; the other passes the entries of one kind
 * to RegulatorScorer.Pick and sizes the chosen part's passives with PassiveSizer.Size. Both return
 * JSON text from SpecialistToolJson. Invalid input returns a Fail string, while a valid request
 * that no part satisfies returns a normal result with a null selection.
 */
using System.ComponentModel;
using Microsoft.SemanticKernel;
using TorlaVo.Core.Power;
using TorlaVo.Core.Power.Catalog;
using TorlaVo.Core.Power.Selection;

namespace TorlaVo.AI.Specialists.Tools;

/// <summary>
/// The seeded regulator catalog as tools: list its parts with their datasheet ratings, and pick
/// the part for one converter (<see cref="RegulatorScorer"/>) with its sized support passives
/// (<see cref="PassiveSizer"/>).
/// </summary>
public sealed class RegulatorCatalogTools
{
    private const string ListToolName = "list_regulators";
    private const string SelectToolName = "select_regulator";

    private readonly RegulatorCatalog _catalog;

    /// <summary>
    /// The parameterless constructor binds the tools to RegulatorCatalog.Default.
    /// </summary>
    public RegulatorCatalogTools() : this(RegulatorCatalog.Default) { }

    public RegulatorCatalogTools(RegulatorCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        _catalog = catalog;
    }

    [KernelFunction(ListToolName)]
    [Description("Lists the regulator catalog's parts with their stated ratings (input range, output, current, dropout, feedback reference). kind filters by LDO, buck, boost or buck-boost; empty lists all.")]
    public string ListRegulators([Description("LDO, buck, boost, buck-boost, or empty for all.")] string kind = "")
    {
        // A null filter keeps every entry, so an empty or blank kind lists the whole catalog.
        ConverterKind? filter = null;
        if (!string.IsNullOrWhiteSpace(kind))
        {
            if (!TryParseKind(kind, out ConverterKind parsed))
            {
                return SpecialistToolJson.Fail(SpecialistToolJson.Inv($"unknown kind '{kind}'; use LDO, buck, boost or buck-boost."), ListToolName);
            }

            filter = parsed;
        }

        // The list is materialized so the reported count and the serialized parts always agree.
        var parts = _catalog.Entries.Where(p => filter is null || p.Kind == filter).ToList();
        return SpecialistToolJson.Serialize(new { count = parts.Count, parts });
    }

    [KernelFunction(SelectToolName)]
    [Description("Picks the catalog regulator for one converter (kind, nominal input V, output V, output current A): the qualifying part with the least current headroom, its support passives and the assumptions behind them, or why no part qualifies.")]
    public string SelectRegulator(
        [Description("LDO, buck, boost or buck-boost.")] string kind,
        [Description("Nominal input voltage in volts (> 0).")] double vinV,
        [Description("Output voltage in volts (> 0).")] double voutV,
        [Description("Output current in amps (>= 0).")] double ioutA)
    {
        // Finiteness is checked before the kind is parsed, so a non-finite figure is reported even
        // when the kind is also wrong.
        string? nonFinite = SpecialistToolJson.RequireAllFinite(SelectToolName, (vinV, nameof(vinV)), (voutV, nameof(voutV)), (ioutA, nameof(ioutA)));
        if (nonFinite is not null) { return nonFinite; }
        if (!TryParseKind(kind, out ConverterKind parsed))
        {
            return SpecialistToolJson.Fail(SpecialistToolJson.Inv($"unknown kind '{kind}'; use LDO, buck, boost or buck-boost."), SelectToolName);
        }

        // A zero output current is allowed; a zero or negative voltage is not.
        if (!(vinV > 0) || !(voutV > 0) || ioutA < 0)
        {
            return SpecialistToolJson.Fail("need vinV > 0, voutV > 0 and ioutA >= 0.", SelectToolName);
        }

        var spec = new RegulatorSpec(parsed, vinV, voutV, ioutA);
        // Only entries of the requested kind reach the scorer, and its reasons are returned
        // whether or not a part is chosen.
        var (ok, chosen, reasons) = RegulatorScorer.Pick(spec, _catalog.Entries.Where(p => p.Kind == parsed).ToList());
        if (!ok || chosen is null)
        {
            // This is a successful result, not a failure envelope: selected is null and the
            // reasons explain the refusal.
            return SpecialistToolJson.Serialize(new { selected = (string?)null, reasons });
        }

        var (support, assumptions) = PassiveSizer.Size(spec, chosen);
        return SpecialistToolJson.Serialize(new { selected = chosen.Mpn, part = chosen, support, assumptions, reasons });
    }

    /// <summary>
    /// Hyphens and underscores are removed, so "buck-boost", "buck_boost" and "BuckBoost" parse
    /// alike if the enum names are written without separators.
    /// </summary>
    private static bool TryParseKind(string? text, out ConverterKind kind)
    {
        string key = (text ?? string.Empty).Replace("-", string.Empty).Replace("_", string.Empty).Trim();
        // Enum.TryParse also accepts numeric text and undefined values, so the IsDefined and
        // int.TryParse checks make sure "2" or "99" is refused instead of being mapped to a
        // member.
        return Enum.TryParse(key, ignoreCase: true, out kind) && Enum.IsDefined(kind) && !int.TryParse(key, out _);
    }
}
