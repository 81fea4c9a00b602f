/*
 * Lets an AI agent inspect and move parts on the printed circuit board file of the current design
 * workflow, through three kernel functions. Each function resolves the board path from the active
 * workflow and parses the whole file again. The two read functions turn the parsed board into
 * indented JSON in millimetres. The move function converts millimetres back to board units,
 * applies a move command and writes the board back to the same file. Every failure, including a
 * missing workflow, comes back as a string starting with "Error" rather than as an exception.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using Microsoft.SemanticKernel;
using TorlaVo.AI.Specification;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Editing.Commands;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Services.Workflow;

public class LayoutOptimizationPlugin
{
    /// <summary>
    /// Source of the active workflow; it is read again on each call, so the board path follows
    /// whichever workflow is current at that moment.
    /// </summary>
    private readonly DesignWorkflowService _workflowService;

    public LayoutOptimizationPlugin(DesignWorkflowService workflowService)
    {
        _workflowService = workflowService;
    }

    private string GetBoardPath()
    {
        // The exception thrown here is caught by each caller's try block and returned as an "Error
        // reading..." or "Error updating..." string.
        var workflow = _workflowService.CurrentWorkflow
            ?? throw new InvalidOperationException("No active workflow.");

        // Builds the path from the workflow's project folder and ID. For example, WorkflowId "w1"
        // gives "<ProjectPath>/w1.kicad_pcb".
        return Path.Combine(workflow.ProjectPath, $"{workflow.WorkflowId}.kicad_pcb");
    }

    [KernelFunction("get_board_layout_summary")]
    [Description("Returns high-level board dimensions, outline bounds, and a list of components currently placed on the board.")]
    public async Task<string> GetBoardLayoutSummaryAsync()
    {
        try
        {
            var path = GetBoardPath();
            if (!File.Exists(path)) return "Error: Board file not found. Ensure generate_board_layout was called.";

            // Parsing runs on the thread pool so the caller's thread is not blocked. The result is
            // a fresh in-memory board that is never written back here.
            var board = await Task.Run(() => KicadPcbParser.ParseFile(path)).ConfigureAwait(false);
            // Scales integer board units to millimetres. For example, 25,400,000 becomes 25.4 mm.
            var toMm = 1e-06;

            var edgeCuts = board.Shapes.Where(s => s.Layer == LayerId.EdgeCuts).ToList();
            if (edgeCuts.Count == 0) return "Error: No Edge.Cuts found on the board.";

            // Seeding with the opposite extremes lets the first edge shape set all four bounds.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;

            // Bounds come only from each edge shape's absolute start and end points.
            foreach (var line in edgeCuts)
            {
                minX = Math.Min(minX, Math.Min(line.AbsoluteStart.X, line.AbsoluteEnd.X));
                minY = Math.Min(minY, Math.Min(line.AbsoluteStart.Y, line.AbsoluteEnd.Y));
                maxX = Math.Max(maxX, Math.Max(line.AbsoluteStart.X, line.AbsoluteEnd.X));
                maxY = Math.Max(maxY, Math.Max(line.AbsoluteStart.Y, line.AbsoluteEnd.Y));
            }

            // Positions are scaled to mm, while rotation is passed through in degrees and side as
            // its enum name.
            var components = board.Footprints.Select(f => new
            {
                Reference = f.Reference,
                Value = f.Value,
                Position = new {
                    X = f.Position.X * toMm,
                    Y = f.Position.Y * toMm,
                    Rotation = f.Orientation.Degrees
                },
                Side = f.Side.ToString()
            }).ToList();

            var summary = new
            {
                Dimensions = new
                {
                    MinX = minX * toMm,
                    MinY = minY * toMm,
                    MaxX = maxX * toMm,
                    MaxY = maxY * toMm
                },
                Width = (maxX - minX) * toMm,
                Height = (maxY - minY) * toMm,
                ComponentCount = components.Count,
                Components = components
            };

            return JsonSerializer.Serialize(summary, _jsonOptions);
        }
        catch (Exception ex)
        {
            return $"Error reading board: {ex.Message}";
        }
    }

    [KernelFunction("get_component_details")]
    [Description("Returns footprint dimensions, pin allocations, and connected nets for a specific component.")]
    public async Task<string> GetComponentDetailsAsync([Description("The reference designator of the component (e.g., U1, J1).")] string reference)
    {
        try
        {
            var path = GetBoardPath();
            if (!File.Exists(path)) return "Error: Board file not found.";

            var board = await Task.Run(() => KicadPcbParser.ParseFile(path)).ConfigureAwait(false);
            // Lookup is an exact, case-sensitive string match that takes the first footprint with
            // that reference.
            var fp = board.Footprints.FirstOrDefault(f => f.Reference == reference);
            if (fp is null) return $"Error: Component {reference} not found.";

            var toMm = 1e-06;

            var pads = fp.Pads.Select(p => {
                // Pad position is expressed relative to its footprint, not in board coordinates.
                var localPos = FootprintPlacement.LocalPosition(p, fp);
                return new {
                    PadNumber = p.Number,
                    NetName = board.Nets.GetByCode(p.NetCode)?.Name,
                    LocalPosition = new { X = localPos.X * toMm, Y = localPos.Y * toMm }
                };
            }).ToList();

            var details = new
            {
                Reference = fp.Reference,
                Value = fp.Value,
                Position = new { X = fp.Position.X * toMm, Y = fp.Position.Y * toMm, Rotation = fp.Orientation.Degrees },
                PadCount = pads.Count,
                Pads = pads
            };

            return JsonSerializer.Serialize(details, _jsonOptions);
        }
        catch (Exception ex)
        {
            return $"Error reading component details: {ex.Message}";
        }
    }

    [KernelFunction("update_component_placement")]
    [Description("Moves a footprint on the board to the specified physical coordinates (in mm).")]
    public async Task<string> UpdateComponentPlacementAsync(
        [Description("The reference designator of the component to move (e.g., U1).")] string reference,
        [Description("The new X coordinate in mm.")] double xMm,
        [Description("The new Y coordinate in mm.")] double yMm,
        [Description("The new rotation angle in degrees.")] double rotation)
    {
        try
        {
            var workflow = _workflowService.CurrentWorkflow;
            // The stage check applies only when a workflow exists. With none, GetBoardPath below
            // throws, and that becomes the error string.
            if (workflow is not null)
            {
                SpecificationRunBinding.RequireExecution(workflow, TorlaVo.AI.Models.Workflow.WorkflowStage.BoardPlacement);
            }

            // Rejecting NaN and infinity here keeps them away from the checked casts below.
            if (!double.IsFinite(xMm) || !double.IsFinite(yMm) || !double.IsFinite(rotation))
            {
                return "Error: Placement coordinates and rotation must be finite.";
            }

            var path = GetBoardPath();
            if (!File.Exists(path)) return "Error: Board file not found.";

            var board = await Task.Run(() => KicadPcbParser.ParseFile(path)).ConfigureAwait(false);
            var fp = board.Footprints.FirstOrDefault(f => f.Reference == reference);
            if (fp is null) return $"Error: Component {reference} not found.";
            if (fp.IsLocked) return $"Error: Component {reference} is locked.";

            var toNm = 1e+06;
            // For example, 12.5 mm becomes 12,500,000. A value outside the long range throws
            // OverflowException, which is caught below.
            long xNm = checked((long)(xMm * toNm));
            long yNm = checked((long)(yMm * toNm));

            var cmd = new MoveFootprintCommand(fp, new Vector2L(xNm, yNm), new Angle(rotation), $"Move {reference} in the generated layout");
            // Changes only the in-memory board. The move is lost unless the serialize call below
            // succeeds.
            cmd.Execute();

            // Rewrites the whole board file in place from the parsed model.
            await Task.Run(() => KicadPcbSerializer.SerializeToFile(board, path)).ConfigureAwait(false);
            return $"Success: Moved {reference} to ({xMm:F2} mm, {yMm:F2} mm, {rotation:F1}°).";
        }
        catch (Exception ex)
        {
            return $"Error updating placement: {ex.Message}";
        }
    }

    /// <summary>
    /// Shared by both read functions so their JSON output is indented the same way.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };
}
