namespace TorlaVo.AI.Ir.Hierarchy;

/// <summary>
/// The deterministic sheet partition of a design, the baseline the layout-intent author and
/// reconciler start from: the hub-scale plan where the design qualifies for it
/// (<see cref="HubScaleHierarchy"/>); otherwise the power blocks and power flags on
/// <see cref="PowerSheet"/> and every other part on <see cref="DesignSheet"/>. Sheets no part
/// lands on are not listed.
/// </summary>
public static class HierarchyPartitioner
{
    public const string PowerSheet = HubScaleHierarchy.PowerSheet;
    public const string DesignSheet = "Design";

    /// <summary>Name tokens that mark a block instance as power supply or distribution.</summary>
    private static readonly HashSet<string> s_powerTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "POWER", "PWR", "RAIL", "SUPPLY", "LDO", "REG", "VREG", "REGULATOR", "BUCK", "BOOST", "PMIC",
    };

    public static SheetPartition Partition(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        if (HubScaleHierarchy.TryPlanSheets(design) is { } hub)
        {
            return hub;
        }

        var partition = new SheetPartition();
        foreach (var part in design.Parts)
        {
            var power = SheetBuilder.IsPowerFlag(part) || IsPowerBlockInstance(part.BlockInstance);
            partition.Assign(part.RefDes, power ? PowerSheet : DesignSheet);
        }

        foreach (var sheet in new[] { PowerSheet, DesignSheet })
        {
            if (partition.PartsOn(sheet).Any())
            {
                partition.SheetNames.Add(sheet);
            }
        }

        return partition;
    }

    /// <summary>
    /// A power block instance: one whose name, split at every non-alphanumeric character, holds a
    /// power token ("POWER", "U_LDO", "ldo_rail", "buck_boost_rail") or starts with "PWR"/"POWER"
    /// ("PWRSEL", "PWRBULK").
    /// </summary>
    public static bool IsPowerBlockInstance(string? blockInstance)
    {
        if (string.IsNullOrWhiteSpace(blockInstance))
        {
            return false;
        }

        var tokens = blockInstance.Split(
            blockInstance.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray(),
            StringSplitOptions.RemoveEmptyEntries);
        return tokens.Any(s_powerTokens.Contains)
            || blockInstance.StartsWith("PWR", StringComparison.OrdinalIgnoreCase)
            || blockInstance.StartsWith("POWER", StringComparison.OrdinalIgnoreCase);
    }
}
