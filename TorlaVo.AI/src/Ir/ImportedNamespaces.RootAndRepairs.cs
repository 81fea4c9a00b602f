// Namespaces imported by files of the Ir root (SchematicPlanRealizer, SchematicRetainedBuildCore,
// SchematicTextDeconflictionAgent, SchematicQualifiedArtifactPackageFactory) and Ir/Repairs
// (DesignDeltaApplier) whose declared names their users take from nothing there.
namespace TorlaVo.AI.Rules { }
namespace TorlaVo.AI.Providers.SemanticKernel { }
namespace TorlaVo.Core.DesignQuality.Schematic.Occurrences { }
namespace TorlaVo.AI.Models.Electrical { }
namespace TorlaVo.Contracts.Metrics { }
namespace TorlaVo.Core.Geometry.Schematic { }
namespace TorlaVo.Core.Model.Schematic.Primitives { }
namespace TorlaVo.Core.Schematic { }
namespace TorlaVo.Core.Text { }
namespace TorlaVo.Core.Evidence { }
namespace TorlaVo.Core.Rendering.Schematic { }
namespace TorlaVo.Core.DesignQuality.Schematic { }
// SchematicEngineFacade imports it; nothing declared there is used.
namespace TorlaVo.AI.Tools { }
// SchematicTextDeconflictionAgent imports it; nothing declared there is used.
namespace TorlaVo.Core.Evidence.Geometry { }
