namespace TorlaVo.Core.Model;

/// <summary>How a text box's geometry was written in the source file.</summary>
public enum PcbTextBoxSourceGeometryKind
{
    Absent,
    StartEnd,
    Points,
    /// <summary>
    /// Kept apart from Absent: some geometry was written but fits neither form.
    /// </summary>
    InvalidOrAmbiguous,
}
