using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>How a working capture compares with the sources retained in one revision.</summary>
public sealed record SpecificationCadWorkingReport(
    DesignRevisionHash Revision,
    IReadOnlyList<SpecificationCadWorkingFileStatus> Files,
    IReadOnlyList<string> Notes)
{
    /// <summary>Whether any working file is new or differs from its retained copy.</summary>
    public bool HasChanges => Files.Any(file => file.Status is "New working source" or "Changed serialized CAD");
}

/// <summary>One working file and how it compares with its retained copy.</summary>
public sealed record SpecificationCadWorkingFileStatus(string Name, string Status);
