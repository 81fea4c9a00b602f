// Protocol.cs imports this namespace but uses no type from it; declaring it lets that import
// resolve.
namespace TorlaVo.KiCad.Core.Sidecar.V1.Library;
