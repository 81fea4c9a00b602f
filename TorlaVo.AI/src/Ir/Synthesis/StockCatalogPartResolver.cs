using TorlaVo.AI.Ir.Synthesis.Packaging;
using TorlaVo.Core.Library;

namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// Deterministic keyword→stock-catalog resolver. Routes a functional block request's
/// role keyword through <see cref="PackageVariantSelector"/>; when no package can be
/// negotiated the result is empty. Each negotiated decision is recorded and surfaces
/// through <see cref="Decisions"/>.
/// </summary>
public sealed class StockCatalogPartResolver(
    LibraryService library,
    PackageConstraint? constraint = null,
    string projectDir = "",
    IFootprintGeometryReader? geometry = null) : IDeterministicPartResolver
{
    /// <summary>
    /// A null library fails at construction rather than on first resolve.
    /// </summary>
    private readonly LibraryService _library =
        library ?? throw new ArgumentNullException(nameof(library));
    /// <summary>
    /// A null constraint falls back to PackageConstraint.Default, so Constraint is never null.
    /// </summary>
    private readonly PackageConstraint _constraint = constraint ?? PackageConstraint.Default;
    private readonly string _projectDir = projectDir;
    private readonly IFootprintGeometryReader? _geometry = geometry;
    /// <summary>
    /// Decisions accumulate over the instance's lifetime and are never cleared, so one resolver
    /// shared across runs keeps earlier entries.
    /// </summary>
    private readonly List<PackageDecision> _decisions = [];

    /// <summary>
    /// Negotiated-package decisions recorded by this resolver instance, in request order.
    /// Empty until <see cref="ResolveAsync"/> successfully negotiates a package.
    /// </summary>
    public IReadOnlyList<PackageDecision> Decisions => _decisions;

    /// <summary>The library service this resolver was configured with.</summary>
    public LibraryService Library => _library;

    /// <summary>The negotiation constraint this resolver was configured with.</summary>
    public PackageConstraint Constraint => _constraint;

    /// <summary>The project directory this resolver was configured with.</summary>
    public string ProjectDir => _projectDir;

    /// <summary>The footprint-geometry prober this resolver was configured with.</summary>
    public IFootprintGeometryReader? Geometry => _geometry;

    /// <inheritdoc />
    public async Task<IReadOnlyList<DesignPart>> ResolveAsync(
        SynthesisBlockRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        ct.ThrowIfCancellationRequested();

        var selector = new PackageVariantSelector(_library, _geometry);
        PackageDecision? decision = await selector.SelectAsync(
            request.RoleKeyword, _constraint, _projectDir, ct).ConfigureAwait(false);
        // No negotiated package yields an empty list and records nothing.
        if (decision is null)
            return Array.Empty<DesignPart>();

        _decisions.Add(decision);

        (string libraryName, string symbolName) = SplitLibId(decision.ChosenSymbolLibId);
        // The symbol is looked up only to read its Value field; a missing symbol still produces a
        // part.
        TorlaVo.Core.Model.Schematic.LibSymbol? symbol =
            await _library.GetSymbolAsync(libraryName, symbolName).ConfigureAwait(false);

        return
        [
            new DesignPart
            {
                // RefDes and BlockInstance are both the request instance, so the part is tied to
                // its block.
                RefDes = request.Instance,
                Value = symbol is not null
                    ? ResolveValue(symbol, request.RoleKeyword)
                    : request.RoleKeyword,
                SymbolLibId = decision.ChosenSymbolLibId,
                FootprintLibId = decision.ChosenFootprintLibId,
                BlockInstance = request.Instance,
            },
        ];
    }

    private static (string Library, string Symbol) SplitLibId(string libId)
    {
        int colonIndex = libId.IndexOf(':', StringComparison.Ordinal);
        return colonIndex >= 0
            ? (libId[..colonIndex], libId[(colonIndex + 1)..])
            : (libId, libId);
    }

    private static string ResolveValue(
        TorlaVo.Core.Model.Schematic.LibSymbol symbol, string roleKeyword)
    {
        TorlaVo.Core.Model.Schematic.SchField? valueField = symbol.Properties.FirstOrDefault(
            p => string.Equals(p.Name, "Value", StringComparison.Ordinal));
        // Falls back to the role keyword when the symbol has no "Value" property or its value is
        // null.
        return valueField?.Value ?? roleKeyword;
    }
}
