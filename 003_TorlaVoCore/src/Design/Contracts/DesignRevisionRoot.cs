/*
 * Holds one validated revision of a design package and rejects inconsistent input at construction,
 * whether the revision is built in code or read from JSON. The constructor checks the schema text,
 * requires a known package id, enforces the revision-to-parent link, and checks that the identity
 * registry names the same package. It also requires every section to be present and authoritative
 * input ids to be unique. Unknown JSON members go to the base record's extension data.
 * EnumerateLiveStableIds concatenates the ids each section reports, in section order, without
 * removing repeats.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Constraints;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Traceability;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>
/// One numbered revision of a design package: the contract, identity registry, logical graph,
/// constraints, physical plan, trace graph and the inputs it rests on. Revision 1 has no parent;
/// every later revision names its parent's number and hash (see <see cref="DesignRevisionHasher"/>).
/// </summary>
public sealed record DesignRevisionRoot : ExtensibleDesignRecord
{
    /// <summary>
    /// The constructor does not compare schemaId with this constant; any schemaId that RequireText
    /// accepts is stored as given.
    /// </summary>
    public const string V1SchemaId = "torlavo.design.revision-root";

    /// <summary>
    /// System.Text.Json calls this constructor when reading a revision, so a loaded document passes
    /// through the same checks as one built in code; parameters bind to properties by name.
    /// </summary>
    [JsonConstructor]
    public DesignRevisionRoot(
        string schemaId,
        string schemaVersion,
        PackageId packageId,
        long revision,
        long? parentRevision,
        DesignRevisionHash? parentDesignRevisionHash,
        DesignContract designContract,
        IdentityRegistry identityRegistry,
        LogicalDesignGraph logicalDesignGraph,
        ConstraintSet constraintSet,
        PhysicalDesignPlan physicalDesignPlan,
        TraceGraph traceGraph,
        IReadOnlyList<AuthoritativeDesignInput>? authoritativeInputs = null,
        IReadOnlyList<ArtifactRef>? generationPolicyInputs = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        if (!packageId.IsKnown) throw new ArgumentException("Package ID must be known.", nameof(packageId));
        // Runs before the parent rule, so revision is at least 1 there. Example: revision 3 needs
        // parentRevision 2 and a known hash. Revision 1 with parentRevision 0, or with any hash,
        // throws, and so does revision 3 with parentRevision 1.
        if (revision < 1) throw new ArgumentOutOfRangeException(nameof(revision), "Revisions start at 1.");
        // Revision 1 has no parent; any later revision has exactly the previous number and a known hash.
        if (revision == 1 ? parentRevision is not null || parentDesignRevisionHash is not null
                          : parentRevision != revision - 1 || parentDesignRevisionHash is not { IsKnown: true })
            throw new ArgumentException("A revision names its direct parent by number and hash, and revision 1 has none.", nameof(parentRevision));
        PackageId = packageId;
        Revision = revision;
        ParentRevision = parentRevision;
        ParentDesignRevisionHash = parentDesignRevisionHash;
        DesignContract = designContract ?? throw new ArgumentNullException(nameof(designContract));
        IdentityRegistry = identityRegistry ?? throw new ArgumentNullException(nameof(identityRegistry));
        // Needs the null check above it, since it reads the registry. Only the registry is tied to
        // the package here; the other sections are stored as given.
        if (IdentityRegistry.PackageId != packageId) throw new ArgumentException("The identity registry belongs to another package.", nameof(identityRegistry));
        LogicalDesignGraph = logicalDesignGraph ?? throw new ArgumentNullException(nameof(logicalDesignGraph));
        ConstraintSet = constraintSet ?? throw new ArgumentNullException(nameof(constraintSet));
        PhysicalDesignPlan = physicalDesignPlan ?? throw new ArgumentNullException(nameof(physicalDesignPlan));
        TraceGraph = traceGraph ?? throw new ArgumentNullException(nameof(traceGraph));
        AuthoritativeInputs = ContractPrimitives.Freeze(authoritativeInputs);
        // Duplicates are found by comparing input ids for equality. For example, three inputs
        // whose ids include one repeat give 2 distinct ids against a count of 3, and construction
        // fails.
        if (AuthoritativeInputs.Select(input => input.Id).Distinct().Count() != AuthoritativeInputs.Count)
            throw new ArgumentException("Authoritative input IDs must be unique.", nameof(authoritativeInputs));
        GenerationPolicyInputs = ContractPrimitives.Freeze(generationPolicyInputs);
    }

    public string SchemaId { get; }

    public string SchemaVersion { get; }

    public PackageId PackageId { get; }

    public long Revision { get; }

    /// <summary>
    /// Null exactly when Revision is 1, and Revision - 1 otherwise, as the constructor enforces.
    /// </summary>
    public long? ParentRevision { get; }

    public DesignRevisionHash? ParentDesignRevisionHash { get; }

    public DesignContract DesignContract { get; }

    public IdentityRegistry IdentityRegistry { get; }

    public LogicalDesignGraph LogicalDesignGraph { get; }

    /// <summary>Every symbol pin of the design: the pin and its symbol pin key.</summary>
    [JsonIgnore]
    public IEnumerable<(DesignPinId Pin, string SymbolPinKey)> SymbolPins =>
        LogicalDesignGraph.Pins.Select(pin => (pin.Id, pin.SymbolPinKey));

    public ConstraintSet ConstraintSet { get; }

    public PhysicalDesignPlan PhysicalDesignPlan { get; }

    public TraceGraph TraceGraph { get; }

    /// <summary>
    /// Marked as a set keyed by its id member for canonical JSON, which matches the uniqueness
    /// check in the constructor.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<AuthoritativeDesignInput> AuthoritativeInputs { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<ArtifactRef> GenerationPolicyInputs { get; }

    /// <summary>
    /// Every stable ID an object of this revision carries: contract objects, logical graph,
    /// constraints, physical plan, trace edges and authoritative inputs.
    /// </summary>
    public IEnumerable<StableDesignId> EnumerateLiveStableIds() =>
        DesignContract.EnumerateStableIds()
            .Concat(LogicalDesignGraph.EnumerateStableIds())
            .Concat(ConstraintSet.Constraints.Select(value => value.Id.Value))
            .Concat(PhysicalDesignPlan.EnumerateStableIds())
            .Concat(TraceGraph.Edges.Select(value => value.Id.Value))
            .Concat(AuthoritativeInputs.Select(value => value.Id.Value));
}
