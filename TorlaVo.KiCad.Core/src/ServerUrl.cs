namespace TorlaVo.KiCad.Core;

/// <summary>
/// Canonical form of a server address: scheme, lowercase host, port and path without a trailing
/// slash, so addresses compare and join ("/v1", "/git/") the same way everywhere.
/// </summary>
public static class ServerUrl
{
    /// <summary>
    /// Only https is accepted, and plain http only for a loopback host when allowInsecureLoopback
    /// is set. User info, query and fragment are refused.
    /// </summary>
    public static string Normalize(string? value, bool allowInsecureLoopback = false)
    {
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out Uri? uri)
            || !(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && allowInsecureLoopback && uri.IsLoopback)
            || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.Host.Length == 0)
            throw new PluginException("Enter a server address starting with https:// (http only for this computer where allowed).");
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }
}
