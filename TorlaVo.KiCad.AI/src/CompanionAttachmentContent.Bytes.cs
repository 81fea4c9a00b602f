namespace TorlaVo.KiCad.AI;

public sealed partial record CompanionAttachmentContent
{
    /// <summary>
    /// The stored content as imported, whatever its kind, as the service verified it against the
    /// attachment's hash; opening an attachment writes these bytes out.
    /// </summary>
    public byte[] Bytes { get; init; } = [];
}
