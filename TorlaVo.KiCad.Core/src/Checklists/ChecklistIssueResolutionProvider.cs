/*
 * Turns a native KiCad ERC or DRC finding into a fixed remediation record: a title, an
 * explanation, ordered steps and a verification instruction. Create looks at the evidence in a
 * fixed order: the exclusion flag first, then the source string, then the rule identifier. A
 * recognized rule identifier selects a hand-written proposal built by Proposal. Every other
 * combination falls through to ContextProposal, which is the only result that sets
 * NeedsDesignContext. The class is static and holds no state beyond two shared verification
 * strings, and it only reads the evidence object.
 */
namespace TorlaVo.KiCad.Core.Checklists;

/// <summary>
/// Built-in, non-mutating remediation guidance for native KiCad ERC and DRC findings. Specific proposals
/// are returned only for recognized rule identifiers; all other results receive generic design-context
/// assistance.
/// </summary>
public static class ChecklistIssueResolutionProvider
{
    /// <summary>
    /// Verification text shared by the PCB-side proposals. It mentions refilling zones because
    /// copper fills are saved state and can keep an old violation after an edit. Several parity and
    /// library cases use their own verification text instead of this constant, so editing it does
    /// not change every DRC-related result.
    /// </summary>
    private const string DrcVerification = "Save the PCB, refill zones when copper is affected, then rerun native KiCad DRC with the same project rules. Confirm this issue clears without introducing new findings.";
    /// <summary>
    /// Verification text shared by the schematic-only proposals, such as unconnected pins, undriven
    /// nets, conflicting net names, dangling items and library symbol problems. The pin-to-pin
    /// conflict case deliberately uses its own longer text, because exclusions need extra checking
    /// there.
    /// </summary>
    private const string ErcVerification = "Save the schematic and rerun native KiCad ERC. Inspect the affected net and confirm that the issue clears without introducing new findings.";

