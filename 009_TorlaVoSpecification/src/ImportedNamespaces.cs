// These namespaces are imported by Specification files that use nothing from them.
namespace TorlaVo.Core.Agent { }
namespace TorlaVo.Core.Base { }
namespace TorlaVo.Core.Progress { }
namespace TorlaVo.Core.Design.Boards { }
namespace TorlaVo.Core.Design.Cad { }
namespace TorlaVo.Core.Design.Compatibility { }
namespace TorlaVo.Core.Design.Csp { }
namespace TorlaVo.Core.Design.DigitalTwin { }
namespace TorlaVo.Core.Design.Foundations { }
namespace TorlaVo.Core.Design.Geometry { }
namespace TorlaVo.Core.Design.History { }
namespace TorlaVo.Core.Design.Manufacturing { }
namespace TorlaVo.Core.Design.Products.Components { }
namespace TorlaVo.Core.Design.Revisions { }
namespace TorlaVo.Core.Design.Validation { }
namespace TorlaVo.Core.Schematic.Design { }
