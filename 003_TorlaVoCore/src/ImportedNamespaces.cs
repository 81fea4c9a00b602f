// Namespaces imported by files that use nothing from them (DesignQuality/Repair/DecouplingPlacementHooks.cs,
// DesignQuality/Motifs/Survey/RepairReport.cs).
namespace TorlaVo.Core.DesignQuality.Adjacency { }
namespace TorlaVo.Core.DesignQuality.Interconnect { }
namespace TorlaVo.Core.DesignQuality.Layout { }
namespace TorlaVo.Core.Graph { }
namespace TorlaVo.Core.Graph.Evaluation { }
namespace TorlaVo.Core.Graph.Geometry { }
namespace TorlaVo.Core.Graph.Nets { }
