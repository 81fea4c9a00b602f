using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Ir;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Ir.Synthesis.Stackup;

/// <summary>
/// Sole validated constructor-facing output of the physical-stackup wizard.
///
/// This class is an immutable normalized contract. It is not a generator-input DTO, IR node,
/// board command, effect plan, manifest, report, artifact record, or persistence record.
/// </summary>
public sealed class ResolvedPhysicalStackupContract
{
    /// <summary>
    /// Internal so that only this assembly's validation path can create the contract.
    /// </summary>
    internal ResolvedPhysicalStackupContract(
        string contentHash,
        long boardThickness,
        string copperFinish,
        bool? dielectricConstraints,
        BoardEdgeConnectorConstraint? edgeConnectorConstraint,
        bool? edgePlating,
        IReadOnlyList<ResolvedPhysicalStackupRow> rows)
    {
        ContentHash = contentHash;
        BoardThickness = boardThickness;
        CopperFinish = copperFinish;
        DielectricConstraints = dielectricConstraints;
        EdgeConnectorConstraint = edgeConnectorConstraint;
        EdgePlating = edgePlating;
        Rows = rows;
        // Filtered once here, so the copper view is a snapshot of the rows list given to the
        // constructor and keeps its top-to-bottom order.
        CopperRows = rows.Where(row => row.Kind == PhysicalStackupLayerKind.Copper).ToArray();
    }

    public string ContentHash { get; }
    public long BoardThickness { get; }
    public string CopperFinish { get; }
    /// <summary>
    /// Null means no value was given, which is distinct from false.
    /// </summary>
    public bool? DielectricConstraints { get; }
    public BoardEdgeConnectorConstraint? EdgeConnectorConstraint { get; }
    public bool? EdgePlating { get; }

    /// <summary>
    /// Complete ordered physical stack-up topology from top to bottom.
    /// This is the authoritative physical-factory stack-up object for all later lowering.
    /// </summary>
    public IReadOnlyList<ResolvedPhysicalStackupRow> Rows { get; }

    /// <summary>
    /// Ordered copper-only projection derived directly from <see cref="Rows" />.
    /// It is not a parallel planning model and adds no fields.
    /// </summary>
    public IReadOnlyList<ResolvedPhysicalStackupRow> CopperRows { get; }
}

public sealed class PhysicalStackupContractException : Exception
{
    public IReadOnlyList<string> Errors { get; }

    public PhysicalStackupContractException(IReadOnlyList<string> errors)
        : base(errors.Count == 0 ? "The physical-stackup contract is invalid." : $"The physical-stackup contract is invalid: {string.Join("; ", errors)}")
    {
        // Copies the list, so later changes to the caller's list do not alter the reported errors.
        Errors = Array.AsReadOnly(errors.ToArray());
    }
}
