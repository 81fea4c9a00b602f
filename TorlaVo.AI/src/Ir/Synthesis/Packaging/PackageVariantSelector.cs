using TorlaVo.Core.Library;

namespace TorlaVo.AI.Ir.Synthesis.Packaging;

/// <summary>
/// Discovers the physical package variants of a logical part in the loaded project libraries.
/// Every matching symbol is classified by <see cref="PackageCatalog"/> from its name, its first
/// concrete footprint, and (when a geometry reader is available) that footprint's pad extents.
/// The returned <see cref="PackageProfile"/> is the selection's single source of truth.
///
/// The winning candidate is picked by <see cref="PackagePicker"/> so the same logic governs the
/// later re-selection.
/// </summary>
public sealed class PackageVariantSelector
{
    /// <summary>
    /// Maximum number of hits to request from <c>SearchSymbolsAsync</c> before the name filter.
    /// Must comfortably exceed the population of any part family so a targeted query is not
    /// crowded out by generically-ranked results above it.
    /// </summary>
    private const int MaxSearchResults = 200;

    private readonly LibraryService _library;
    private readonly IFootprintGeometryReader? _geometry;

    public PackageVariantSelector(LibraryService library, IFootprintGeometryReader? geometry = null)
    {
        _library = library;
        _geometry = geometry;
    }

    /// <summary>
    /// Discovers and scores all package variants of <paramref name="basePartName"/>.
    /// Returns <see langword="null"/> if no variant of that part exists in the loaded libraries.
    /// </summary>
    public async Task<PackageDecision?> SelectAsync(
        string basePartName,
        PackageConstraint constraint,
        string? projectDir,
        CancellationToken ct)
    {
        // Step 1: Search loaded libraries for symbols that are variants of basePartName.
        IReadOnlyList<LibraryItemSummary> hits =
            await _library.SearchSymbolsAsync(basePartName, MaxSearchResults);

        // Holds every discovered variant, including ones the constraint rejects, so a later
        // Reselect can pick among them without searching the libraries again.
        var candidates = new List<PackageCandidate>();
        foreach (LibraryItemSummary hit in hits)
        {
            // Checked once per hit because each hit may await a library load; a cancelled run
            // throws rather than returning a partial decision.
            ct.ThrowIfCancellationRequested();

            // The search is fuzzy and returns footprints and unrelated names too; only symbols
            // whose name is the base part or starts with base part plus "_" survive.
            if (hit.Type != LibraryType.Symbol || !IsVariantOf(hit.Name, basePartName))
                continue;

            TorlaVo.Core.Model.Schematic.LibSymbol? sym =
                await _library.GetSymbolAsync(hit.LibraryName, hit.Name);
            if (sym is null)
                continue;

            // Records which library the symbol came from on the loaded instance, before its
            // LibraryId is read for the candidate.
            sym.SourceLibraryName = hit.LibraryName;

            // An empty result means classification falls back to the symbol name alone, and the
            // geometry reader is still asked with the empty name.
            string filter = FirstConcreteFootprintFilter(sym);

            // Step 2: Classify the package.
            PackageProfile profile = PackageCatalog.Classify(sym.Name, filter, _geometry?.TryRead(filter, projectDir));

            candidates.Add(new PackageCandidate(sym.LibraryId, filter, profile));
        }

        // Step 3: Score and pick the best candidate.
        PackageCandidate? best = PackagePicker.Pick(candidates, constraint);
        if (best is null)
            return null;

        return new PackageDecision
        {
            BasePartName = basePartName,
            ChosenSymbolLibId = best.SymbolLibId,
            ChosenFootprintLibId = best.FootprintLibId,
            Profile = best.Profile,
            DrivingConstraint = constraint,
            Rationale = $"Selected {best.SymbolLibId} ({best.Profile.Family}) via {constraint.Preference} " +
                        $"preference among {candidates.Count} discovered variant(s) of '{basePartName}'.",
            Candidates = candidates
        };
    }

