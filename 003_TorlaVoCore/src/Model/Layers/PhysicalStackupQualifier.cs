/*
 * Checks a board's physical stackup rows against its declared copper layers and thickness, and
 * reports every problem it finds rather than stopping at the first. Evaluate first checks the
 * layer table, then walks each stackup row in order. While walking, it tracks row names, accepted
 * copper layers, the running copper-plus-dielectric thickness and whether the last copper or
 * dielectric row was copper. It returns a qualified stackup only when it recorded no issue.
 * RequireQualified wraps Evaluate for callers that must stop on failure.
 */
namespace TorlaVo.Core.Model.Layers;

/// <summary>One reason a board's physical stackup does not qualify for fabrication output.</summary>
public sealed record PhysicalStackupIssue(PhysicalStackupIssueCode Code, string Message);

/// <summary>A qualified stack: its copper layers front to back and the board thickness in nm.</summary>
public sealed record QualifiedPhysicalStackup(IReadOnlyList<LayerId> CopperLayers, long BoardThickness);

public sealed record PhysicalStackupQualification(
    QualifiedPhysicalStackup? QualifiedStackup,
    IReadOnlyList<PhysicalStackupIssue> Issues)
{
    /// <summary>
    /// Evaluate fills QualifiedStackup only when Issues is empty, so for its results both
    /// conditions agree.
    /// </summary>
    public bool IsQualified => QualifiedStackup is not null && Issues.Count == 0;
}

/// <summary>
/// Checks that a board's stackup rows describe exactly its declared copper layers, front to back,
/// each pair of copper layers separated by dielectric, with positive thicknesses whose copper and
/// dielectric sum is the declared board thickness.
/// </summary>
public static class PhysicalStackupQualifier
{
    public static void RequireQualified(Board board)
    {
        var qualification = Evaluate(board);
        // The exception message lists every issue as its code and message, joined by semicolons.
        if (!qualification.IsQualified)
            throw new InvalidOperationException("The board's physical stackup is not qualified: "
                + string.Join("; ", qualification.Issues.Select(issue => $"{issue.Code}: {issue.Message}")));
    }

