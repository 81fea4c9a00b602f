// Namespaces imported by 002 files that use nothing from them (Models/Workflow/Models.cs,
// Persistence/IDesignMutationRouter.cs, Persistence/ILocalDesignWorkspaceOwner.cs).
namespace TorlaVo.AI.ChatRuns { }
namespace TorlaVo.Core.Model.Constraints { }
namespace TorlaVo.Specification.Definitions { }
