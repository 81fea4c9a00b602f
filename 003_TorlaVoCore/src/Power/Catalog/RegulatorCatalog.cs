using TorlaVo.Core.Power.Selection;

namespace TorlaVo.Core.Power.Catalog;

/// <summary>
/// The offline list of regulator parts with the ratings their datasheets state (continuous output
/// current; where a datasheet gives only a switch limit, a conservative output current).
/// </summary>
public sealed class RegulatorCatalog
{
    public RegulatorCatalog(IEnumerable<RegulatorCandidate> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        Entries = entries.ToArray();
    }

    public IReadOnlyList<RegulatorCandidate> Entries { get; }

    public static RegulatorCatalog Default { get; } = new(
    [
        new("AMS1117-3.3", ConverterKind.Ldo, false) { VinMaxV = 15, VoutMinV = 3.3, IoutMaxA = 1.0, DropoutV = 1.3 },
        new("AMS1117-5.0", ConverterKind.Ldo, false) { VinMaxV = 15, VoutMinV = 5.0, IoutMaxA = 1.0, DropoutV = 1.3 },
        new("AP2112K-3.3", ConverterKind.Ldo, false) { VinMinV = 2.5, VinMaxV = 6.0, VoutMinV = 3.3, IoutMaxA = 0.6, DropoutV = 0.4 },
        new("MCP1700-3302E", ConverterKind.Ldo, false) { VinMinV = 2.3, VinMaxV = 6.0, VoutMinV = 3.3, IoutMaxA = 0.25, DropoutV = 0.35 },
        new("TPS62160", ConverterKind.Buck, true) { VinMinV = 3.0, VinMaxV = 17, VoutMinV = 0.9, VoutMaxV = 6.0, IoutMaxA = 1.0, FeedbackReferenceV = 0.8 },
        new("TPS563200", ConverterKind.Buck, true) { VinMinV = 4.5, VinMaxV = 17, VoutMinV = 0.76, VoutMaxV = 7.0, IoutMaxA = 3.0, FeedbackReferenceV = 0.768 },
        new("TPS61023", ConverterKind.Boost, true) { VinMinV = 0.5, VinMaxV = 5.5, VoutMinV = 2.2, VoutMaxV = 5.5, IoutMaxA = 1.0, FeedbackReferenceV = 0.595 },
        new("TPS63020", ConverterKind.BuckBoost, true) { VinMinV = 1.8, VinMaxV = 5.5, VoutMinV = 1.2, VoutMaxV = 5.5, IoutMaxA = 1.0, FeedbackReferenceV = 0.5 },
    ]);
}

/// <summary>Proposes the catalog's parts of the spec's topology; the scorer decides which fit.</summary>
public sealed class CatalogRegulatorCandidateSource : IRegulatorCandidateSource
{
    private readonly RegulatorCatalog _catalog;

    public CatalogRegulatorCandidateSource(RegulatorCatalog? catalog = null) => _catalog = catalog ?? RegulatorCatalog.Default;

    public Task<IReadOnlyList<RegulatorCandidate>> ProposeAsync(RegulatorSpec spec, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<RegulatorCandidate>>(_catalog.Entries.Where(entry => entry.Kind == spec.Kind).ToArray());
    }
}

/// <summary>
/// Asks its sources in order and stops at the first whose proposals hold a part that meets the
/// spec, so a later (live, slower, paid) tier is asked only when the earlier ones have nothing
/// that fits. When none has, every proposal is returned so the scorer can say why each failed.
/// </summary>
public sealed class TieredRegulatorCandidateSource : IRegulatorCandidateSource
{
    private readonly IReadOnlyList<IRegulatorCandidateSource> _tiers;

    public TieredRegulatorCandidateSource(IReadOnlyList<IRegulatorCandidateSource> tiers)
    {
        ArgumentNullException.ThrowIfNull(tiers);
        _tiers = tiers.ToArray();
    }

    public async Task<IReadOnlyList<RegulatorCandidate>> ProposeAsync(RegulatorSpec spec, CancellationToken cancellationToken)
    {
        var all = new List<RegulatorCandidate>();
        foreach (IRegulatorCandidateSource tier in _tiers)
        {
            IReadOnlyList<RegulatorCandidate> proposed = await tier.ProposeAsync(spec, cancellationToken).ConfigureAwait(false);
            if (RegulatorScorer.Pick(spec, proposed).Ok)
                return proposed;
            all.AddRange(proposed);
        }

        return all;
    }
}
