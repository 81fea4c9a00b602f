// Namespaces imported by files of Ir/Synthesis, Ir/Change, Ir/Intent (and Ir/Hierarchy/HubScaleHierarchy.cs) that use nothing from them.
namespace TorlaVo.AI.IR.Schematic { }
namespace TorlaVo.AI.Ir.Part { }
namespace TorlaVo.AI.Ir.Planning { }
namespace TorlaVo.AI.Ir.Semantics { }
namespace TorlaVo.AI.Ir.Change.Planner { }
namespace TorlaVo.AI.Ir.Synthesis.Tier0 { }
namespace TorlaVo.Core.AI { }
namespace TorlaVo.Core.AI.Abstractions { }
namespace TorlaVo.Core.Infrastructure { }
namespace TorlaVo.Core.Interfaces { }
namespace TorlaVo.Core.Logging { }
namespace TorlaVo.Core.Ir { }
