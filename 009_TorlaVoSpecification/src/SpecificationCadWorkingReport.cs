using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>How a working capture compares with the sources retained in one revision.</summary>
public sealed record SpecificationCadWorkingReport(
    DesignRevisionHash Revision,
    IReadOnlyList<SpecificationCadWorkingFileStatus> Files,
    IReadOnlyList<string> Notes);

/// <summary>One working file and how it compares with its retained copy.</summary>
public sealed record SpecificationCadWorkingFileStatus(string Name, string Status);
