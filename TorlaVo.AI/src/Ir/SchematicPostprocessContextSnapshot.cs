using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Evidence for one library symbol the compiler asked for: its id, whether it resolved, and the
/// SHA-256 of the definition the compiler used (null when unresolved).
/// </summary>
internal sealed record SchematicCompilerAssetEntry(
    string FullLibId,
    SchematicCompilerAssetResolution Resolution,
    string? CompilerEffectiveDefinitionSha256);

/// <summary>The compiler's asset evidence: the pin-geometry profile digest and every asset entry, in ordinal id order.</summary>
internal sealed class SchematicCompilerAssetSnapshot
{
    private const string IdentityPrefix = "schematic-compiler-assets-sha256/v1:";

    internal SchematicCompilerAssetSnapshot(string effectiveGeometryProfileIdentity, IEnumerable<SchematicCompilerAssetEntry> entries)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(effectiveGeometryProfileIdentity);
        ArgumentNullException.ThrowIfNull(entries);
        EffectiveGeometryProfileIdentity = effectiveGeometryProfileIdentity;
        Entries = [.. entries.OrderBy(entry => entry.FullLibId, StringComparer.Ordinal)];
        if (Entries.Select(entry => entry.FullLibId).Distinct(StringComparer.Ordinal).Count() != Entries.Count)
            throw new ArgumentException("An asset snapshot cannot name one symbol twice.", nameof(entries));
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(EffectiveGeometryProfileIdentity);
            writer.Add(Entries.Count);
            foreach (var entry in Entries)
            {
                writer.Add(entry.FullLibId);
                writer.Add((int)entry.Resolution);
                writer.Add(entry.CompilerEffectiveDefinitionSha256);
            }
        });
    }

    internal string EffectiveGeometryProfileIdentity { get; }
    internal IReadOnlyList<SchematicCompilerAssetEntry> Entries { get; }
    internal string StableIdentity { get; }
}

/// <summary>
/// Everything the postpasses of one compile read, captured once: the design revision, document,
/// frozen design, text policy, assets, stage policies and the postprocess intent, with whether
/// the capture is complete (and if not, why).
/// </summary>
internal sealed class SchematicPostprocessContextSnapshot
{
    private const string IdentityPrefix = "schematic-postprocess-context-sha256/v1:";
    private readonly ReconciledIntentSnapshot? _intent;

    internal SchematicPostprocessContextSnapshot(
        string designRevisionIdentity,
        SchematicDocumentSnapshot document,
        BoardDesignPostprocessSnapshot design,
        SchematicTextPostprocessSnapshot text,
        SchematicCompilerAssetSnapshot assets,
        SchematicPostprocessPolicySnapshot policy,
        ReconciledIntent? intent,
        SchematicPostprocessContextBinding binding,
        string? incompleteReason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(designRevisionIdentity);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(assets);
        ArgumentNullException.ThrowIfNull(policy);
        // An incomplete capture must say why; an explicitly bound one has nothing to explain.
        if ((binding == SchematicPostprocessContextBinding.Incomplete) == string.IsNullOrWhiteSpace(incompleteReason))
            throw new ArgumentException("Only an incomplete capture carries a reason, and it must.", nameof(incompleteReason));
        DesignRevisionIdentity = designRevisionIdentity;
        Document = document;
        Design = design;
        Text = text;
        Assets = assets;
        Policy = policy;
        _intent = intent is null ? null : new ReconciledIntentSnapshot(intent);
        Binding = binding;
        IncompleteReason = incompleteReason ?? string.Empty;
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(DesignRevisionIdentity);
            writer.Add(Document.StableIdentity);
            writer.Add(Design.StableIdentity);
            writer.Add(Text.StableIdentity);
            writer.Add(Assets.StableIdentity);
            writer.Add(Policy.StableIdentity);
            writer.Add(_intent?.StableIdentity);
            writer.Add((int)Binding);
            writer.Add(IncompleteReason);
        });
    }

    internal string DesignRevisionIdentity { get; }
    internal SchematicDocumentSnapshot Document { get; }
    internal BoardDesignPostprocessSnapshot Design { get; }
    internal SchematicTextPostprocessSnapshot Text { get; }
    internal SchematicCompilerAssetSnapshot Assets { get; }
    internal SchematicPostprocessPolicySnapshot Policy { get; }

    /// <summary>The captured postprocess intent (its identity, and a fresh copy by Value), or null.</summary>
    internal ReconciledIntentSnapshot? Intent => _intent;

    internal SchematicPostprocessContextBinding Binding { get; }
    internal string IncompleteReason { get; }
    internal string StableIdentity { get; }
}
