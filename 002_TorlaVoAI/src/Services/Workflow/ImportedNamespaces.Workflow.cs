// Namespaces imported by Services/Workflow/SpecDrivenBoardRouter.cs that use nothing from them.
namespace TorlaVo.Core.Model.Types { }
namespace TorlaVo.AI.Ir.Generation { }
