/*
 * Holds the fixed identity strings for a detached fabrication drill program profile and its
 * evaluator, the names of its nine checks, and helpers that build output file paths from a shared
 * prefix. CheckIds gathers those check names into one list.
 */
using System;
using System.Collections.Generic;

namespace TorlaVo.AI.Ir.Production;

internal static class DetachedFabricationDrillProgramV1
{
    internal const string ProfileId = "torlavo.ai.detached-fabrication-drill-program";
    internal const int ProfileVersion = 1;
    internal const string EvaluatorId = "torlavo.detached-fabrication-drill-program-evaluator";
    internal const string EvaluatorVersion = "v1";
    internal const string SourceAndPolicyCheck = "source-and-policy";
    internal const string FileCensusCheck = "file-census";
    internal const string ProgramFileSetCheck = "program-file-set";
    internal const string ToolCensusCheck = "tool-census";
    internal const string HitAndSlotGeometryCheck = "hit-and-slot-geometry";
    internal const string PlatingProcessAndLayerSpanCheck = "plating-process-and-layer-span";
    internal const string CoordinateOriginCheck = "coordinate-origin";
    internal const string DrillMapCensusCheck = "drill-map-census";
    internal const string MachineMapCrossOutputCheck = "machine-map-cross-output";

    internal static string GetProgramPath(string prefix, string suffix)
    {
        // The prefix is used as given and the suffix follows a hyphen: prefix "out/board" with
        // suffix "top" gives "out/board-top.drl".
        return prefix + $"-{suffix}.drl";
    }

    internal static string GetDrillMapPath(string prefix)
    {
        // Prefix "out/board" gives "out/board-drill-map.svg".
        return prefix + "-drill-map.svg";
    }

    /// <summary>
    /// Holds all nine check names in the order they are declared. Array.AsReadOnly wraps the array,
    /// so callers cannot change it through this list.
    /// </summary>
    internal static readonly IReadOnlyList<string> CheckIds = Array.AsReadOnly(new[]
    {
        SourceAndPolicyCheck,
        FileCensusCheck,
        ProgramFileSetCheck,
        ToolCensusCheck,
        HitAndSlotGeometryCheck,
        PlatingProcessAndLayerSpanCheck,
        CoordinateOriginCheck,
        DrillMapCensusCheck,
        MachineMapCrossOutputCheck,
    });
}
