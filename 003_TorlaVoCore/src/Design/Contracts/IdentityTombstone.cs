using TorlaVo.Core.Design.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>
/// Permanent Core-independent evidence that a full durable identity existed before deletion.
/// </summary>
public sealed record IdentityTombstone : ExtensibleDesignRecord
{
    /// <summary>
    /// Exposed only through a get-only property, so a with expression cannot swap the binding past
    /// the null check below.
    /// </summary>
    private readonly IdentityBinding _binding;

    /// <summary>
    /// Creates an immutable deletion marker for the exact supplied durable identity binding.
    /// </summary>
    /// <param name="binding">Complete kind/provider/external identity removed from active use.</param>
    /// <param name="extensionData">Optional unknown tombstone members preserved opaque for round-trip compatibility.</param>
    /// <exception cref="ArgumentNullException">Thrown when the binding is null.</exception>
    [JsonConstructor]
    public IdentityTombstone(
        IdentityBinding binding,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // Deserialization also runs this constructor, so a null binding in JSON throws rather than
        // producing a tombstone without an identity.
        _binding = binding ?? throw new ArgumentNullException(nameof(binding));
    }

    /// <summary>Complete durable identity retained permanently after deletion.</summary>
    public IdentityBinding Binding => _binding;
}
