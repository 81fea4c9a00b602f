namespace TorlaVo.Core.Model.Padstack;

/// <summary>
/// A pad's functional classification. THROUGH_HOLE/SMD/CONN/NP_THRU_HOLE
/// are deliberately not represented here; see
/// <see cref="PadMountType"/>.
/// </summary>
public enum PadProperty
{
    /// <summary>
    /// None is zero; explicit values keep the numbering stable if members are reordered.
    /// </summary>
    None = 0,
    Bga = 1,
    FiducialGlobal = 2,
    FiducialLocal = 3,
    TestPoint = 4,
    HeatSink = 5,
    Castellated = 6,
    Mechanical = 7,
    PressFit = 8
}
