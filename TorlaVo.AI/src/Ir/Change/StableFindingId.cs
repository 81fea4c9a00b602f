namespace TorlaVo.AI.Ir.Change;

using TorlaVo.Core.Erc;

/// <summary>
/// The stable identifier of an ERC violation as one inspection sees it
/// (SPECIFICATION.md §9.12): <c>rule|sheetPath|id⋯</c>, with the member object
/// identifiers sorted so the order the engine reports them in does not matter.
/// </summary>
public static class StableFindingId
{
    public static string Of(ErcViolation violation)
    {
        ArgumentNullException.ThrowIfNull(violation);

        // A null sheet path and an empty one give the same identifier. Items are sorted by their
        // "N" GUID text, so reporting order never changes the identifier.
        return violation.RuleId + "|" + (violation.SheetPath ?? string.Empty) + "|"
            + string.Join(",", violation.Items.Select(i => i.Id.ToString("N")).Order(StringComparer.Ordinal));
    }
}
