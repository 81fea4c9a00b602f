/*
 * Immutable record for one revision asset, with its role, path, plain SHA-256, byte size and
 * optional content type.
 */
namespace TorlaVo.KiCad.Core;

public sealed record CloudRevisionAssetDescriptor(
    Guid AssetId,
    string Role,
    string Path,
    string PlainSha256,
    long SizeBytes,
    string? ContentType);
