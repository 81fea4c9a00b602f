using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Core.Design.Artifacts;

/// <summary>
/// Reference to an exact artifact file of a design package: its portable relative path, the hash
/// of its bytes, media type, producer, and the hashes of the inputs it was produced from.
/// </summary>
public sealed record ArtifactRef : ExtensibleDesignRecord
{
    /// <summary>First path segments holding verification output rather than design content.</summary>
    private static readonly string[] DownstreamTrustDirectories = ["evidence", "reports", "verification"];

    public ArtifactRef(
        string path,
        ArtifactHash contentHash,
        string mediaType,
        string producerId,
        string? producerVersion = null,
        IEnumerable<ArtifactHash>? sourceHashes = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : this(path, contentHash, mediaType, producerId, producerVersion, sourceHashes?.ToArray(), extensionData)
    {
    }

    /// <summary>A copy the package stores of an artifact it already holds.</summary>
    public ArtifactRef(string path, ArtifactHash contentHash, string mediaType)
        : this(path, contentHash, mediaType, "package-copy")
    {
    }

    [JsonConstructor]
    private ArtifactRef(
        string relativePath,
        ArtifactHash contentHash,
        string mediaType,
        string producerId,
        string? producerVersion,
        IReadOnlyList<ArtifactHash>? inputHashes,
        IReadOnlyDictionary<string, JsonElement>? extensionData)
        : base(extensionData)
    {
        if (!contentHash.IsKnown) throw new ArgumentException("An artifact reference requires a known content hash.", nameof(contentHash));
        if (inputHashes?.Any(hash => !hash.IsKnown) == true) throw new ArgumentException("Input hashes must be known.", nameof(inputHashes));
        RelativePath = ValidatePortableRelativePath(relativePath);
        ContentHash = contentHash;
        MediaType = ContractPrimitives.RequireText(mediaType, nameof(mediaType));
        ProducerId = ContractPrimitives.RequireText(producerId, nameof(producerId));
        ProducerVersion = ContractPrimitives.OptionalText(producerVersion, nameof(producerVersion));
        InputHashes = ContractPrimitives.Freeze(inputHashes);
    }

    public string RelativePath { get; }

    public ArtifactHash ContentHash { get; }

    public string MediaType { get; }

    public string ProducerId { get; }

    public string? ProducerVersion { get; }

    public IReadOnlyList<ArtifactHash> InputHashes { get; }

    /// <summary>
    /// Returns the path when it is relative, '/'-separated and portable to every file system:
    /// no root, drive, backslash, empty, "." or ".." segment, reserved character, or segment ending
    /// in a dot or space.
    /// </summary>
    /// <exception cref="ArgumentException">Thrown for any other path.</exception>
    public static string ValidatePortableRelativePath(string path)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("An artifact path cannot be empty.", nameof(path));
        if (path.Contains('\\') || path.StartsWith('/')) throw new ArgumentException($"Artifact path '{path}' must be relative and '/'-separated.", nameof(path));
        foreach (var segment in path.Split('/'))
        {
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ') ||
                segment.Any(c => char.IsControl(c) || c is ':' or '*' or '?' or '"' or '<' or '>' or '|'))
            {
                throw new ArgumentException($"Artifact path '{path}' is not portable.", nameof(path));
            }
        }
        return path;
    }

    /// <summary>True for paths under the directories that hold verification output (evidence, reports, verification).</summary>
    public static bool IsDownstreamTrustPath(string path)
    {
        var slash = path.IndexOf('/');
        return slash > 0 && DownstreamTrustDirectories.Contains(path[..slash], StringComparer.OrdinalIgnoreCase);
    }
}
