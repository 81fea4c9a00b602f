namespace TorlaVo.AI.Ir.Synthesis.Packaging;

/// <summary>Seam over the footprint-library reader returning the mechanical facts the system
/// otherwise lacks, read from a footprint's library body at synthesis time.</summary>
public interface IFootprintGeometryReader
{
    /// <summary>Reads the geometry of one footprint from the library; an absent mechanical fact
    /// is reported as unknown, never invented.</summary>
    FootprintGeometry TryRead(string footprintLibId, string projectDir);
}
