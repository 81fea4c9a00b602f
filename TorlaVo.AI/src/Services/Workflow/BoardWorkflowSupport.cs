using TorlaVo.AI.Models.Workflow;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Shared, non-mutating helpers used by the board-specific workflow
/// pipelines: Arduino-shield detection and loading the
/// stage-2 pin allocation (so layout and routing can consume the real results).
/// </summary>
public static class BoardWorkflowSupport
{
    /// <summary>
    /// The logger is tagged with this type, so its messages can be filtered by source.
    /// </summary>
    private static readonly ILogger s_log = Log.ForContext(typeof(BoardWorkflowSupport));

    /// <summary>
    /// Serializer options for <see cref="PinAllocationResult"/>: case-insensitive,
    /// so camelCase artifact properties (e.g. <c>refDes</c>) bind to <see cref="RefDesPinAllocation.RefDes"/>.
    /// </summary>
    private static readonly JsonSerializerOptions s_pinAllocationJsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>True when the text names an Arduino board or a shield.</summary>
    public static bool IsArduinoFamily(string? boardFamily)
    {
        // Only null or empty returns false here; whitespace text simply matches neither keyword.
        if (string.IsNullOrEmpty(boardFamily))
        {
            return false;
        }

        // Either keyword is enough, so any text containing "shield" counts even without "Arduino".
        return boardFamily.Contains("arduino", StringComparison.OrdinalIgnoreCase)
               || boardFamily.Contains("shield", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when the design spec is an Arduino-shield board. Checks both the board family and the
    /// stacking-header choice (KiCad-native designs express the shield context via <see cref="DesignSpec.StackingHeaderChoice"/>).
    /// </summary>
    public static bool IsArduinoFamily(DesignSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // The Shield archetype is required, so a non-shield spec never qualifies even when its
        // family names an Arduino.
        return spec.Archetype == DesignArchetype.ArduinoShield
               && (IsArduinoFamily(spec.BoardFamily) || IsArduinoFamily(spec.StackingHeaderChoice));
    }

    /// <summary>True when the workflow targets the Arduino shield (either the board family or the spec's stacking-header choice).</summary>
    public static bool IsArduinoFamilyWorkflow(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // The workflow-level family is a fallback, but it still requires the Shield archetype.
        return IsArduinoFamily(workflow.Spec) || (workflow.Spec.Archetype == DesignArchetype.ArduinoShield && IsArduinoFamily(workflow.BoardFamily));
    }

    /// <summary>
    /// Loads the stage-2 pin allocation artifact (<c>pin-allocation.json</c>) so later
    /// stages can reference the concrete connector pins instead of magic numbers.
    /// Returns <see langword="null"/> when the artifact is missing or unparseable.
    /// </summary>
    public static async Task<PinAllocationResult?> TryLoadPinAllocationAsync(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);

        string? path = null;
        // Registered stage artifacts take precedence; only an entry that still exists on disk is
        // accepted.
        if (workflow.Artifacts.TryGetValue(WorkflowStage.PinAllocation, out var artifacts))
        {
            path = artifacts.FirstOrDefault(
                a => a.EndsWith("pin-allocation.json", StringComparison.OrdinalIgnoreCase) && File.Exists(a));
        }

        // Otherwise the conventional per-workflow location under the project folder is tried.
        if (path == null && !string.IsNullOrEmpty(workflow.ProjectPath))
        {
            var convention = Path.Combine(
                workflow.ProjectPath, ".torlavo", "design-workflows", workflow.WorkflowId, "pin-allocation.json");
            if (File.Exists(convention))
            {
                path = convention;
            }
        }

        if (path == null)
        {
            s_log.Information("No pin-allocation artifact found; using the default demo D-pin progression.");
            return null;
        }

        // Only parse and I/O failures are turned into null; any other exception reaches the
        // caller.
        try
        {
            var json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
            // Deserialize can also return null, for example for a literal "null" document, so
            // callers handle null either way.
            return JsonSerializer.Deserialize<PinAllocationResult>(json, s_pinAllocationJsonOptions);
        }
        catch (JsonException ex)
        {
            s_log.Information(ex, "Pin-allocation artifact at {Path} could not be parsed; using the default demo D-pin progression.", path);
            return null;
        }
        catch (IOException ex)
        {
            s_log.Information(ex, "Pin-allocation artifact at {Path} could not be read; using the default demo D-pin progression.", path);
            return null;
        }
    }
}
