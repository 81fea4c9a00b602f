namespace TorlaVo.Core.Model.Padstack;

/// <summary>The serialized padstack override mode.</summary>
public enum PadstackMode
{
    /// <summary>
    /// Normal is zero, so a pad without an override mode is Normal.
    /// </summary>
    Normal = 0,
    FrontInnerBack = 1,
    Custom = 2
}
