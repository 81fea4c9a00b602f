// These namespaces are imported by Git files that use nothing from them
// (SpecificationGitRepository.Baselines.cs, SpecificationGitRepository.VersionFork.cs).
namespace TorlaVo.Core.Design.Catalog { }
namespace TorlaVo.Core.Design.Identity { }
namespace TorlaVo.Core.Design.Mutations { }
namespace TorlaVo.Core.Design.Queries { }
namespace TorlaVo.Core.Specification.Mutations { }
namespace TorlaVo.Core.Specification.Queries { }
