using System.Text.Json.Serialization;

using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>Versioned JSON record for one immutable specification baseline.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class SpecificationBaselineRecord
{
    /// <summary>Current baseline schema identifier.</summary>
    public const string V1SchemaId = "torlavo.specification.baseline";

    /// <summary>Current baseline schema version.</summary>
    public const string V1SchemaVersion = "v1";

    /// <summary>Initializes a baseline record without filesystem state.</summary>
    public SpecificationBaselineRecord(string schemaId, string schemaVersion, Guid baselineId,
        string workflowId, string name, string kind, PackageId packageId, long revision,
        string contentCommit, DesignRevisionHash designRevisionHash, string designSchemaId,
        string designSchemaVersion, IReadOnlyList<string> marketScope,
        IReadOnlyList<SpecificationBaselineDependency> dependencies)
    {
        // Null lists are rejected before the metadata check, so a null scope throws
        // ArgumentNullException rather than ArgumentException.
        ArgumentNullException.ThrowIfNull(marketScope);
        ArgumentNullException.ThrowIfNull(dependencies);
        // Every check here rejects the whole record: only the v1 schema id and version, kind
        // "exploration", a non-empty Guid, revision 1 or higher, and a known design hash pass.
        // Revision 0 or negative fails.
        if (schemaId != V1SchemaId || schemaVersion != V1SchemaVersion ||
            kind != "exploration" || baselineId == Guid.Empty || revision < 1 ||
            !designRevisionHash.IsKnown)
        {
            // The message does not say which field failed, so callers cannot tell a wrong schema
            // from a bad revision.
            throw new ArgumentException("Unsupported or invalid exploration baseline metadata.");
        }

        // Assignment happens only after validation, so no instance exists with unsupported
        // metadata. String fields such as WorkflowId, Name and ContentCommit are stored as given
        // without checks.
        SchemaId = schemaId;
        SchemaVersion = schemaVersion;
        BaselineId = baselineId;
        WorkflowId = workflowId;
        Name = name;
        Kind = kind;
        PackageId = packageId;
        Revision = revision;
        ContentCommit = contentCommit;
        DesignRevisionHash = designRevisionHash;
        DesignSchemaId = designSchemaId;
        DesignSchemaVersion = designSchemaVersion;
        // ToArray copies the caller's list before wrapping, so later changes to the passed list
        // never reach the record; an empty list stays an empty read-only collection.
        MarketScope = Array.AsReadOnly(marketScope.ToArray());
        Dependencies = Array.AsReadOnly(dependencies.ToArray());
    }

    /// <summary>Gets the record-schema identifier.</summary>
    public string SchemaId { get; }

    /// <summary>Gets the record-schema version.</summary>
    public string SchemaVersion { get; }

    /// <summary>Gets the immutable baseline identity.</summary>
    public Guid BaselineId { get; }

    /// <summary>Gets the workflow that owns the baseline.</summary>
    public string WorkflowId { get; }

    /// <summary>Gets the exact immutable baseline name.</summary>
    public string Name { get; }

    /// <summary>Gets the baseline kind; only exploration is supported.</summary>
    public string Kind { get; }

    /// <summary>Gets the frozen package identity.</summary>
    public PackageId PackageId { get; }

    /// <summary>Gets the strictly increasing baseline revision.</summary>
    public long Revision { get; }

    /// <summary>Gets the content commit recorded in the baseline ledger.</summary>
    public string ContentCommit { get; }

    /// <summary>Gets the frozen package-design hash.</summary>
    public DesignRevisionHash DesignRevisionHash { get; }

    /// <summary>Gets the package-design schema identifier.</summary>
    public string DesignSchemaId { get; }

    /// <summary>Gets the package-design schema version.</summary>
    public string DesignSchemaVersion { get; }

    /// <summary>Gets the post-freeze market scope.</summary>
    public IReadOnlyList<string> MarketScope { get; }

    /// <summary>Gets the dependency graph.</summary>
    public IReadOnlyList<SpecificationBaselineDependency> Dependencies { get; }
}
