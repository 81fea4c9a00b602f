// MainWindow.2.axaml.cs, CompanionView.7.cs and CompanionView.Inspector.cs import these namespaces
// but use no type from them; declaring them lets those imports resolve.
namespace TorlaVo.KiCad.Http { }
namespace TorlaVo.KiCad.Diagnostics { }
namespace TorlaVo.KiCad.Companion { }
// MainWindow.2.axaml.cs, CompanionView.4.cs, CompanionView.7.cs and CompanionView.Inspector.cs
// import these as well.
namespace TorlaVo.Core.Services { }
namespace TorlaVo.Core.Persistence { }
namespace TorlaVo.Core.Diagnostics { }
namespace TorlaVo.Core.AI { }
namespace TorlaVo.Core.Engineering { }
namespace TorlaVo.AI.Providers { }
namespace TorlaVo.KiCad.Core.Presentation { }
