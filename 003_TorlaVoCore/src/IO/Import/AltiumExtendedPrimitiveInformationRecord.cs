using System;

namespace TorlaVo.Core.IO.Import;

/// <summary>
/// Binary <c>ExtendedPrimitiveInformation</c> record from an Altium PcbLib, carrying
/// paste/solder-mask expansion overrides for one primitive.
/// </summary>
internal sealed record AltiumExtendedPrimitiveInformationRecord(
    int PrimitiveIndex,
    AltiumPcbRecordType PrimitiveObjectId,
    AltiumExtendedPrimitiveInformationType Type,
    AltiumMode PasteMaskExpansionMode,
    long PasteMaskExpansionManual,
    AltiumMode SolderMaskExpansionMode,
    long SolderMaskExpansionManual);
