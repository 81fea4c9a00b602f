namespace TorlaVo.Core.Model;

/// <summary>The symbology of a board barcode.</summary>
public enum PcbBarcodeKind
{
    /// <summary>
    /// Code39 and Code128 are linear symbologies; the remaining three are two-dimensional.
    /// </summary>
    Code39,
    Code128,
    DataMatrix,
    Qr,
    MicroQr,
}
