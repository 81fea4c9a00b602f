using System.Security.Cryptography;
using System.Text;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>The exact bytes of one declared execution artifact, with the Git blob and content hash
/// they were read under.</summary>
public sealed record SpecificationExecutionArtifactBytes(
    SpecificationExecutionIdentity Execution,
    string Path,
    string BlobId,
    ArtifactHash ContentHash,
    byte[] Content)
{
    /// <summary>Throws unless the bytes still hash to their content hash and to their Git blob id
    /// (SHA-1 of "blob {length}\0" and the bytes).</summary>
    public void Verify()
    {
        var header = Encoding.ASCII.GetBytes($"blob {Content.Length}\0");
        var blobId = Convert.ToHexStringLower(SHA1.HashData([.. header, .. Content]));
        if (ArtifactHash.Compute(Content) != ContentHash || !string.Equals(blobId, BlobId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The execution artifact bytes do not match their recorded identity.");
    }
}
