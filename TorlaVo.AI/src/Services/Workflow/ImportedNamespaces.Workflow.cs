// Namespaces imported by Services/Workflow/SpecDrivenBoardRouter.cs and BoardPlacementService.cs that use nothing from them.
namespace TorlaVo.Core.Model.Types { }
namespace TorlaVo.AI.Ir.Generation { }
namespace TorlaVo.AI.Review { }
namespace TorlaVo.AI.Review.Tools { }
