// Namespace imported by Quality/Orchestration/IRenderRatchetStage.cs whose declared names its users
// take from nothing there.
namespace TorlaVo.AI.Vision.Caliper { }
