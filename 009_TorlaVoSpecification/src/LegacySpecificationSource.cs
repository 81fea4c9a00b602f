using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>An earlier specification document carried into a new starter as an imported input.</summary>
public sealed record LegacySpecificationSource(string Name, string MediaType, string Content)
{
    /// <summary>The canonical bytes retained as the starter's legacy-source input.</summary>
    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);
}
