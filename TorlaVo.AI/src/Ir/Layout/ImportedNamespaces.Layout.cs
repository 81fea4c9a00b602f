// Namespaces imported by files of Ir/Layout that use nothing from them.
namespace TorlaVo.AI.Agents.Layout { }
namespace TorlaVo.AI.Ir.Engine { }
namespace TorlaVo.AI.Ir.Export { }
namespace TorlaVo.AI.Ir.Passives { }
namespace TorlaVo.AI.Ir.Preparation { }
namespace TorlaVo.AI.Ir.Reasoners { }
namespace TorlaVo.AI.Ir.Render { }
namespace TorlaVo.AI.Ir.Resolution { }
namespace TorlaVo.AI.Ir.Semantic { }
namespace TorlaVo.AI.Ir.Layout.Channel { }
namespace TorlaVo.AI.Ir.Layout.Combs { }
namespace TorlaVo.AI.Ir.Layout.Placement.Pricing { }
namespace TorlaVo.AI.Ir.Layout.Wiring { }
namespace TorlaVo.Core.Components { }
namespace TorlaVo.Core.Model.Design { }
namespace TorlaVo.Specification.Commands { }
