// Namespaces imported by Ir/Routing files (QualifiedRoutingPhysicalCompilationResult,
// QualifiedRoutingPlanFinalizer) that use nothing from them.
namespace TorlaVo.Core.Design.Geometry { }
namespace TorlaVo.Core.Design.Placement { }
namespace TorlaVo.Core.Algorithms.Routing { }
