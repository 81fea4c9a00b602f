// MainWindow.RailCollapse.cs, CompanionView.ProposalGraphics.cs and CompanionView.Inspector.cs import these namespaces
// but use no type from them; declaring them lets those imports resolve.
namespace TorlaVo.KiCad.Http { }
namespace TorlaVo.KiCad.Diagnostics { }
namespace TorlaVo.KiCad.Companion { }
// MainWindow.RailCollapse.cs, CompanionView.TaskSelection.cs, CompanionView.ProposalGraphics.cs and CompanionView.Inspector.cs
// import these as well.
namespace TorlaVo.Core.Services { }
namespace TorlaVo.Core.Persistence { }
namespace TorlaVo.Core.Diagnostics { }
namespace TorlaVo.Core.AI { }
namespace TorlaVo.Core.Engineering { }
namespace TorlaVo.AI.Providers { }
namespace TorlaVo.KiCad.Core.Presentation { }
