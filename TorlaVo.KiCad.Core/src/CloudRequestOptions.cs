/*
 * Immutable records hold optional settings for a cloud request, the byte count and SHA-256 string
 * of a download, and a cloud project's identity.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public sealed record CloudRequestOptions {
  public JsonSerializerOptions? RequestJsonOptions { get; init; }
  public JsonSerializerOptions? ResponseJsonOptions { get; init; }
  public string? IdempotencyKey { get; init; }
  public long? ExpectedVersion { get; init; }
  public CloudInteractiveCredential? InteractiveCredential { get; init; }
  public int? MaximumResponseBytes { get; init; }
}

public sealed record CloudDownloadResult(long BytesWritten, string Sha256);
public sealed record CloudProject(Guid PublicId, string Name, string Description = "") {
  /// <summary>
  /// Only Name is returned, so a project shown as text shows just its name.
  /// </summary>
  public override string ToString() => Name;
}
