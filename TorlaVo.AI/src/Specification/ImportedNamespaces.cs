// These namespaces are imported by Specification files that use nothing from them.
namespace TorlaVo.ReviewReceipts { }
namespace TorlaVo.Core.Design.Circuit { }
