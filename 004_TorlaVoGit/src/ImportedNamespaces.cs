// These namespaces are imported by Git files that use nothing from them
// (SpecificationGitRepository.2.cs, SpecificationGitRepository.5.cs).
namespace TorlaVo.Core.Design.Catalog { }
namespace TorlaVo.Core.Design.Identity { }
namespace TorlaVo.Core.Design.Mutations { }
namespace TorlaVo.Core.Design.Queries { }
namespace TorlaVo.Core.Specification.Mutations { }
namespace TorlaVo.Core.Specification.Queries { }