    /// <summary>
    /// Builds the result without side effects, so repeated calls with equal evidence give equal
    /// content. Each call builds a new resolution object, and the collection expressions at the
    /// call sites build new step arrays. A caller that edits the returned steps therefore does not
    /// affect later results. The method reads only Excluded, Source and RuleId, so other evidence
    /// fields have no effect on the guidance chosen.
    /// </summary>
    public static ChecklistIssueResolution Create(CheckEvidence evidence)
    {
        // A null evidence object throws here, before any property is read, rather than being
        // treated as an unknown finding.
        ArgumentNullException.ThrowIfNull(evidence);

        // The exclusion flag wins over everything else. An excluded finding gets the exclusion
        // review proposal even when its source is not KiCad ERC or DRC or its rule identifier is
        // unknown. For example, an excluded "clearance" finding never receives the clearance
        // steps. NeedsDesignContext is not set on this path.
        if (evidence.Excluded)
            return Proposal(
                "Review the existing exclusion",
                "This issue is excluded in the native report.",
                [
                    "Confirm the documented reason and whether it still applies to this revision. Restore the rule check if the exclusion is no longer justified.",
                ],
                "Rerun the native check after changing an exclusion; retain the design decision in the project review.");

        // Matching on Source and RuleId uses exact, case-sensitive string equality. "KiCad drc" or
        // a rule of "Clearance" therefore falls through to the generic proposal. A null Source or
        // RuleId matches no constant and reaches the discard arm. The rule identifier is matched
        // the same way for both sources, so a DRC finding carrying an ERC rule name such as
        // "pin_not_connected" still gets the schematic guidance. Several identifiers are grouped
        // into one arm, so adding a synonym means adding it to an existing "or" pattern. A new arm
        // must come before the inner discard, and each identifier may appear in only one arm.
        return evidence.Source switch
        {
            "KiCad ERC" or "KiCad DRC" => evidence.RuleId switch
            {
                "connection_width" => Proposal(
                    "Widen the copper connection",
                    "The reported copper throat is narrower than the configured minimum.",
                    [
                        "Inspect the highlighted saved-fill candidates on the reported layer and confirm the neck in KiCad.",
                        "Widen the copper route or move the nearby pad, via or clearance obstruction to leave sufficient copper. Check current, temperature rise and fabrication limits before choosing a width.",
                        "Refill zones in KiCad and save the PCB; keep the intended connection-width constraint.",
                    ],
                    DrcVerification),
                "courtyards_overlap" => Proposal(
                    "Separate the component courtyards",
                    "The native check reports overlapping footprint courtyards; the highlighted intersection is saved-outline context.",
                    [
                        "Move or rotate the involved footprints to leave assembly clearance. Consider connector mating, body height and access.",
                        "If the overlap is an intentional mechanical assembly, verify the drawings and document a justified exception rather than automatically suppressing the finding.",
                    ],
                    DrcVerification),
                "physical_clearance" or "clearance" or "copper_edge_clearance" or "edge_clearance" or "hole_clearance" or "hole_to_hole" => Proposal(
                    "Restore the required clearance",
                    "The involved saved geometry violates a configured clearance rule.",
                    [
                        "Identify the involved objects and affected layers; inspect the required and actual spacing in the native finding.",
                        "Move or reroute the involved geometry, or choose a suitable pad/drill size, to meet the applicable clearance. Verify the fabrication and electrical requirements before changing a constraint.",
                    ],
                    DrcVerification),
                "shorting_items" or "shorting_nets" or "short_circuit" => Proposal(
                    "Remove the unintended copper connection",
                    "Copper assigned to different nets is reported as connected.",
                    [
                        "Confirm the intended nets in the schematic, then inspect the involved tracks, pads, vias and zone on the PCB.",
                        "Remove or reroute the unintended connection while preserving the intended circuit. Refill affected zones and check connectivity.",
                    ],
                    DrcVerification),
                "track_width" or "track_width_constraint" => Proposal(
                    "Adjust the track width",
                    "The saved track width violates its applicable constraint.",
                    [
                        "Read the required minimum/maximum and the assigned net class or custom rule.",
                        "Change the involved track width or reroute its escape so it meets the intended constraint; check current capacity and any impedance target.",
                    ],
                    DrcVerification),
                "unconnected" or "unconnected_items" => Proposal(
                    "Complete the intended connection",
                    "The native connectivity check reports disconnected copper items.",
                    [
                        "Confirm that both involved items belong to the intended net and inspect the local connection in KiCad.",
                        "Route the missing connection, correct a pad/via layer transition, or repair the zone attachment as appropriate. Refill zones before checking again.",
                    ],
                    DrcVerification),
                "drill_out_of_range" or "hole_near_hole" or "via_diameter" or "annular_width" => Proposal(
                    "Correct the drill and copper dimensions",
                    "The involved hole, via or annular ring violates a board constraint.",
                    [
                        "Compare the reported drill, copper diameter and annular ring against the fabricator's supported stackup and process.",
                        "Adjust the pad/via dimensions or placement while preserving connectivity and required clearances.",
                    ],
                    DrcVerification),
                "silk_over_copper" or "silk_overlap" or "text_on_edge_cuts" or "silk_edge_clearance" => Proposal(
                    "Move or trim the silkscreen",
                    "The legend interferes with exposed copper, another legend object or the board edge.",
                    [
                        "Move, rotate or resize the involved text or graphic while keeping the reference readable.",
                        "Keep the legend outside exposed pads, assembly markings and the required edge clearance. Verify both board sides.",
                    ],
                    DrcVerification),
                "npth_inside_courtyard" or "pth_inside_courtyard" => Proposal(
                    "Resolve the hole and component interference",
                    "A hole intersects the reported component courtyard.",
                    [
                        "Check the actual component body, hole purpose, screw/washer envelope and assembly drawing.",
                        "Move the hole or component to provide the required mechanical clearance. An intentional mounting feature requires documented mechanical verification.",
                    ],
                    DrcVerification),
                "footprint_link_issues" or "lib_footprint_issues" => Proposal(
                    "Repair or confirm the footprint library link",
                    "The native check reports a library lookup or footprint-definition problem.",
                    [
                        "Read the exact library diagnostic and verify the project's footprint table and intended library revision.",
                        "Restore the intended library mapping, or compare the placed footprint with the approved library version before updating it. Recheck pad numbers, dimensions and placement after an update.",
                    ],
                    "Rerun the relevant native ERC/DRC and inspect any library update diff before accepting it."),
                "lib_symbol_issues" => Proposal(
                    "Compare the symbol with its intended library",
                    "The placed symbol and its library definition could not be validated consistently.",
                    [
                        "Check the exact diagnostic, library nickname and intended symbol revision.",
                        "Restore the intended library mapping or review an update from that library. Compare pin numbers, electrical types and connected nets before accepting a replacement.",
                    ],
                    ErcVerification),
                "missing_footprint" or "footprint_symbol_field_mismatch" or "footprint_symbol_mismatch" or "extra_footprint" => Proposal(
                    "Reconcile schematic and PCB identities",
                    "The native parity check reports a schematic/PCB difference.",
                    [
                        "Compare the involved symbol and footprint fields, reference, UUID link and pin/pad mapping to the intended design.",
                        "Use KiCad's Update PCB from Schematic preview to reconcile the intended changes; inspect replacements, removed items and preserved placement before accepting.",
                    ],
                    "Save both documents, then rerun ERC and DRC with schematic parity enabled."),
                "pin_not_connected" => Proposal(
                    "Connect or explicitly mark the unused pin",
                    "The native check reports an unconnected schematic pin.",
                    [
                        "Check the component datasheet and circuit intent to determine whether this pin must be connected.",
                        "Connect the pin to the intended circuit, or place a no-connect marker only when the pin is intentionally unused.",
                    ],
                    ErcVerification),
                "pin_to_pin_warning" or "pin_to_pin" => Proposal(
                    "Resolve the pin electrical-type conflict",
                    "The native check reports incompatible electrical pin types. Circuit intent and the actual output structure determine whether this is a design fault, incorrect symbol metadata or a justified exception.",
                    [
                        "Inspect every involved pin and the complete net using the exact component datasheets. For a shared active-low fault signal, confirm that every output is open-drain or open-collector, rather than push-pull.",
                        "Check the pull-up voltage and resistance, allowed pin voltage, sink current, logic thresholds and power-off behavior for every connected device. Shared fault intent alone does not establish compatibility.",
                        "Repair a real wiring conflict, or correct a demonstrably incorrect library pin electrical type to match the datasheet and review the symbol change.",
                        "If the connection is intentional and verified, review this individual violation in KiCad and use Exclude with comment to record the exact pins, datasheet evidence and engineering reason. Avoid Ignore all violations or changing the ERC conflict map solely to silence this issue.",
                    ],
                    "Save the schematic and rerun native KiCad ERC. Inspect the affected net and any symbol correction; if the user chooses an individual exclusion, confirm it is retained with its evidence-based comment and review all remaining findings. An exclusion does not verify the circuit electrically."),
                "pin_not_driven" or "power_pin_not_driven" => Proposal(
                    "Establish the intended net driver",
                    "The native check cannot establish a required electrical driver.",
                    [
                        "Trace the net's actual source and verify the symbol pin types and power supply connection.",
                        "Connect the missing source or correct the symbol metadata. Add a PWR_FLAG only after confirming that the net is supplied through a source that ERC cannot represent.",
                    ],
                    ErcVerification),
                "multiple_net_names" or "net_name_conflict" => Proposal(
                    "Make the intended net name consistent",
                    "More than one label or power symbol supplies a name to the same connection.",
                    [
                        "Inspect the involved labels and power pins throughout the hierarchy; decide which net name expresses the intended connection.",
                        "Rename or remove the conflicting label, or separate nets that were unintentionally joined. Confirm hierarchical and global label scope.",
                    ],
                    ErcVerification),
                "duplicate_reference" or "duplicate_footprints" => Proposal(
                    "Resolve the duplicate identity",
                    "The native check reports duplicated design identities.",
                    [
                        "Find every involved instance and determine whether it is intended to be a separate component.",
                        "Annotate the schematic or repair the footprint identity and UUID link, then review Update PCB from Schematic for the intended mapping.",
                    ],
                    "Save both documents and rerun ERC and DRC with parity enabled."),
                "label_dangling" or "dangling_wire" or "wire_dangling" => Proposal(
                    "Repair the dangling connection",
                    "A wire or label is not connected to its intended circuit endpoint.",
                    [
                        "Inspect the exact saved endpoint and pin/label location at a close zoom in KiCad.",
                        "Reconnect the endpoint on the electrical grid, or remove the unused wire/label after confirming circuit intent.",
                    ],
                    ErcVerification),
                "board_outline" or "invalid_outline" => Proposal(
                    "Repair the board outline",
                    "The board edge cannot be interpreted as a valid closed outline.",
                    [
                        "Inspect Edge.Cuts for gaps, duplicate segments, self intersections and unintended open contours.",
                        "Join the intended outer contour and valid internal cutouts using supported geometry; verify the mechanical dimensions.",
                    ],
                    DrcVerification),
                _ => ContextProposal(),
            },
            _ => ContextProposal(),
        };
    }

