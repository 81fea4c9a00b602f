namespace TorlaVo.Core.IO.Import;

/// <summary>Kind of a binary Altium dimension primitive.</summary>
internal enum AltiumDimensionKind
{
}

/// <summary>Unit an Altium dimension's text is shown in.</summary>
internal enum AltiumDimensionUnit
{
}

/// <summary>Record type of an Altium PcbLib primitive.</summary>
internal enum AltiumPcbRecordType
{
}

/// <summary>Type of an Altium <c>ExtendedPrimitiveInformation</c> record.</summary>
internal enum AltiumExtendedPrimitiveInformationType
{
}

/// <summary>Whether an Altium expansion follows the rule or the manual value.</summary>
internal enum AltiumMode
{
}

/// <summary>Kind of one document listed in an Altium project.</summary>
public enum AltiumProjectDocumentKind
{
}

/// <summary>One variant of an imported Altium project.</summary>
public sealed record AltiumVariantInfo;
