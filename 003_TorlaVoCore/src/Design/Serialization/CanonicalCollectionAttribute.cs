namespace TorlaVo.Core.Design.Serialization;

/// <summary>How the canonical serializer orders the elements of a collection member.</summary>
public enum CanonicalCollectionSemantics
{
    /// <summary>Order carries meaning and is kept as given.</summary>
    Ordered,

    /// <summary>Order carries meaning and must be reproduced exactly.</summary>
    ExactOrder,

    /// <summary>Order carries no meaning; elements are sorted by their canonical JSON.</summary>
    Set,

    /// <summary>Order carries no meaning; elements are sorted by key member, then canonical JSON.</summary>
    SemanticSet,

    /// <summary>Elements associated by a key member; sorted by key, then canonical JSON.</summary>
    AssociativeSet,

    /// <summary>Order carries no meaning; elements are sorted by their canonical JSON.</summary>
    Unordered
}

/// <summary>
/// Declares the ordering semantics of a collection member for canonical JSON and hashing.
/// Without an argument the collection keeps its given order.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class CanonicalCollectionAttribute : Attribute
{
    public CanonicalCollectionAttribute(
        CanonicalCollectionSemantics semantics = CanonicalCollectionSemantics.Ordered,
        string? key = null)
    {
        Semantics = semantics;
        Key = key;
    }

    public CanonicalCollectionSemantics Semantics { get; }

    /// <summary>JSON member name of each element that orders the set, or null for the whole element.</summary>
    public string? Key { get; }

    /// <summary>True when the serializer sorts the elements instead of keeping their order.</summary>
    public bool IsOrderFree =>
        Semantics is not (CanonicalCollectionSemantics.Ordered or CanonicalCollectionSemantics.ExactOrder);
}
