using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Ir.Synthesis.Stackup;

/// <summary>
/// One validated row of the physical stack-up, top to bottom: its position (0 at the top), what kind of layer it is, the board
/// stack-up item it becomes (name, board layer, type, thickness and material data), and for a
/// copper row its role and, for a plane, the net it carries.
/// </summary>
public sealed record ResolvedPhysicalStackupRow(
    int Index,
    PhysicalStackupLayerKind Kind,
    string Name,
    LayerId? BoardLayer,
    StackupItemType StackupType,
    string TypeName,
    long? Thickness,
    bool ThicknessLocked,
    string? Material,
    double? EpsilonR,
    double? LossTangent,
    string? Color,
    LayerRole? CopperRole,
    string? PlaneNetName);
