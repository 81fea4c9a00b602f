namespace TorlaVo.Core.Model;

/// <summary>Error-correction level of a board barcode.</summary>
public enum PcbBarcodeEccLevel
{
    /// <summary>
    /// Declared in increasing correction strength, matching the QR-code levels L, M, Q, H.
    /// </summary>
    L,
    M,
    Q,
    H,
}
