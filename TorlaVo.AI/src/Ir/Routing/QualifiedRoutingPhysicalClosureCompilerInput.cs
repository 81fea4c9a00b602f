/*
 * Bundles everything the physical-closure compiler reads into one immutable snapshot: the revision
 * root, routing intent, parsed board with its S-expression syntax, raw outline and stackup bytes
 * with their input ids, project net classes and assignments, edge clearance, and the binding and
 * rule lists. The constructor checks references and ids, then copies each collection and byte
 * buffer, so later changes made by the caller cannot reach what the compiler sees.
 */
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Routing;

internal sealed class QualifiedRoutingPhysicalClosureCompilerInput
{
    private readonly byte[] _outlineBytes;
    private readonly byte[] _stackupBytes;

    internal QualifiedRoutingPhysicalClosureCompilerInput(
        DesignRevisionRoot root,
        RoutingIntent intent,
        Board board,
        SExprNode boardSyntax,
        string outlineInputId,
        ReadOnlyMemory<byte> outlineBytes,
        string stackupInputId,
        ReadOnlyMemory<byte> stackupBytes,
        string projectInputId,
        IReadOnlyList<string> projectNetClassNames,
        IReadOnlyDictionary<string, string> projectNetAssignments,
        long projectMinEdgeClearanceNm,
        IReadOnlyList<QualifiedRoutingMaterializationBinding> materializations,
        IReadOnlyList<QualifiedRoutingEndpointBinding> endpointBindings,
        IReadOnlyList<QualifiedRoutingNetRuleProfile> netRules)
    {
        Root = root ?? throw new ArgumentNullException(nameof(root));
        Intent = intent ?? throw new ArgumentNullException(nameof(intent));
        Board = board ?? throw new ArgumentNullException(nameof(board));
        BoardSyntax = boardSyntax ?? throw new ArgumentNullException(nameof(boardSyntax));
        // RequireText is applied to each of the three input ids, and its result, not the raw
        // argument, is what gets stored.
        OutlineInputId = QualifiedRoutingContractGuards.RequireText(
            outlineInputId, nameof(outlineInputId));
        StackupInputId = QualifiedRoutingContractGuards.RequireText(
            stackupInputId, nameof(stackupInputId));
        ProjectInputId = QualifiedRoutingContractGuards.RequireText(
            projectInputId, nameof(projectInputId));
        // ToArray copies the bytes, so this input holds its own buffer whatever the caller later
        // does with the memory it passed in.
        _outlineBytes = outlineBytes.ToArray();
        _stackupBytes = stackupBytes.ToArray();
        ArgumentNullException.ThrowIfNull(projectNetClassNames);
        ArgumentNullException.ThrowIfNull(projectNetAssignments);
        ArgumentNullException.ThrowIfNull(materializations);
        ArgumentNullException.ThrowIfNull(endpointBindings);
        ArgumentNullException.ThrowIfNull(netRules);
        // Element nulls, including dictionary keys and values, are checked across all five
        // collections before anything is copied. Any hit throws a single ArgumentException that
        // does not say which collection held the null.
        if (projectNetClassNames.Any(static value => value is null) ||
            projectNetAssignments.Any(static value =>
                value.Key is null || value.Value is null) ||
            materializations.Any(static value => value is null) ||
            endpointBindings.Any(static value => value is null) ||
            netRules.Any(static value => value is null))
        {
            throw new ArgumentException(
                "Physical-closure compiler collections cannot contain null values.");
        }
        ProjectNetClassNames = projectNetClassNames.ToImmutableArray();
        // Keys are compared ordinally, so net names that differ only in case remain distinct
        // entries.
        ProjectNetAssignments = projectNetAssignments.ToImmutableDictionary(
            static value => value.Key,
            static value => value.Value,
            StringComparer.Ordinal);
        ProjectMinEdgeClearanceNm = projectMinEdgeClearanceNm;
        Materializations = materializations.ToImmutableArray();
        EndpointBindings = endpointBindings.ToImmutableArray();
        NetRules = netRules.ToImmutableArray();
    }

    internal DesignRevisionRoot Root { get; }
    internal RoutingIntent Intent { get; }
    internal Board Board { get; }
    internal SExprNode BoardSyntax { get; }
    internal string OutlineInputId { get; }
    /// <summary>
    /// Exposed as ReadOnlyMemory over the private copy, so readers get the bytes without being
    /// handed a writable array.
    /// </summary>
    internal ReadOnlyMemory<byte> OutlineBytes => _outlineBytes;
    internal string StackupInputId { get; }
    internal ReadOnlyMemory<byte> StackupBytes => _stackupBytes;
    internal string ProjectInputId { get; }
    internal ImmutableArray<string> ProjectNetClassNames { get; }
    /// <summary>
    /// Typed as the read-only interface, but backed by the ordinal immutable dictionary built in
    /// the constructor.
    /// </summary>
    internal IReadOnlyDictionary<string, string> ProjectNetAssignments { get; }
    internal long ProjectMinEdgeClearanceNm { get; }
    internal ImmutableArray<QualifiedRoutingMaterializationBinding> Materializations { get; }
    internal ImmutableArray<QualifiedRoutingEndpointBinding> EndpointBindings { get; }
    internal ImmutableArray<QualifiedRoutingNetRuleProfile> NetRules { get; }
}