    public static PhysicalStackupQualification Evaluate(Board board)
    {
        ArgumentNullException.ThrowIfNull(board);
        var issues = new List<PhysicalStackupIssue>();
        void Add(PhysicalStackupIssueCode code, string message) => issues.Add(new(code, message));
        var stackup = board.Stackup;
        if (stackup.Layers.Count == 0) Add(PhysicalStackupIssueCode.StackupMissing, "The board has no physical stackup rows.");
        if (stackup.BoardThickness is null) Add(PhysicalStackupIssueCode.BoardThicknessMissing, "The board declares no thickness.");
        else if (stackup.BoardThickness <= 0) Add(PhysicalStackupIssueCode.BoardThicknessNotPositive, "The board thickness is not positive.");

        // Sorted with StackOrder, so for example F.Cu, B.Cu, In1.Cu, In2.Cu become F.Cu, In1.Cu,
        // In2.Cu, B.Cu, and the first and last checks below test the outer layers.
        var declaredCopper = board.LayerDescriptors.Keys.Where(layer => layer.IsCopperLayer()).OrderBy(StackOrder).ToArray();
        if (declaredCopper.Length == 0)
            Add(PhysicalStackupIssueCode.CopperTopologyMissing, "The board declares no copper layers.");
        else if (declaredCopper.Length % 2 != 0 || declaredCopper[0] != LayerId.FCu || declaredCopper[^1] != LayerId.BCu)
            Add(PhysicalStackupIssueCode.CopperTopologyInvalid, "The declared copper layers are not F.Cu, inner layers and B.Cu in an even count.");
        foreach (var (layer, descriptor) in board.LayerDescriptors)
        {
            if (descriptor.Id != layer)
                Add(PhysicalStackupIssueCode.LayerDescriptorIdentityMismatch, $"The descriptor of {layer} names {descriptor.Id}.");
        }

        // Names compare case-sensitively. Blank names are reported as missing and never enter the
        // set.
        var names = new HashSet<string>(StringComparer.Ordinal);
        var copperRows = new List<LayerId>();
        long sum = 0;
        bool overflow = false;
        // Only copper and dielectric rows update this, so two copper rows with only mask or
        // silkscreen rows between them still count as adjacent.
        StackupItemType? previous = null;
        foreach (var row in stackup.Layers)
        {
            if (string.IsNullOrWhiteSpace(row.Name)) Add(PhysicalStackupIssueCode.LayerNameMissing, "A stackup row has no name.");
            else if (!names.Add(row.Name)) Add(PhysicalStackupIssueCode.LayerNameDuplicate, $"Stackup row name '{row.Name}' repeats.");
            if (row.UnknownTokens.Count > 0) Add(PhysicalStackupIssueCode.UnsupportedStackupSemantics, $"Row '{row.Name}' holds syntax the reader does not understand.");
            switch (row.Type)
            {
                case StackupItemType.Copper:
                    // A row that fails any of these checks is kept out of copperRows, so its
                    // declared layer is later reported as missing. The dielectric-sequence and
                    // thickness checks below still run for that row.
                    if (row.LayerId is not { } layer) Add(PhysicalStackupIssueCode.PhysicalLayerIdentityMissing, $"Copper row '{row.Name}' names no board layer.");
                    else if (!layer.IsCopperLayer()) Add(PhysicalStackupIssueCode.LayerTypeMismatch, $"Copper row '{row.Name}' names non-copper layer {layer}.");
                    else if (copperRows.Contains(layer)) Add(PhysicalStackupIssueCode.DuplicatePhysicalLayer, $"Copper layer {layer} has two rows.");
                    else if (!declaredCopper.Contains(layer)) Add(PhysicalStackupIssueCode.UnexpectedPhysicalLayer, $"Copper row names undeclared layer {layer}.");
                    else copperRows.Add(layer);
                    if (previous == StackupItemType.Copper) Add(PhysicalStackupIssueCode.DielectricSequenceInvalid, $"Copper row '{row.Name}' has no dielectric before it.");
                    if (row.Thickness is not > 0) Add(PhysicalStackupIssueCode.CopperThicknessNotPositive, $"Copper row '{row.Name}' has no positive thickness.");
                    else overflow |= !TryAdd(ref sum, row.Thickness.Value);
                    break;
                case StackupItemType.Dielectric:
                    // The row's own thickness and each sublayer's thickness are all added to the
                    // sum. A bad sublayer is reported under the parent row's name.
                    foreach (var part in row.Sublayers.Prepend(row))
                    {
                        if (part.Thickness is not > 0) Add(PhysicalStackupIssueCode.DielectricThicknessNotPositive, $"Dielectric row '{row.Name}' has no positive thickness.");
                        else overflow |= !TryAdd(ref sum, part.Thickness.Value);
                    }
                    break;
                case StackupItemType.SolderMask:
                    // A missing thickness is accepted here; only a value of zero or less is
                    // reported. Mask thickness never enters the sum.
                    if (row.Thickness is <= 0) Add(PhysicalStackupIssueCode.SolderMaskThicknessNotPositive, $"Solder mask row '{row.Name}' has a thickness that is not positive.");
                    break;
            }

            if (row.Type is StackupItemType.Copper or StackupItemType.Dielectric) previous = row.Type;
        }

        foreach (var layer in declaredCopper.Where(layer => !copperRows.Contains(layer)))
            Add(PhysicalStackupIssueCode.CopperLayerMissing, $"Declared copper layer {layer} has no stackup row.");
        // OrderBy is stable, so this fails only when an accepted copper row comes after one that
        // belongs behind it.
        if (!copperRows.SequenceEqual(copperRows.OrderBy(StackOrder)))
            Add(PhysicalStackupIssueCode.CopperLayerOrderInvalid, "Copper rows are not in front-to-back order.");
        // The sum is compared with the declared thickness only when no other issue was recorded.
        // For example, rows summing to 1 590 000 nm on a 1 600 000 nm board give a single
        // BoardThicknessMismatch.
        if (overflow) Add(PhysicalStackupIssueCode.ThicknessOverflow, "The stackup thicknesses overflow.");
        else if (stackup.BoardThickness is > 0 && issues.Count == 0 && sum != stackup.BoardThickness)
            Add(PhysicalStackupIssueCode.BoardThicknessMismatch, $"Copper and dielectric rows sum to {sum} nm, the board declares {stackup.BoardThickness} nm.");

        // The null-forgiving read holds: a missing or non-positive board thickness would already
        // have added an issue.
        return issues.Count == 0
            ? new(new QualifiedPhysicalStackup(copperRows.AsReadOnly(), stackup.BoardThickness!.Value), [])
            : new(null, issues.AsReadOnly());
    }

    /// <summary>F.Cu first, inner layers by number, B.Cu last.</summary>
    public static int StackOrder(LayerId layer) => layer == LayerId.BCu ? int.MaxValue : (int)layer;

    /// <summary>
    /// On overflow, sum keeps its earlier value and false is returned; the caller then reports the
    /// overflow once, after the loop.
    /// </summary>
    private static bool TryAdd(ref long sum, long value)
    {
        try { sum = checked(sum + value); return true; }
        catch (OverflowException) { return false; }
    }
}
