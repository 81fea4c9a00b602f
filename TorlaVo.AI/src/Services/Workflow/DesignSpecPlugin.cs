/*
 * Exposes the design specification to a Semantic Kernel agent as kernel functions that return
 * readable text results, so most bad input comes back as a message the model can act on. The
 * editing functions get the workflow from the shared DesignWorkflowService, change its Spec in
 * place and save it with DesignWorkflowService.SaveWorkflowAsync. The mechanical and
 * physical-stackup contracts can change only during RequirementsIntake. Each is checked by its
 * resolver and put back to its previous value if validation or the save fails. PART, BLOCK and NET
 * directives are stored as Requirement entries in AdditionalRequirements, and PART symbols can be
 * checked against the installed libraries. GenerateDesignBriefAsync closes intake by checking
 * completeness, writing the brief and completing the stage.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.SemanticKernel;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Ir.Synthesis.Stackup;
using TorlaVo.AI.Specification;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Services.Workflow;

public class DesignSpecPlugin
{
    /// <summary>
    /// Shared by every serialize and deserialize call here. Indented output keeps JSON tool results
    /// readable, and case-insensitive property names let contract JSON edited by the model bind
    /// even when its casing differs from the C# properties.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly DesignWorkflowService _workflowService;
    /// <summary>
    /// Invoked on each PART symbol check instead of being resolved once. When null,
    /// AddPartRequirementAsync skips symbol verification entirely and records directives as typed.
    /// </summary>
    private readonly Func<LibraryService>? _libraryProvider;

    /// <summary>
    /// Artifact list reported when GenerateDesignBriefAsync completes RequirementsIntake; it names
    /// the file that DesignSpecService.SaveDesignBriefAsync is asked to produce.
    /// </summary>
    private static readonly string[] s_designBriefArtifacts = new[] { "design-brief.md" };

    public DesignSpecPlugin(DesignWorkflowService workflowService, Func<LibraryService>? libraryProvider = null)
    {
        _workflowService = workflowService;
        _libraryProvider = libraryProvider;
    }

    [KernelFunction]
    [Description("Gets the current design requirements specification as a JSON string.")]
    public string GetDesignSpec()
    {
        // Returns the whole Spec, including any recorded mechanical and stackup contracts, as
        // indented JSON; nothing is saved or changed.
        var workflow = _workflowService.EnsureWorkflow();
        return JsonSerializer.Serialize(workflow.Spec, s_jsonOptions);
    }

    [KernelFunction]
    [Description("Returns an editable JSON example of the exact schema-v1 mechanical contract. Use it only when a drawing, enclosure, approved datum table, or explicit user dimensions provide authoritative geometry. Every feature coordinate is in millimetres relative to Datum.Origin and every feature must cite an Evidence id. Replace the example values and evidence hashes; do not infer or invent missing dimensions.")]
    public string GetMechanicalContractTemplate()
    {
        // Built fresh on every call, so the model always edits an unmodified example; the values
        // are placeholders tied to the evidence id "drawing".
        return JsonSerializer.Serialize(CreateMechanicalContractTemplate(), s_jsonOptions);
    }

    [KernelFunction]
    [Description("Validates and records a complete schema-v1 mechanical contract. Start from GetMechanicalContractTemplate. The deterministic engine rejects unknown fields, unsupported versions, ambiguous/open geometry, missing evidence, contradictory legacy dimensions or PLACE directives, invalid or unsafe slot geometry, panel mode, and height regions without authoritative component heights. Call only during RequirementsIntake; an accepted contract becomes authoritative for board datum, exact outline, anchors, circular or slotted PTH/NPTH holes, keepouts, and origins.")]
    public async Task<string> SetMechanicalContractAsync([Description("Complete mechanical-contract JSON copied from and edited against the schema-v1 template.")] string contractJson)
    {
        var workflow = _workflowService.EnsureWorkflow();
        // The stage is checked first, so a contract is never parsed or validated outside
        // RequirementsIntake.
        if (workflow.CurrentStage != WorkflowStage.RequirementsIntake)
        {
            return "Error: exact mechanical intent can only change during RequirementsIntake. Roll the workflow back to RequirementsIntake before replacing the contract so every downstream artifact is regenerated.";
        }
        if (string.IsNullOrWhiteSpace(contractJson))
        {
            return "Error: mechanical contract JSON must contain one schema-v1 object, not an empty value.";
        }

        MechanicalDesignContract? contract;
        try
        {
            // Only JsonException is caught and turned into a result; the input "null" deserializes
            // to null without an exception and is handled below.
            contract = JsonSerializer.Deserialize<MechanicalDesignContract>(contractJson, s_jsonOptions);
        }
        catch (JsonException exception)
        {
            return "Error: mechanical contract JSON is invalid: " + exception.Message;
        }
        if (contract is null)
        {
            return "Error: mechanical contract JSON must contain one schema-v1 object, not null.";
        }

        // SpecMechanicalIntentResolver.Analyze takes the whole Spec, not the contract alone, so
        // the candidate must be placed on the Spec before analysis. The previous value is kept so
        // either failure path can restore it.
        var previous = workflow.Spec.MechanicalContract;
        workflow.Spec.MechanicalContract = contract;
        var analysis = SpecMechanicalIntentResolver.Analyze(workflow.Spec);
        // A valid result must also carry a resolved contract; if either check fails, the Spec goes
        // back to its prior contract and the resolver's errors are joined with "; " into one
        // message.
        if (!analysis.IsValid || analysis.MechanicalContract is null)
        {
            workflow.Spec.MechanicalContract = previous;
            return "Error: mechanical contract was not recorded: " + string.Join("; ", analysis.Errors);
        }
        try
        {
            // If the save throws, the in-memory contract is put back before rethrowing, so the
            // live Spec does not hold a contract that was never saved.
            await DesignWorkflowService.SaveWorkflowAsync(workflow).ConfigureAwait(false);
        }
        catch
        {
            workflow.Spec.MechanicalContract = previous;
            throw;
        }

        // The reply reports counts from the resolver's output, not from the raw JSON, together
        // with its content hash, so the model sees what was actually accepted.
        var resolved = analysis.MechanicalContract;
        return $"Mechanical contract accepted as {resolved.ContentHash}: {resolved.Contours.Count} contour(s), " +
               $"{resolved.Anchors.Count} anchor(s), {resolved.Holes.Count} hole(s), and {resolved.Keepouts.Count} keepout(s).";
    }

    [KernelFunction]
    [Description("Removes the exact mechanical contract and restores legacy family/rectangle behavior. This is allowed only during RequirementsIntake so a previously generated board can never become detached from its mechanical authority.")]
    public async Task<string> ClearMechanicalContractAsync()
    {
        var workflow = _workflowService.EnsureWorkflow();
        if (workflow.CurrentStage != WorkflowStage.RequirementsIntake)
        {
            return "Error: exact mechanical intent can only change during RequirementsIntake. Roll the workflow back before clearing the contract.";
        }

        // Clearing follows the same restore-on-failure pattern as setting: the old contract comes
        // back if the save throws. No validation is needed to remove it.
        var previous = workflow.Spec.MechanicalContract;
        workflow.Spec.MechanicalContract = null;
        try
        {
            await DesignWorkflowService.SaveWorkflowAsync(workflow).ConfigureAwait(false);
        }
        catch
        {
            workflow.Spec.MechanicalContract = previous;
            throw;
        }

        return "Mechanical contract cleared; legacy board-family/dimension behavior is active.";
    }

    [KernelFunction]
    [Description("Returns an intentionally invalid JSON skeleton of the schema-v1 physical-stackup contract. Populate every zero thickness and evidence hash from an approved fabricator stack and electrical layer plan. Do not infer a generic 1.6 mm FR-4 stack. LayerCount must match the copper-row census.")]
    public string GetPhysicalStackupContractTemplate()
        => JsonSerializer.Serialize(CreatePhysicalStackupContractTemplate(), s_jsonOptions);

    [KernelFunction]
    [Description("Validates and records a complete schema-v1 physical-stackup contract during RequirementsIntake. The deterministic engine rejects unknown fields, missing evidence, non-representable values, layer-order/count contradictions, thickness mismatches, and Ground/Power plane roles until every routing path can exclude planes. Accepted signal-layer rows become direct board-generation and fabrication-gate authority; absent facts remain unknown and are never replaced by generic defaults.")]
    public async Task<string> SetPhysicalStackupContractAsync([Description("Complete physical-stackup JSON copied from and edited against the schema-v1 template.")] string contractJson)
    {
        var workflow = _workflowService.EnsureWorkflow();
        // Unlike the mechanical path, the stackup resolver gets the contract and the current
        // LayerCount directly, so validation happens before the Spec is touched and a rejected
        // contract needs no rollback.
        if (workflow.CurrentStage != WorkflowStage.RequirementsIntake)
        {
            return "Error: exact physical-stackup intent can only change during RequirementsIntake. Roll the workflow back before replacing the contract so every downstream artifact is regenerated.";
        }
        if (string.IsNullOrWhiteSpace(contractJson))
        {
            return "Error: physical-stackup contract JSON must contain one schema-v1 object, not an empty value.";
        }

        PhysicalStackupDesignContract? contract;
        try
        {
            contract = JsonSerializer.Deserialize<PhysicalStackupDesignContract>(contractJson, s_jsonOptions);
        }
        catch (JsonException exception)
        {
            return "Error: physical-stackup contract JSON is invalid: " + exception.Message;
        }
        if (contract is null)
        {
            return "Error: physical-stackup contract JSON must contain one schema-v1 object, not null.";
        }

        // Checked against Spec.LayerCount as it stands now; a stack with a different copper count
        // is rejected here, and the layer count must be changed on its own first through
        // UpdateDesignSpecAsync.
        var resolution = PhysicalStackupContractResolver.Analyze(contract, workflow.Spec.LayerCount);
        if (!resolution.IsValid || resolution.Contract is null)
        {
            return "Error: physical-stackup contract was not recorded: " + string.Join("; ", resolution.Errors);
        }

        // The raw deserialized contract is stored, not the resolver's output; the resolved form is
        // used only for the reply.
        var previous = workflow.Spec.PhysicalStackupContract;
        workflow.Spec.PhysicalStackupContract = contract;
        try
        {
            await DesignWorkflowService.SaveWorkflowAsync(workflow).ConfigureAwait(false);
        }
        catch
        {
            workflow.Spec.PhysicalStackupContract = previous;
            throw;
        }

        var resolved = resolution.Contract;
        // BoardThickness is divided by 1e6 to print millimetres, so a resolved value of 1600000
        // prints as "1.6 mm"; the format shows up to six decimals and drops trailing zeros.
        return $"Physical stackup contract accepted as {resolved.ContentHash}: {resolved.BoardThickness / 1e6:0.######} mm, {resolved.Rows.Count} physical row(s), " +
               $"and {resolved.CopperRows.Count} copper layer(s).";
    }

    [KernelFunction]
    [Description("Removes the exact physical-stackup contract during RequirementsIntake. Board generation remains available as an unqualified preview, but strict production export will refuse it until a new evidence-backed stack is accepted.")]
    public async Task<string> ClearPhysicalStackupContractAsync()
    {
        var workflow = _workflowService.EnsureWorkflow();
        if (workflow.CurrentStage != WorkflowStage.RequirementsIntake)
        {
            return "Error: exact physical-stackup intent can only change during RequirementsIntake. Roll the workflow back before clearing the contract.";
        }

        // Restores the old stackup contract if the save throws, matching the set path.
        var previous = workflow.Spec.PhysicalStackupContract;
        workflow.Spec.PhysicalStackupContract = null;
        try
        {
            await DesignWorkflowService.SaveWorkflowAsync(workflow).ConfigureAwait(false);
        }
        catch
        {
            workflow.Spec.PhysicalStackupContract = previous;
            throw;
        }
        return "Physical stackup contract cleared; board generation is preview-only until a sourced stack is accepted.";
    }

    [KernelFunction]
    [Description("Updates a single field in the design spec (e.g., Archetype, BoardFamily, StackingHeaderChoice, PowerSource, AssemblyStyle, LayerCount). Archetype must be one of: ArduinoShield, StandaloneModule, McuModule, Synthesized.")]
    public async Task<string> UpdateDesignSpecAsync([Description("The name of the field to update")] string field, [Description("The new value for the field. For Archetype, one of: ArduinoShield, StandaloneModule, McuModule, Synthesized.")] string value)
    {
        var workflow = _workflowService.EnsureWorkflow();
        // This guard runs before any field is parsed, so whatever RequireEditableIntent does on a
        // locked workflow happens even for unknown field names.
        SpecificationRunBinding.RequireEditableIntent(workflow);
        var spec = workflow.Spec;
        bool updated = false;

        // Field names match case-insensitively ("LayerCount", "layercount"), but the success
        // message echoes the field exactly as passed. A name not listed falls through with updated
        // still false.
        switch (field.ToLowerInvariant())
        {
            case "archetype":
                // Enum parsing ignores case, so "arduinoshield" selects ArduinoShield. A failed
                // parse returns the list of valid names at once and nothing is saved.
                if (Enum.TryParse<DesignArchetype>(value, ignoreCase: true, out var archetype))
                {
                    spec.Archetype = archetype;
                    updated = true;
                }
                else
                {
                    return $"Error: Archetype '{value}' is not valid. Valid values are: {string.Join(", ", Enum.GetNames<DesignArchetype>())}.";
                }
                break;
            // These four string fields accept any value, empty included, with no validation.
            case "boardfamily": spec.BoardFamily = value; updated = true; break;
            case "stackingheaderchoice": spec.StackingHeaderChoice = value; updated = true; break;
            case "powersource": spec.PowerSource = value; updated = true; break;
            case "assemblystyle": spec.AssemblyStyle = value; updated = true; break;
            case "layercount":
                if (!int.TryParse(value, out var layerCount))
                    return "Error: LayerCount must be an integer.";
                // With no stackup contract recorded, any integer is accepted, including zero or
                // negative values. With one recorded, the new count must still validate against
                // that contract.
                if (spec.PhysicalStackupContract is not null)
                {
                    if (workflow.CurrentStage != WorkflowStage.RequirementsIntake)
                    {
                        return "Error: LayerCount cannot change after RequirementsIntake while an exact physical-stackup contract is recorded. Roll the workflow back and replace the stack and layer count together.";
                    }
                    // The recorded contract is re-analysed with the proposed count. For example, a
                    // two-copper-row stack with LayerCount 4 is rejected and the old count stays.
                    var stackupAnalysis = PhysicalStackupContractResolver.Analyze(spec.PhysicalStackupContract, layerCount);
                    if (!stackupAnalysis.IsValid || stackupAnalysis.Contract is null)
                    {
                        return $"Error: LayerCount '{layerCount}' contradicts the recorded physical-stackup "
                             + "contract: " + string.Join("; ", stackupAnalysis.Errors);
                    }
                }
                spec.LayerCount = layerCount;
                updated = true;
                break;
        }

        if (updated)
        {
            // Unlike the contract setters, a failed save here is not rolled back; the in-memory
            // field keeps the new value while the exception propagates.
            await DesignWorkflowService.SaveWorkflowAsync(workflow);
            return $"Successfully updated {field} to '{value}'.";
        }

        return $"Error: Field '{field}' not found or cannot be updated via this method.";
    }

    private static MechanicalDesignContract CreateMechanicalContractTemplate()
    {
        // The example is a 40 by 30 rectangle whose coordinates are offsets from the datum origin
        // at (100, 50). Every feature cites the single evidence entry "drawing", which shows how
        // ids must line up.
        var contract = new MechanicalDesignContract();
        contract.Datum = new MechanicalDatum
        {
            Id = "ENCLOSURE_DATUM_A",
            Origin = new MechanicalPoint { X = 100, Y = 50 },
            EvidenceIds = ["drawing"]
        };
        contract.Evidence =
        [
            new MechanicalEvidence
            {
                Id = "drawing",
                Source = "replace-with-enclosure-drawing-and-revision",
                Sha256 = "REPLACE_WITH_SOURCE_SHA256"
            }
        ];
        // The outer contour is four lines, each starting where the previous one ends and the last
        // returning to (0, 0), so the example outline is closed.
        contract.Outline.Add(new MechanicalOutlineContour
        {
            Id = "board",
            Role = MechanicalContourRole.Outer,
            EvidenceIds = ["drawing"],
            Primitives =
            [
                TemplateLine(0, 0, 40, 0),
                TemplateLine(40, 0, 40, 30),
                TemplateLine(40, 30, 0, 30),
                TemplateLine(0, 30, 0, 0)
            ]
        });
        // J1 sits at (2, 15), on the left edge halfway up the 30 mm height, turned 90 degrees.
        contract.Anchors.Add(new MechanicalAnchor
        {
            Reference = "J1",
            Position = new MechanicalPoint { X = 2, Y = 15 },
            RotationDegrees = 90,
            Role = "enclosure-connector",
            EvidenceIds = ["drawing"]
        });
        contract.Holes.Add(new MechanicalHole
        {
            Id = "mount-a",
            Reference = "H1",
            Center = new MechanicalPoint { X = 5, Y = 5 },
            Shape = MechanicalHoleShape.Circle,
            DiameterMm = 3.2,
            HeadDiameterMm = 6,
            Plating = MechanicalHolePlating.NonPlated,
            EvidenceIds = ["drawing"]
        });
        // The slot example sets a 1.2 mm width, a 4 mm length and a 90-degree rotation around its
        // centre at (35, 5), next to the circular 3.2 mm hole at (5, 5).
        contract.Holes.Add(new MechanicalHole
        {
            Id = "mounting-slot",
            Reference = "H2",
            Center = new MechanicalPoint { X = 35, Y = 5 },
            Shape = MechanicalHoleShape.Slot,
            DiameterMm = 1.2,
            SlotLengthMm = 4,
            RotationDegrees = 90,
            HeadDiameterMm = 5,
            Plating = MechanicalHolePlating.NonPlated,
            EvidenceIds = ["drawing"]
        });
        // The keepout rectangle spans X 25 to 38 and Y 10 to 20, inside the outline, and blocks
        // all five kinds of copper content on both outer copper layers.
        contract.Keepouts.Add(new MechanicalKeepout
        {
            Id = "antenna-window",
            Polygon =
            [
                new MechanicalPoint { X = 25, Y = 10 },
                new MechanicalPoint { X = 38, Y = 10 },
                new MechanicalPoint { X = 38, Y = 20 },
                new MechanicalPoint { X = 25, Y = 20 }
            ],
            Layers = ["F.Cu", "B.Cu"],
            NoFootprints = true,
            NoTracks = true,
            NoVias = true,
            NoPads = true,
            NoCopperPour = true,
            EvidenceIds = ["drawing"]
        });
        return contract;
    }

    private static PhysicalStackupDesignContract CreatePhysicalStackupContractTemplate()
    {
        // Nine rows run from front silkscreen to back silkscreen around a single core, so the
        // skeleton has two copper rows. Every thickness, including the board total, is zero and
        // must be replaced with fabricator values.
        var contract = new PhysicalStackupDesignContract
        {
            BoardThicknessMm = 0,
            EvidenceIds = ["fabricator-stack"],
            Evidence =
            [
                new PhysicalStackupEvidence
                {
                    Id = "fabricator-stack",
                    Source = "replace-with-fabricator-stack-document-and-revision",
                    Sha256 = "REPLACE_WITH_SOURCE_SHA256"
                },
                new PhysicalStackupEvidence
                {
                    Id = "layer-plan",
                    Source = "replace-with-approved-electrical-layer-plan",
                    Sha256 = "REPLACE_WITH_LAYER_PLAN_SHA256"
                }
            ],
            Layers =
            [
                StackupTemplateLayer(PhysicalStackupLayerKind.SilkScreen, LayerId.FSilkS, 0),
                StackupTemplateLayer(PhysicalStackupLayerKind.SolderPaste, LayerId.FPaste, 0),
                StackupTemplateLayer(PhysicalStackupLayerKind.SolderMask, LayerId.FMask, 0),
                StackupTemplateCopper(LayerId.FCu),
                new()
                {
                    Kind = PhysicalStackupLayerKind.DielectricCore,
                    ThicknessMm = 0,
                    EvidenceIds = ["fabricator-stack"]
                },
                StackupTemplateCopper(LayerId.BCu),
                StackupTemplateLayer(PhysicalStackupLayerKind.SolderMask, LayerId.BMask, 0),
                StackupTemplateLayer(PhysicalStackupLayerKind.SolderPaste, LayerId.BPaste, 0),
                StackupTemplateLayer(PhysicalStackupLayerKind.SilkScreen, LayerId.BSilkS, 0)
            ]
        };
        return contract;
    }

    private static PhysicalStackupLayer StackupTemplateLayer(
        PhysicalStackupLayerKind kind,
        LayerId boardLayer,
        double thicknessMm)
    {
        // Paste and silkscreen rows get an empty evidence list; solder mask rows cite
        // "fabricator-stack" like the core.
        var evidenceExempt = kind is
            PhysicalStackupLayerKind.SolderPaste or
            PhysicalStackupLayerKind.SilkScreen;
        return new()
        {
            Kind = kind,
            BoardLayer = boardLayer,
            ThicknessMm = thicknessMm,
            EvidenceIds = evidenceExempt ? [] : ["fabricator-stack"]
        };
    }

    private static PhysicalStackupLayer StackupTemplateCopper(LayerId boardLayer)
    {
        // Copper rows cite both evidence entries, the fabricator stack for thickness and the layer
        // plan for the Signal role, so a copper row links to both sources.
        return new()
        {
            Kind = PhysicalStackupLayerKind.Copper,
            BoardLayer = boardLayer,
            CopperRole = Core.Model.Layers.LayerRole.Signal,
            ThicknessMm = 0,
            EvidenceIds = ["fabricator-stack", "layer-plan"]
        };
    }

    private static MechanicalOutlinePrimitive TemplateLine(
        double startX,
        double startY,
        double endX,
        double endY)
    {
        // Builds one straight outline segment from the given start and end points; the outline
        // template chains four of these into a closed rectangle.
        return new MechanicalOutlinePrimitive
        {
            Kind = MechanicalPrimitiveKind.Line,
            Start = new MechanicalPoint { X = startX, Y = startY },
            End = new MechanicalPoint { X = endX, Y = endY }
        };
    }

    [KernelFunction]
    [Description("Adds an interface (e.g., 'I2C', 'SPI', '4 LEDs') to the design spec.")]
    public async Task<string> AddInterfaceAsync([Description("The interface to add")] string interfaceName)
    {
        var workflow = _workflowService.EnsureWorkflow();
        // Interfaces are plain strings with exact, case-sensitive duplicate detection, so "I2C"
        // and "i2c" are both kept.
        SpecificationRunBinding.RequireEditableIntent(workflow);
        if (!workflow.Spec.Interfaces.Contains(interfaceName))
        {
            workflow.Spec.Interfaces.Add(interfaceName);
            await DesignWorkflowService.SaveWorkflowAsync(workflow);
            return $"Successfully added interface: {interfaceName}";
        }
        return $"Interface '{interfaceName}' already exists.";
    }

    [KernelFunction]
    [Description("Adds a component-synthesis directive to the design spec so the schematic is built from these exact named parts (routes the design to the Synthesized generation path). The directive MUST start with 'PART' or 'BLOCK'. 'PART <ref> <value> [<symbolLibId> <footprintLibId>]' declares one specific part (e.g. 'PART U1 AP2112K-3.3 Regulator_Linear:AP2112K-3.3 Package_TO_SOT_SMD:SOT-23-5'); 'BLOCK <instance> <role...>' requests a synthesized functional block. Call once per part or block.")]
    public async Task<string> AddPartRequirementAsync([Description("The synthesis directive; must start with PART or BLOCK.")] string directive)
    {
        var workflow = _workflowService.EnsureWorkflow();
        SpecificationRunBinding.RequireEditableIntent(workflow);
        var raw = (directive ?? string.Empty).Trim();
        // A null separator splits on any whitespace and RemoveEmptyEntries drops the gaps, so runs
        // of spaces or tabs yield clean tokens; blank input yields no tokens and an empty head.
        var tokens = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var head = tokens.FirstOrDefault() ?? string.Empty;
        // The keyword check is ordinal, so lowercase "part" or "block" is rejected.
        if (!head.Equals("PART", StringComparison.Ordinal) && !head.Equals("BLOCK", StringComparison.Ordinal))
        {
            return "Directive must start with 'PART' or 'BLOCK' (e.g. 'PART U1 AP2112K-3.3 Regulator_Linear:AP2112K-3.3 Package_TO_SOT_SMD:SOT-23-5').";
        }

        // When a PART directive carries an explicit 'Library:Name' symbol and a library provider is
        // available, confirm the symbol exists; a unique match in another library corrects the LibId,
        // and a failure is returned as the tool result so the model can retry within the same turn.
        string effective = raw;
        string? correctionMessage = null;
        // Verification needs tokens[3] to hold the symbol and tokens[4] the footprint. For
        // example, "PART U1 AP2112K-3.3 Regulator_Linear:AP2112K-3.3 Package_TO_SOT_SMD:SOT-23-5"
        // has five tokens with the symbol at index 3. BLOCK directives and shorter PART directives
        // skip the lookup.
        if (head.Equals("PART", StringComparison.Ordinal) && _libraryProvider is not null
            && tokens.Length >= 5 && tokens[3].Contains(':'))
        {
            (string? failure, string effectiveDirective, string? correction) =
                await VerifyPartSymbolAsync(tokens);
            if (failure is not null) return failure;
            // On the verified path the directive is rebuilt from tokens joined by single spaces,
            // while unverified directives keep the trimmed raw text with its original spacing.
            effective = effectiveDirective;
            correctionMessage = correction;
        }

        // Duplicates are exact string matches among "functional" requirements, so the same part
        // written with different spacing or case is recorded twice.
        if (workflow.Spec.AdditionalRequirements.Any(r => string.Equals(r.Type, "functional", StringComparison.Ordinal)
            && string.Equals(r.Description, effective, StringComparison.Ordinal)))
        {
            return $"Directive already present: {effective}";
        }
        workflow.Spec.AdditionalRequirements.Add(new Requirement { Type = "functional", Description = effective });
        await DesignWorkflowService.SaveWorkflowAsync(workflow);
        // When the symbol was corrected, the reply names the corrected directive instead of the
        // standard success text.
        return correctionMessage
            ?? $"Added synthesis directive: {effective}. The design will be built from the declared parts (Synthesized path).";
    }

    /// <summary>
    /// Resolves a PART directive's explicit 'Library:Name' symbol against the installed libraries: an exact
    /// (case-sensitive) hit succeeds; a unique match in another library corrects the token and yields a correction
    /// message; an ambiguous or absent symbol returns a failure string for the tool result. Returns
    /// (failure, effectiveDirective, correctionMessage). Only ever called when a provider is wired.
    /// </summary>
    private async Task<(string? Failure, string Effective, string? Correction)> VerifyPartSymbolAsync(string[] tokens)
    {
        var symbolToken = tokens[3];
        try
        {
            // An empty library set is treated as nothing to check against, and the directive
            // passes unchanged.
            var lib = _libraryProvider!();
            if (lib is null || lib.Libraries.Count == 0)
            {
                return (null, string.Join(' ', tokens), null);
            }

            // The split is at the first colon, so "Lib:Sub:Name" gives library "Lib" and symbol
            // "Sub:Name". The caller has already confirmed a colon exists.
            var colon = symbolToken.IndexOf(':', StringComparison.Ordinal);
            var libName = symbolToken.Substring(0, colon);
            var symbolName = symbolToken.Substring(colon + 1);

            var exact = await lib.GetSymbolAsync(libName, symbolName);
            if (exact is not null)
            {
                return (null, string.Join(' ', tokens), null);
            }

            // Only symbol hits whose name equals symbolName exactly (ordinal) count, so partial or
            // differently cased search results are ignored.
            var matches = (await lib.SearchSymbolsAsync(symbolName, 50))
                .Where(h => h.Type == LibraryType.Symbol
                    && string.Equals(h.Name, symbolName, StringComparison.Ordinal))
                .ToList();

            // A single match in another library rewrites tokens[3]. For example, "Foo:AP2112K-3.3"
            // becomes "Regulator_Linear:AP2112K-3.3" when that library is the only one holding the
            // name. This changes the caller's array, which the caller does not read again.
            if (matches.Count == 1 && !string.Equals(matches[0].LibraryName, libName, StringComparison.Ordinal))
            {
                var corrected = matches[0].LibraryName + ":" + symbolName;
                tokens[3] = corrected;
                var candidate = string.Join(' ', tokens);
                var correction = $"Corrected symbol '{symbolToken}' -> '{corrected}' and added directive: {candidate}.";
                return (null, candidate, correction);
            }

            if (matches.Count > 1)
            {
                // Library names are de-duplicated so that repeated hits from one library list it
                // once in the message.
                var libs = string.Join(", ", matches.Select(h => h.LibraryName).Distinct(StringComparer.Ordinal));
                return ($"Symbol '{symbolToken}' not found as given; found in multiple libraries: {libs}. Re-issue AddPartRequirement with the correct 'Library:Name'.", string.Join(' ', tokens), null);
            }

            if (matches.Count == 0)
            {
                return ($"Symbol '{symbolToken}' could not be resolved in any installed library. Use search_symbols to find the correct 'Library:Name', then re-issue AddPartRequirement.", string.Join(' ', tokens), null);
            }

            // Reached when the one match is in the same library that the exact lookup missed; the
            // directive is accepted as written.
            return (null, string.Join(' ', tokens), null);
        }
        catch (Exception)
        {
            // Never break the tool call on a lookup error.
            return (null, string.Join(' ', tokens), null);
        }
    }

    [KernelFunction]
    [Description("Declares an electrical NET connecting two or more part pins, so the synthesized schematic is actually WIRED. Call this for every connection AFTER declaring the parts (with AddPartRequirement) and BEFORE generating the schematic — power rails (e.g. +3V3, +5V, GND), signals (SDA, SCL), and every component-to-component link. netName is one token (the net's name). pinRefs is a space-separated list of '<refdes>.<pin>' tokens where pin is the pin NAME or NUMBER (e.g. AddNet('+3V3','U1.8 U1.6 C3.1 R1.1'), AddNet('SDA','U1.SDI Q1.2 J1.4')). A design with parts but no nets produces an unwired schematic — always declare the nets.")]
    public async Task<string> AddNetAsync(
        [Description("The net's name as a single token, e.g. +3V3, GND, SDA.")] string netName,
        [Description("A space-separated list of at least two '<refdes>.<pin>' tokens, e.g. 'U1.8 C3.1 R1.1'.")] string pinRefs)
    {
        // Reject a malformed net with a correctable error result instead of recording an unusable directive.
        var name = (netName ?? string.Empty).Trim();
        // Splitting the trimmed name on whitespace rejects names with inner spaces, such as "VCC
        // 3V3", which would otherwise shift the pin tokens in the stored NET directive.
        if (name.Length == 0 || name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length != 1)
        {
            return "Error: the net name must be a single non-empty token (no spaces). AddNet requires a net name and at least two 'refdes.pin' tokens, e.g. AddNet(\"+3V3\", \"U1.8 C3.1 R1.1\").";
        }

        // A null pinRefs becomes empty and fails the two-pin minimum. Pins are not de-duplicated,
        // so "U1.8 U1.8" passes this check.
        var pinTokens = (pinRefs ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (pinTokens.Length < 2)
        {
            return "Error: a net needs at least two 'refdes.pin' pins to connect. AddNet requires a net name and at least two 'refdes.pin' tokens, e.g. AddNet(\"+3V3\", \"U1.8 C3.1 R1.1\").";
        }

        foreach (var token in pinTokens)
        {
            // The last dot splits refdes from pin, so "U1.8" passes. ".8" (dot at 0), "U1." (dot
            // at end) and "U1" (no dot, -1) all fail, while "A.B.C" passes with refdes "A.B".
            var dot = token.LastIndexOf('.');
            if (dot <= 0 || dot == token.Length - 1)
            {
                return $"Error: '{token}' is not a valid 'refdes.pin' token (the dot must separate a non-empty refdes and pin). AddNet requires a net name and at least two 'refdes.pin' tokens, e.g. AddNet(\"+3V3\", \"U1.8 C3.1 R1.1\").";
            }
        }

        // Every input check runs before the workflow is fetched, so malformed nets never reach the
        // edit guard or the Spec. The directive normalises spacing, for example "NET +3V3 U1.8
        // C3.1".
        var directive = "NET " + name + " " + string.Join(' ', pinTokens);
        var workflow = _workflowService.EnsureWorkflow();
        SpecificationRunBinding.RequireEditableIntent(workflow);
        // Nets are stored with type "interface", separate from the "functional" part directives;
        // duplicates need the same pin order, so "U1.8 C3.1" and "C3.1 U1.8" are both kept.
        if (workflow.Spec.AdditionalRequirements.Any(r => string.Equals(r.Type, "interface", StringComparison.Ordinal)
            && string.Equals(r.Description, directive, StringComparison.Ordinal)))
        {
            return $"Net already present: {directive}";
        }
        workflow.Spec.AdditionalRequirements.Add(new Requirement { Type = "interface", Description = directive });
        await DesignWorkflowService.SaveWorkflowAsync(workflow);
        return $"Added net '{name}' connecting {string.Join(", ", pinTokens)}. The synthesized schematic will " +
               "wire these pins together.";
    }

    [KernelFunction]
    [Description("Checks if the current design specification is complete. Returns missing fields if any.")]
    public string CheckSpecCompleteness()
    {
        // Read-only: it reports the missing fields from DesignSpecService.CheckCompleteness and
        // does not save or change the workflow.
        var (isComplete, missingFields) = DesignSpecService.CheckCompleteness(_workflowService.EnsureWorkflow());

        if (isComplete)
        {
            return "Spec is complete! You can now call GenerateDesignBrief.";
        }

        return "Spec is incomplete. Missing fields: " + string.Join(", ", missingFields);
    }

    [KernelFunction]
    [Description("Generates and saves the design-brief.md file, and advances the workflow if the spec is complete.")]
    public async Task<string> GenerateDesignBriefAsync()
    {
        // Uses CurrentWorkflow rather than EnsureWorkflow, so with no active workflow it returns a
        // message instead of making one.
        var workflow = _workflowService.CurrentWorkflow;
        if (workflow == null) return "No active workflow.";

        // The archetype is re-selected from the Spec only when RequireExecution returns null for
        // RequirementsIntake, and this happens before the completeness check so the chosen
        // archetype is part of what gets checked.
        if (SpecificationRunBinding.RequireExecution(workflow, WorkflowStage.RequirementsIntake) is null)
        {
            workflow.Spec.Archetype = ArchetypeSelector.Select(workflow.Spec);
        }

        // An incomplete Spec stops here, before any brief is written or stage changed; the
        // archetype chosen above is not saved on this path.
        var (isComplete, missingFields) = DesignSpecService.CheckCompleteness(workflow);
        if (!isComplete)
        {
            return $"Cannot generate brief. Spec is incomplete. Missing fields: {string.Join(", ", missingFields)}";
        }

        // The brief is written whichever stage the workflow is in, so calling again after intake
        // rewrites the file without changing stage.
        await DesignSpecService.SaveDesignBriefAsync(workflow);

        // Only a workflow still in RequirementsIntake completes that stage, with design-brief.md
        // as its artifact; later calls report the current stage instead.
        if (workflow.CurrentStage == WorkflowStage.RequirementsIntake)
        {
            await DesignWorkflowService.CompleteStageAsync(
                workflow,
                WorkflowStage.RequirementsIntake,
                s_designBriefArtifacts);
            return $"Successfully generated design brief. Stage {WorkflowStage.RequirementsIntake} is complete.";
        }

        return $"Successfully generated design brief. The workflow is now in the {workflow.CurrentStage} stage.";
    }
}
