/*
 * Builds the starting design views for a specification snapshot: three fixed behavior flows
 * (startup, faults, low power), an optional signal-review flow, and an energy budget with one
 * unknown-power row per functional block. The top-level module and the contract's assumptions are
 * linked to every behavior step, while each block's signal step and load row link only to that
 * block and the trace-graph sources pointing at it. Product-specific wording is picked by
 * ProductId with a generic fallback, and the assembled views are validated against the same root
 * before being returned.
 */
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

public static class SpecificationDesignViewStarter
{
    public static SpecificationDesignViews Create(SpecificationSnapshot snapshot)
    {
        var root = snapshot.Root;
        // First throws if no module lacks a parent; any further parentless modules are neither
        // taken as the root nor counted among the blocks.
        var module = root.LogicalDesignGraph.Modules.First(value => !value.ParentModuleId.HasValue);
        // Every module with a parent is a block, whatever its nesting depth, in the graph's listed
        // order; that order fixes the block-N and load-N indices.
        var blocks = root.LogicalDesignGraph.Modules.Where(value => value.ParentModuleId.HasValue).ToArray();
        // Root module id first, then each contract assumption id; the resulting array is passed to
        // every behavior step.
        var assumptions = new List<string> { module.Id.ToString() };
        assumptions.AddRange(root.DesignContract.Assumptions.Select(value => value.Id.ToString()));
        var allAssumptions = assumptions.ToArray();
        // ProductId is matched exactly, so any other value, including a differently cased one,
        // gets the generic text; the chosen text is reused in the local, operate and active steps.
        var localAction = root.DesignContract.ProductId switch
        {
            "smart-watch" => "Acquire pulse, SpO2 and motion data; review measurement timing, optical contact and signal-quality handling.",
            "ev-charger" => "Review local pilot/proximity, protective monitoring and contactor control. Define safe states and timing before hardware selection.",
            "access-reader" => "Read RFID/keypad credentials, authenticate and authorize an encrypted one-time command to the external relay board.",
            "smoke-alarm" => "Review local smoke detection, annunciation and test behavior, including the independence needed from connectivity.",
            _ => "Define the product's local function and its acceptance criteria.",
        };
        // Only three products have their own energy note here; access-reader falls through to the
        // generic supply text.
        var unknownEnergy = root.DesignContract.ProductId switch
        {
            "smoke-alarm" => "9 V and 3 × AA including holders are requested. Source arrangement, chemistry, usable energy and load allocation remain undecided; do not add battery ratings until their topology is agreed.",
            "smart-watch" => "Cell, charger, runtime target and usable energy under temperature/aging are undecided. Include radio bursts, optical sensing, sleep and conversion losses.",
            "ev-charger" => "This budget covers EVSE control electronics, not vehicle charging energy. Agree regional auxiliary supply and any backup arrangement.",
            _ => "Agree input supply and any backup arrangement. Use source-side power including conversion losses, leakage and standby consumption.",
        };

        // Transitions name step ids from their own flow; retry, resume and ready lead back to
        // earlier steps, so each behavior flow forms a loop rather than ending.
        var flows = new List<SpecificationFlow>
        {
            new("startup", "Startup and operation", "behavior", "Proposed event paths. Local and connectivity lanes can run concurrently; diagram order does not prescribe a scheduler or a timing guarantee.",
                [Step("source", "Source becomes available", "Power", "Define reset, brownout thresholds and source selection.", allAssumptions), Step("local", "Local operation", "Local function", localAction, allAssumptions), Step("radio", "Connect and synchronize", "Connectivity", "Define provisioning, retries, time acquisition and allowed remote operations. Review which local functions depend on connectivity.", allAssumptions), Step("offline", "Connection unavailable", "Connectivity", "Agree offline behavior, bounded retries and recovery. Do not silently suspend required local functions.", allAssumptions)],
                [new SpecificationFlowTransition("start-local", "source", "local", "Local prerequisites satisfied; timing to be agreed", null), new SpecificationFlowTransition("start-radio", "source", "radio", "Radio supply and provisioning prerequisites satisfied", null), new SpecificationFlowTransition("disconnect", "radio", "offline", "Link lost or connection attempt fails", null), new SpecificationFlowTransition("retry", "offline", "radio", "Agreed retry condition", null)],
                null),
            new("fault", "Faults and depleted source", "behavior", "Review each fault, detection mechanism, safe response and recovery criterion. This walkthrough provides no safety qualification.",
                [Step("operate", "Operate", "Local function", localAction, allAssumptions), Step("fault", "Fault detected", "Protection", "Enumerate sensor, supply, communications and actuator faults; define diagnostic coverage and maximum response time.", allAssumptions), Step("safe", "Agreed fault response", "Protection", "Define annunciation, retained state and permitted outputs, including behavior with insufficient energy. Resolve the principal safety questions.", allAssumptions), Step("recover", "Recovery decision", "Protection", "Agree automatic versus user/service recovery, self-test and retained fault records.", allAssumptions)],
                [new SpecificationFlowTransition("detect", "operate", "fault", "Fault or depleted source detected", null), new SpecificationFlowTransition("respond", "fault", "safe", "Fault response condition and deadline to be agreed", null), new SpecificationFlowTransition("review", "safe", "recover", "Source/fault condition changes", null), new SpecificationFlowTransition("resume", "recover", "operate", "Agreed recovery checks pass", null)],
                null),
            new("low-power", "Low power and wake", "behavior", "Specify which functions must remain active in every power mode. Sleep is a proposed mode whose suitability must be reviewed.",
                [Step("active", "Active work", "Power modes", localAction, allAssumptions), Step("idle", "Reduced-power mode", "Power modes", "List always-on sensing/protection, retention, radio policy and allowed shutdowns. Define mode-entry conditions.", allAssumptions), Step("wake", "Wake and restore", "Power modes", "Agree wake sources, latency, inrush, rail sequencing and state restoration.", allAssumptions)],
                [new SpecificationFlowTransition("sleep", "active", "idle", "Required active work complete; reduced-power mode permitted", null), new SpecificationFlowTransition("wake-trigger", "idle", "wake", "Agreed timer, button, sensor or external event", null), new SpecificationFlowTransition("ready", "wake", "active", "Required rails and state restored", null)],
                null),
        };

        // The indexed Select overload numbers blocks from zero, so child modules A and B become
        // steps block-0 and block-1.
        var signalSteps = blocks.Select(Block).ToArray();
        // With no blocks the signal flow is left out entirely, and it never carries transitions.
        if (signalSteps.Length != 0)
            flows.Add(new SpecificationFlow("signals", "Signal and analog review", "signal", "Explore each functional block and its linked requirements. No inter-block wiring or analog performance is inferred from this list.", signalSteps, Array.Empty<SpecificationFlowTransition>(), null));

        // Loads are numbered in the same order as the signal steps, so load-0 and block-0 describe
        // the same module.
        var energy = new SpecificationEnergyBudget(null, null, unknownEnergy, blocks.Select(Load).ToArray());
        var end = new SpecificationDesignViews("torlavo.specification.design-views", "v1", flows, energy, null, null, null);
        // If Validate throws, the caller receives no views.
        end.Validate(root);
        return end;

        // Unnamed blocks all share the fallback title and are told apart only by their indexed id.
        SpecificationFlowStep Block(LogicalModule block, int index) => Step($"block-{index}", block.Name ?? "Functional block", "Functional signal review", "Agree input range, output range, bandwidth, noise, protection, grounding and test points where applicable. Define interfaces before drawing circuit connections.", ModuleAssumptions(block));
        string[] ModuleAssumptions(LogicalModule block)
        {
            var assumptions = new List<string> { block.Id.ToString() };
            // Keeps trace edges whose TargetId equals the block id's Value; Distinct removes
            // repeats after conversion to strings, so two edges from one source add one link.
            assumptions.AddRange(root.TraceGraph.Edges.Where(value => value.TargetId == block.Id.Value).Select(value => value.SourceId.ToString()).Distinct());
            return assumptions.ToArray();
        }

        // Both power values stay null because no consumption is known yet; the row reuses the
        // block's own assumption links.
        SpecificationEnergyLoad Load(LogicalModule block, int index) => new($"load-{index}", block.Name ?? "Functional block", null, null, "Source-side average power during this row's active interval is unknown. Separate mutually exclusive modes or include their duty cycle in the average; do not count the same load twice.", ModuleAssumptions(block), null);
    }
    /// <summary>
    /// Wraps the step constructor so the flow lists above stay compact.
    /// </summary>
    private static SpecificationFlowStep Step(string id, string title, string lane, string intent, IReadOnlyList<string> links) => new(id, title, lane, intent, links);
}
