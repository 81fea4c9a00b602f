using TorlaVo.Core.Power;
using TorlaVo.Core.Power.Catalog;
using TorlaVo.Core.Power.Selection;
namespace TorlaVo.AI.Power;
/// <summary>
/// Runs regulator selection for every converter in a power budget: candidates come from the
/// configured source, <see cref="RegulatorScorer"/> picks one, and <see cref="PassiveSizer"/>
/// sizes its support components.
/// </summary>
public sealed class RegulatorSelectionOrchestrator
{
    public RegulatorSelectionOrchestrator(IRegulatorCandidateSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
    }
    /// <summary>
    /// Uses the offline <see cref="CatalogRegulatorCandidateSource"/>, tiered in front of a live
    /// source when one is given.
    /// </summary>
    public static RegulatorSelectionOrchestrator CreateCatalogPreferred(IRegulatorCandidateSource? liveTier = null)
    {
        var catalog = new CatalogRegulatorCandidateSource();
        IRegulatorCandidateSource selected = liveTier is null
            ? catalog
            : new TieredRegulatorCandidateSource([catalog, liveTier]);
        return new RegulatorSelectionOrchestrator(selected);
    }
    /// <summary>
    /// Produces one solution per converter; a converter whose voltages are unknown, or for which
    /// no candidate passes the scorer, is reported as not found with the reasons.
    /// </summary>
    public async Task<RegulatorSelectionReport> SelectAsync(PowerBudgetReport budget, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(budget);
        var report = new RegulatorSelectionReport();
        // Every converter gets exactly one solution, in budget order, whether or not a part was
        // found.
        foreach (ConverterBudget conv in budget.Converters)
        {
            RegulatorSpec? spec = RegulatorSpec.FromConverter(conv);
            // Without a spec the candidate source is never queried, and the converter gets this
            // fixed reason.
            if (spec is null)
            {
                report.Solutions.Add(new RegulatorSolution
                {
                    Reference = conv.Reference,
                    Found = false,
                    Reasons = new[] { "converter in/out voltage unknown; cannot select a part" },
                });
                continue;
            }
            IReadOnlyList<RegulatorCandidate> candidates = await _source.ProposeAsync(spec, cancellationToken).ConfigureAwait(false);
            (bool ok, RegulatorCandidate? chosen, IReadOnlyList<string> reasons) = RegulatorScorer.Pick(spec, candidates);
            // A null pick counts as not found even when ok is true, so Part is set only on found
            // solutions.
            if (!ok || chosen is null)
            {
                report.Solutions.Add(new RegulatorSolution { Reference = conv.Reference, Found = false, Reasons = reasons });
                continue;
            }
            (IReadOnlyList<SupportComponent> support, IReadOnlyList<string> assumptions) = PassiveSizer.Size(spec, chosen);
            report.Solutions.Add(new RegulatorSolution
            {
                Reference = conv.Reference,
                Found = true,
                Part = chosen,
                Support = support,
                Assumptions = assumptions,
            });
        }
        return report;
    }
    private readonly IRegulatorCandidateSource _source;
}