    /// <summary>
    /// Variant matching: accepts an exact match (case-insensitive) OR
    /// basePartName + "_" + suffix (e.g. STM32F405_LQFP-64 matches STM32F405).
    /// </summary>
    private static bool IsVariantOf(string symbolName, string basePartName)
    {
        // The "_" separator keeps STM32F405 from matching STM32F4050; the comparison ignores case,
        // so stm32f405_lqfp-64 also counts.
        return symbolName.Equals(basePartName, StringComparison.OrdinalIgnoreCase) ||
               symbolName.StartsWith(basePartName + "_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the <c>Footprint</c> property when concrete; otherwise the first concrete entry of
    /// <c>FootprintFilters</c>, or an empty string if neither exists. A wildcard filter
    /// (e.g. <c>"LQFP*"</c>) is never returned, since it cannot name a .kicad_mod. The empty
    /// result leaves classification to the symbol name.
    /// </summary>
    private static string FirstConcreteFootprintFilter(TorlaVo.Core.Model.Schematic.LibSymbol symbol)
    {
        // The Footprint property takes precedence over FootprintFilters; only the first property
        // named exactly "Footprint" is considered.
        string? footprintProp = symbol.Properties
            .FirstOrDefault(p => string.Equals(p.Name, "Footprint", StringComparison.Ordinal))
            ?.Value;
        if (IsConcreteFootprint(footprintProp))
            return footprintProp!;

        return symbol.FootprintFilters.FirstOrDefault(IsConcreteFootprint) ?? string.Empty;
    }

    private static bool IsConcreteFootprint(string? filter)
    {
        // Concrete means a "Library:Name" reference with no wildcard, e.g. "Package_QFP:LQFP-64"
        // passes while "LQFP*" and a bare "LQFP-64" do not.
        return !string.IsNullOrEmpty(filter) && filter.Contains(':') && !filter.Contains('*');
    }

    // ---- Package Override Policy helpers ------------------------------------

    /// <summary>
    /// Re-picks the package of the current decision under the given condition.
    /// Returns the decision unchanged if no candidate is admitted by the condition;
    /// otherwise updates it in place (recording an override when the choice changes).
    /// </summary>
    public static PackageDecision Reselect(PackageDecision current, PackageConstraint condition, string stage)
    {
        // Checked first so that a condition nobody meets leaves the current choice in place
        // instead of surfacing as a null from Pick.
        bool anyAdmits = current.Candidates.Any(c => condition.Admits(c.Profile));
        if (!anyAdmits)
        {
            return current; // bounded no-candidate outcome, not an exception
        }

        // Reaching the throw would mean Pick rejected a candidate that Admits accepted, so the two
        // disagree on admission.
        var best = PackagePicker.Pick(current.Candidates, condition)
                   ?? throw new InvalidOperationException("PackagePicker.Pick returned null despite at least one admitted candidate in current.Candidates.");

        // Comparing symbol ids keeps re-applying the same condition idempotent: no override entry
        // is recorded when the pick does not change.
        if (!string.Equals(best.SymbolLibId, current.ChosenSymbolLibId, StringComparison.Ordinal))
        {
            string summary = SummarizeCondition(condition);
            
            // The entry stores the previous id, so it has to be added before ChosenSymbolLibId is
            // overwritten.
            current.OverrideHistory.Add(new PackageOverride(
                stage,
                summary,
                current.ChosenSymbolLibId,
                best.SymbolLibId,
                $"Re-picked {best.SymbolLibId} ({best.Profile.Family}) at stage '{stage}' under {summary}."));

            current.ChosenSymbolLibId = best.SymbolLibId;
            current.ChosenFootprintLibId = best.FootprintLibId;
            current.Profile = best.Profile;
            current.DrivingConstraint = condition;
        }

        return current;
    }

    private static string SummarizeCondition(PackageConstraint condition)
    {
        if (condition.MaxAreaMm2 is null)
            return condition.Preference.ToString();

        return $"{condition.Preference} (MaxAreaMm2={condition.MaxAreaMm2.Value})";
    }
}
