namespace TorlaVo.KiCad.Core;

/// <summary>
/// A failure whose message is safe to show the user. StatusCode is the HTTP status when the cloud
/// answered, ErrorCode the machine-readable reason callers branch on, InnerMessage the technical
/// detail kept out of the shown message.
/// </summary>
public sealed class PluginException(string message, int? statusCode = null, string? errorCode = null, string? innerMessage = null)
    : Exception(message)
{
    public int? StatusCode { get; } = statusCode;

    public string? ErrorCode { get; } = errorCode;

    public string? InnerMessage { get; } = innerMessage;
}
