using System.Security.Cryptography;
using System.Text;

namespace TorlaVo.Core.Rendering;

/// <summary>
/// The visibility profile a schematic is drawn under for the readability rules: which texts are
/// drawn and the pen of a wire with no width of its own. <see cref="IdentitySha256"/> binds a
/// scene measured under it to these exact values.
/// </summary>
public sealed record SchematicRenderSettings(
    string ProfileId,
    bool ShowHiddenFields,
    bool ShowSheetProperties,
    long DefaultWireWidthIu)
{
    /// <summary>
    /// The pinned profile of the readability rules: hidden fields stay hidden, sheet name and file
    /// are drawn, a wire with no width is drawn with KiCad's default 6 mil pen (0.1524 mm).
    /// </summary>
    public static SchematicRenderSettings PinnedReadabilityV1 { get; } =
        new("schematic-readability-visibility/v1", false, true, 1524);

    /// <summary>Lowercase hex SHA-256 of every value of the profile, in declaration order.</summary>
    public string IdentitySha256 => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
        string.Join('\n', ProfileId, ShowHiddenFields, ShowSheetProperties, DefaultWireWidthIu))));
}
