namespace TorlaVo.Core.Design.Contracts;

/// <summary>Catalog definition of one operation kind: its version, payload schema and executor.</summary>
public sealed record OperationCatalogEntry(
    string OperationKind,
    string OperationVersion,
    string PayloadSchemaId,
    string ExecutorId)
{
    /// <summary>Entry whose payload schema and executor ids derive from the kind and version.</summary>
    internal static OperationCatalogEntry For(string operationKind, string operationVersion)
    {
        var kebab = string.Concat(operationKind.Select((c, i) =>
            char.IsUpper(c) ? (i == 0 ? "" : "-") + char.ToLowerInvariant(c) : c.ToString()));
        return new(operationKind, operationVersion,
            $"torlavo.design.operation.{kebab}.payload.{operationVersion}",
            $"torlavo.design.executor.{kebab}");
    }

    internal static IReadOnlyList<OperationCatalogEntry> Extend(IReadOnlyList<OperationCatalogEntry> earlier, string version, params string[] kinds) =>
        Array.AsReadOnly([.. earlier, .. kinds.Select(kind => For(kind, version))]);

    /// <exception cref="DesignContractException">Thrown with NotFound when the catalog lacks the kind.</exception>
    internal static OperationCatalogEntry GetRequired(IReadOnlyList<OperationCatalogEntry> entries, string catalog, string operationKind) =>
        entries.SingleOrDefault(entry => entry.OperationKind == operationKind)
        ?? throw new DesignContractException(DesignContractError.NotFound, $"Operation '{operationKind}' is not in operation catalog {catalog}.");
}

/// <summary>The v1 operations: logical graph, requirement, decision and board setup edits.</summary>
public static class OperationCatalogV1
{
    public static IReadOnlyList<OperationCatalogEntry> Entries { get; } = OperationCatalogEntry.Extend([], "v1",
        "ApplyPlacementPlan", "AssignPin", "PartSettings", "RecordDecision", "RemoveObject", "SetBoardSetup",
        "SetDomainArtifactRef", "SetEndpointConnection", "SetExtensionFields", "SetNetAttributes", "SetNoConnect",
        "UpsertAssumption", "UpsertModule", "UpsertNet", "UpsertPartBinding", "UpsertRequirement", "UpsertTraceEdge");

    public static OperationCatalogEntry GetRequired(string operationKind) => OperationCatalogEntry.GetRequired(Entries, "v1", operationKind);
}

/// <summary>v1 plus rebinding a pin to another symbol pin and footprint pad.</summary>
public static class OperationCatalogV3
{
    public static IReadOnlyList<OperationCatalogEntry> Entries { get; } =
        OperationCatalogEntry.Extend(OperationCatalogV1.Entries, "v3", "SetPinPhysicalBinding");

    public static OperationCatalogEntry GetRequired(string operationKind) => OperationCatalogEntry.GetRequired(Entries, "v3", operationKind);
}

/// <summary>v3 plus retiring a pin.</summary>
public static class OperationCatalogV4
{
    public static IReadOnlyList<OperationCatalogEntry> Entries { get; } =
        OperationCatalogEntry.Extend(OperationCatalogV3.Entries, "v4", "RetirePin");

    public static OperationCatalogEntry GetRequired(string operationKind) => OperationCatalogEntry.GetRequired(Entries, "v4", operationKind);
}

/// <summary>v4 plus moving a part to another module.</summary>
public static class OperationCatalogV5
{
    public static IReadOnlyList<OperationCatalogEntry> Entries { get; } =
        OperationCatalogEntry.Extend(OperationCatalogV4.Entries, "v5", "MovePartToModule");

    public static OperationCatalogEntry GetRequired(string operationKind) => OperationCatalogEntry.GetRequired(Entries, "v5", operationKind);
}
