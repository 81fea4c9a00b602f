/*
 * Lets the model read and replace two project text files, the memory file and the project summary,
 * through a ProjectWorkspace obtained from the provider on every call. Each of the four functions
 * first checks that the provider returned a workspace and that its Exists flag is true, and
 * otherwise returns the same fixed message instead of throwing. Reads turn blank content into a
 * short message, so the model never gets back an empty string. Writes hand the given text to the
 * workspace as is and report success once that call returns.
 */
using System.ComponentModel;
using Microsoft.SemanticKernel;
using TorlaVo.AI.Persistence;

namespace TorlaVo.AI.Plugins;

/// <summary>
/// AI plugin for project workspace memory and summary read/write operations.
/// </summary>
public sealed class WorkspacePlugin
{
    /// <summary>
    /// Invoked per call rather than once in the constructor, so a workspace opened or closed after
    /// construction is picked up.
    /// </summary>
    private readonly Func<ProjectWorkspace?> _workspaceProvider;

    public WorkspacePlugin(Func<ProjectWorkspace?> workspaceProvider)
    {
        _workspaceProvider = workspaceProvider;
    }

    [KernelFunction("read_memory")]
    [Description("Reads the project memory file (.torlavo/memory.md). Use this to recall context about the project from previous conversations.")]
    public string ReadMemory()
    {
        var workspace = _workspaceProvider();
        // The same null-or-missing guard opens all four functions.
        if (workspace == null || !workspace.Exists)
            return "No workspace is configured for this project.";

        string content = workspace.ReadMemory();
        // Whitespace-only content counts as empty.
        if (string.IsNullOrWhiteSpace(content))
            return "Memory file is empty.";

        return content;
    }

    [KernelFunction("write_memory")]
    [Description("Writes to the project memory file (.torlavo/memory.md). Use this to store important context, decisions, and notes that should persist across conversations. Keep it concise and organized.")]
    public string WriteMemory(
        [Description("The full content to write to the memory file (replaces existing content).")]
        string content)
    {
        var workspace = _workspaceProvider();
        if (workspace == null || !workspace.Exists)
            return "No workspace is configured for this project.";

        // The content is passed through without a null or empty check, so an empty string reaches
        // WriteMemory unchanged.
        workspace.WriteMemory(content);
        return "Memory file updated successfully.";
    }

    [KernelFunction("read_project_summary")]
    [Description("Reads the project summary file (.torlavo/torlavo.md). Contains a description of what the PCB/schematic does, key components, and design notes.")]
    public string ReadProjectSummary()
    {
        var workspace = _workspaceProvider();
        if (workspace == null || !workspace.Exists)
            return "No workspace is configured for this project.";

        string content = workspace.ReadSummary();
        if (string.IsNullOrWhiteSpace(content))
            return "Project summary file is empty.";

        return content;
    }

    [KernelFunction("write_project_summary")]
    [Description("Writes the project summary file (.torlavo/torlavo.md). Use this to document what the PCB/schematic does, its key components, and important design notes.")]
    public string WriteProjectSummary(
        [Description("The full content to write to the project summary file (replaces existing content).")]
        string content)
    {
        var workspace = _workspaceProvider();
        if (workspace == null || !workspace.Exists)
            return "No workspace is configured for this project.";

        // The success message is returned only if WriteSummary returns normally; an exception from
        // it propagates to the caller.
        workspace.WriteSummary(content);
        return "Project summary file updated successfully.";
    }
}
