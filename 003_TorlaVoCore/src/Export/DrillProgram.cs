using System.Collections.Immutable;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Export;

/// <summary>What a drill hit makes: a component hole (pad drill) or a via.</summary>
public enum DrillProgramFunction
{
    Component,
    Via
}

public enum DrillProgramPlating
{
    Plated,
    NonPlated
}

/// <summary>How a drill file's holes are made: full-stack, blind/buried, laser microvia, or a legacy mix.</summary>
public enum DrillProgramProcess
{
    Through,
    BlindBuried,
    Microvia,
    LegacyMixedNonThrough
}

/// <summary>
/// The whole drill population of a board as the machine programs and drill map write it: the
/// coordinate origin and one file per plating/process/layer-span role, each with its tools in
/// program order.
/// </summary>
public sealed record DrillProgram(Vector2L Origin, ImmutableArray<DrillProgramFile> Files);

/// <summary>One Excellon program: its file-name suffix (e.g. "PTH", "NPTH", "1-2"), role and tools.</summary>
public sealed record DrillProgramFile(
    string Suffix,
    DrillProgramPlating Plating,
    DrillProgramProcess Process,
    LayerId StartLayer,
    LayerId EndLayer,
    ImmutableArray<DrillProgramTool> Tools)
{
    public int HitCount => Tools.Sum(tool => tool.Hits.Length);
}

/// <summary>One tool (T-number, one-based within its file) and the hits drilled with it, in order.</summary>
public sealed record DrillProgramTool(
    int Number,
    long DiameterNm,
    DrillProgramFunction Function,
    ImmutableArray<DrillProgramHit> Hits);

/// <summary>
/// One hole in board coordinates. A slot (Oblong) runs from Position - SlotOffset to Position +
/// SlotOffset; MajorDimensionNm is its overall length (the diameter for a round hole). Component
/// hits name their footprint and pad; via hits their type and layer span.
/// </summary>
public sealed record DrillProgramHit(
    Guid SourceItemId,
    DrillProgramFunction Function,
    PadDrillShape Shape,
    Vector2L Position,
    Vector2L SlotOffset,
    long DiameterNm,
    long MajorDimensionNm,
    Guid? SourceOwnerId,
    string? SourceOwnerReference,
    string? SourcePadNumber,
    ViaType? ViaType,
    LayerId? StartLayer,
    LayerId? EndLayer);
