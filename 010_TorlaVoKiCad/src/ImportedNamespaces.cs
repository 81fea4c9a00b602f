// MainWindow.2.axaml.cs, CompanionView.7.cs and CompanionView.Inspector.cs import these namespaces
// but use no type from them; declaring them lets those imports resolve.
namespace TorlaVo.KiCad.Http { }
namespace TorlaVo.KiCad.Diagnostics { }
namespace TorlaVo.KiCad.Companion { }
