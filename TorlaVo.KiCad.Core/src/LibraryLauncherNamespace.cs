// LibraryHistoricalIdentityClient.cs imports this namespace but uses no type from it; declaring it
// lets that import resolve.
namespace TorlaVo.KiCad.Core.Launcher;
