namespace TorlaVo.Core.Model.Padstack;

/// <summary>
/// How a pad joins a copper zone: the pad's own setting wins, then its footprint's, then the
/// zone's; Inherited (or unset) passes the choice on.
/// </summary>
public static class ZoneConnectionResolver
{
    public static ZoneConnection Resolve(ZoneConnection? pad, ZoneConnection? footprint, ZoneConnection zone)
    {
        if (pad is { } p && p != ZoneConnection.Inherited) return p;
        if (footprint is { } f && f != ZoneConnection.Inherited) return f;
        return zone;
    }
}
