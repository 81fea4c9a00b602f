/*
 * Flags every decision whose chosen package's nominal area exceeds a fixed budget, returning its
 * key, a SizeFirst constraint built with that budget, and a readable trigger.
 */
namespace TorlaVo.AI.Ir.Synthesis.Packaging;

/// <summary>
/// Bounded override policy that evaluates area constraints on selected packages.
/// </summary>
public sealed class SizeConstrainedOverridePolicy : IPackageOverridePolicy
{
    private readonly double _maxAreaMm2;

    public SizeConstrainedOverridePolicy(double maxAreaMm2)
    {
        _maxAreaMm2 = maxAreaMm2;
    }

    public IReadOnlyList<(string InstanceReference, PackageConstraint Kind, string Summary)> Evaluate(
        IReadOnlyDictionary<string, PackageDecision> decisions)
    {
        var result = new List<(string, PackageConstraint, string)>();

        // The dictionary key, the base part name, is reported as the instance reference.
        foreach (var (basePartName, decision) in decisions)
        {
            double area = decision.Profile.NominalAreaMm2;
            // Written as a negated `<=` so a NaN area also counts as over budget; e.g. area 100
            // with budget 64 is flagged, while 64 is not.
            if (!(area <= _maxAreaMm2))
            {
                var upgradeCond = new PackageConstraint(
                    PackagePreference.SizeFirst,
                    _maxAreaMm2,
                    null,
                    null,
                    null,
                    true);

                string trigger = $"part footprint area {area} mm² exceeds board area budget {_maxAreaMm2} mm²";
                result.Add((basePartName, upgradeCond, trigger));
            }
        }

        return result;
    }
}
