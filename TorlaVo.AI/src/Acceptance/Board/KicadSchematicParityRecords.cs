namespace TorlaVo.AI.Acceptance.Board;

/// <summary>One item a kicad-cli parity occurrence names: its description and, when given, its board uuid.</summary>
public sealed record KicadSchematicParityItem(string Description, Guid? Uuid);

/// <summary>One schematic-parity occurrence as kicad-cli reports it (type such as <c>net_conflict</c>, severity, description, items).</summary>
public sealed record KicadSchematicParityOccurrence(
    string Type,
    string Severity,
    string Description,
    IReadOnlyList<KicadSchematicParityItem> Items)
{
    /// <summary>A one-line form for reports: "type: description [item; item]".</summary>
    public string Describe()
        => Items.Count == 0
            ? $"{Type}: {Description}"
            : $"{Type}: {Description} [{string.Join("; ", Items.Select(item => item.Description))}]";
}

/// <summary>How <see cref="KicadSchematicParityPolicy"/> classified one occurrence, and why.</summary>
public sealed record KicadSchematicParityClassification(
    KicadSchematicParityOccurrence Occurrence,
    KicadSchematicParityDisposition Disposition,
    KicadSchematicParityReason Reason)
{
    /// <summary>True when the policy explained the occurrence (equivalent or an authorized board-only part).</summary>
    public bool IsAccepted => Disposition != KicadSchematicParityDisposition.Unexplained;
}

/// <summary>The classification of every occurrence, in the order kicad-cli reported them.</summary>
public sealed record KicadSchematicParityResult(IReadOnlyList<KicadSchematicParityClassification> Classifications)
{
    public IReadOnlyList<KicadSchematicParityClassification> Accepted
        => [.. Classifications.Where(classification => classification.IsAccepted)];

    public IReadOnlyList<KicadSchematicParityClassification> Unexplained
        => [.. Classifications.Where(classification => !classification.IsAccepted)];
}
