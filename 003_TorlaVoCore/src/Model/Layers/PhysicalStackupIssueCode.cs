/*
 * Enumerates the problems a physical-stackup validation can report: missing stackup or board data,
 * layer identity and naming faults, order and sublayer-count errors, non-positive thicknesses,
 * thickness overflow, and a total that disagrees with the board thickness.
 */
namespace TorlaVo.Core.Model.Layers;

/// <summary>A problem found while validating a board's physical stackup.</summary>
public enum PhysicalStackupIssueCode
{
    /// <summary>
    /// No member has an explicit value, so numbers follow declaration order from zero, and
    /// reordering changes any stored numeric code.
    /// </summary>
    StackupMissing,
    BoardThicknessMissing,
    BoardThicknessNotPositive,
    CopperTopologyMissing,
    CopperTopologyInvalid,
    LayerDescriptorIdentityMismatch,
    LayerNameMissing,
    LayerNameDuplicate,
    PhysicalLayerIdentityMissing,
    CopperLayerMissing,
    PhysicalLayerMissing,
    UnexpectedPhysicalLayer,
    DuplicatePhysicalLayer,
    LayerTypeMismatch,
    PhysicalLayerOrderInvalid,
    CopperLayerOrderInvalid,
    DielectricSequenceInvalid,
    SublayerCardinalityInvalid,
    CopperThicknessNotPositive,
    DielectricThicknessNotPositive,
    SolderMaskThicknessNotPositive,
    NonContributingThicknessPresent,
    CopperWeightAbsent,
    UnsupportedStackupSemantics,
    ThicknessOverflow,
    BoardThicknessMismatch,
}
