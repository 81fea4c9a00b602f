namespace TorlaVo.Core.DesignQuality.Motifs.IcSupply;

/// <summary>
/// 電源または接地の net。ラベルで結ばれた名前をすべて持ち、代表名 (CanonicalName) は
/// 名前が一意に決まるときだけ設定される。
/// </summary>
public sealed record SupplyNet(IReadOnlyList<string> Names, string? CanonicalName, bool IsGround);
