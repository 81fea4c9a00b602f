// Namespaces imported by 002 files that use nothing from them (Models/Workflow/Models.cs,
// Persistence/IDesignMutationRouter.cs, Persistence/ILocalDesignWorkspaceOwner.cs).
namespace TorlaVo.AI.ChatRuns { }
namespace TorlaVo.Core.Model.Constraints { }
namespace TorlaVo.Specification.Definitions { }
// Imported by Services/Workflow/WorkflowPersistenceService.cs, BoardProjectGenerator.cs and
// SchematicGenerator.cs, which use nothing from them.
namespace TorlaVo.AI.Exceptions { }
namespace TorlaVo.AI.Services.Project { }
namespace TorlaVo.Core.Services { }
// Imported by Ir/Placement files (SupportClusterPlacementAdmission, ...PublicationPlanner,
// ...SequencePreparation, ...ArtifactReader), which use nothing from them.
namespace TorlaVo.AI.Design.Artifacts { }
namespace TorlaVo.AI.Design.Changes { }
namespace TorlaVo.AI.Ir.Analysis { }
namespace TorlaVo.Core.Design.Validation { }
namespace TorlaVo.Simulation.Placement { }
// Imported by Specialists/SpecialistEvalCorpus.cs, which uses nothing from it.
namespace TorlaVo.AI.Specialists.Testing { }
// Imported by the Services/Workflow/BoardGenerator parts, which use nothing from them.
namespace TorlaVo.AI.KiCad { }
namespace TorlaVo.AI.Ir.Audit { }
namespace TorlaVo.AI.Ir.Intent.Stackup { }
namespace TorlaVo.AI.Ir.Synthesis.Layout { }
namespace TorlaVo.AI.Ir.Synthesis.Placement { }
namespace TorlaVo.AI.Ir.Synthesis.ViaPolicy { }
namespace TorlaVo.AI.Services.Workflow.Reports { }
namespace TorlaVo.AI.Tools.Linking { }
namespace TorlaVo.Core.Arduino { }
namespace TorlaVo.Core.Commands { }
namespace TorlaVo.Core.Dfa { }
namespace TorlaVo.Core.DfmDrc { }
namespace TorlaVo.Core.Diagnostics { }
namespace TorlaVo.Core.IR.Canonical { }
namespace TorlaVo.Core.Inspection { }
namespace TorlaVo.Core.Signal { }
namespace TorlaVo.Core.Model.Blocks { }
namespace TorlaVo.Core.Model.Copper { }
namespace TorlaVo.Core.Model.DesignRules { }
namespace TorlaVo.Core.Model.ProjectFile { }