    /// <summary>
    /// Shared builder for every rule-specific result and the exclusion result. It fills only the
    /// four text members. NeedsDesignContext stays at the resolution type's default, which
    /// separates these concrete proposals from the context-only result. The steps are stored in the
    /// order given, and that order is the order in which the guidance expects them to be carried
    /// out.
    /// </summary>
    private static ChecklistIssueResolution Proposal(
        string title,
        string explanation,
        string[] steps,
        string verification) =>
        new()
        {
            Title = title,
            Explanation = explanation,
            Steps = steps,
            Verification = verification,
        };

    /// <summary>
    /// Fallback result for an unrecognized source, an unknown or null rule identifier, or a null
    /// source. It is the only path here that sets NeedsDesignContext to true, which marks that no
    /// specific change can be proposed from the rule identifier alone. Its steps point the user to
    /// the separate AI proposal action rather than to a concrete edit.
    /// </summary>
    private static ChecklistIssueResolution ContextProposal() =>
        new()
        {
            Title = "Review the issue against the design requirements",
            Explanation =
                "This issue needs circuit intent, project requirements or additional evidence before a specific change can be proposed.",
            Steps =
            [
                "Inspect the cited evidence and involved design items. Confirm the intended behavior and applicable requirement.",
                "Use Ask AI for proposal to obtain a suggestion for this exact issue; provide any missing datasheets, operating conditions or acceptance criteria it identifies.",
            ],
            Verification =
                "Review the proposed change against the requirement and rerun the affected checklist/native checks after applying a separately approved fix.",
            NeedsDesignContext = true,
        };
}
