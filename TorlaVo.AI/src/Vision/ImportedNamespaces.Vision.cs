// Namespaces imported by files whose declared names their users take from nothing there:
// Quality/Orchestration/IRenderRatchetStage.cs (Vision.Caliper), Power/RailSourceResolver.cs and
// Power/RailBlockAssemblyService.cs (Experts, Providers, Bindings, Core.Services.Directive; empty
// namespaces leave no metadata, so the Core one stands here beside its users).
namespace TorlaVo.AI.Vision.Caliper { }
namespace TorlaVo.AI.Experts { }
namespace TorlaVo.AI.Providers { }
namespace TorlaVo.Bindings { }
namespace TorlaVo.Core.Services.Directive { }
