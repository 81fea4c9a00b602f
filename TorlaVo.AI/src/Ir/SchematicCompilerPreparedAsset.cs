/*
 * Records how one library symbol id resolved against a schematic's embedded symbols and lets
 * callers later check that the result still holds. Capture sorts the id into Malformed, Missing or
 * Resolved. For a resolved symbol it keeps the symbol object, its serialized text and a SHA-256 of
 * that text. ThrowIfNotOwnedBy confirms the same dictionary still gives the same outcome.
 * ThrowIfChanged runs that check, then re-serializes the kept object to detect edits.
 */
using System.Security.Cryptography;
using System.Text;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

internal sealed class SchematicCompilerPreparedAsset
{
    /// <summary>
    /// Kept so the ownership check can compare the dictionary entry by object identity rather than
    /// by content.
    /// </summary>
    private readonly LibSymbol? _embeddedDefinition;

    private SchematicCompilerPreparedAsset(
        string fullLibId,
        SchematicCompilerAssetResolution resolution,
        LibSymbol? embeddedDefinition,
        string? definitionPayload)
    {
        FullLibId = fullLibId;
        Resolution = resolution;
        _embeddedDefinition = embeddedDefinition;
        DefinitionPayload = definitionPayload;
        // Unresolved assets carry no payload, so their hash and evidence digest are null.
        DefinitionSha256 = definitionPayload is { } payload ? Hash(payload) : null;
        Evidence = new SchematicCompilerAssetEntry(
            FullLibId,
            Resolution,
            DefinitionSha256);
    }

    internal string FullLibId { get; }

    internal SchematicCompilerAssetResolution Resolution { get; }

    internal string? DefinitionPayload { get; }

    internal string? DefinitionSha256 { get; }

    internal SchematicCompilerAssetEntry Evidence { get; }

    internal static SchematicCompilerPreparedAsset Capture(
        string fullLibId,
        IReadOnlyDictionary<string, LibSymbol> embeddedSymbols)
    {
        ArgumentNullException.ThrowIfNull(fullLibId);
        ArgumentNullException.ThrowIfNull(embeddedSymbols);

        // An id without a colon, or starting with one, is malformed: "R" gives -1 and ":R" gives
        // 0, while "Device:R" gives 6 and goes on to lookup.
        if (fullLibId.IndexOf(':', StringComparison.Ordinal) <= 0)
            return new SchematicCompilerPreparedAsset(
                fullLibId,
                SchematicCompilerAssetResolution.Malformed,
                null,
                null);

        if (!embeddedSymbols.TryGetValue(fullLibId, out var definition))
            return new SchematicCompilerPreparedAsset(
                fullLibId,
                SchematicCompilerAssetResolution.Missing,
                null,
                null);

        // Serializing now fixes a snapshot, so later changes to this same symbol object show up as
        // a text mismatch in ThrowIfChanged.
        var payload = KicadSchSerializer.SerializeLibSymbolDefinition(definition);
        return new SchematicCompilerPreparedAsset(
            fullLibId,
            SchematicCompilerAssetResolution.Resolved,
            definition,
            payload);
    }

    internal void ThrowIfNotOwnedBy(IReadOnlyDictionary<string, LibSymbol> embeddedSymbols)
    {
        ArgumentNullException.ThrowIfNull(embeddedSymbols);
        var found = embeddedSymbols.TryGetValue(FullLibId, out var current);
        // A resolved asset needs the very same object, not an equal copy, whose name equals the
        // id. An unresolved asset fails if the id has since appeared. Any other resolution value
        // fails.
        var ownershipMatches = Resolution switch
        {
            SchematicCompilerAssetResolution.Resolved =>
                found
                    && ReferenceEquals(current, _embeddedDefinition)
                    && current!.Name.Equals(FullLibId, StringComparison.Ordinal),
            SchematicCompilerAssetResolution.Missing or SchematicCompilerAssetResolution.Malformed =>
                !found
                    && _embeddedDefinition is null
                    && DefinitionPayload is null,
            _ => false,
        };

        if (!ownershipMatches)
            throw new InvalidOperationException(
                $"Prepared symbol asset '{FullLibId}' is not owned by the seed schematic.");
    }

    internal void ThrowIfChanged(IReadOnlyDictionary<string, LibSymbol> embeddedSymbols)
    {
        // Ownership is checked first, so the re-serialization below runs only on an object the
        // dictionary still holds.
        ThrowIfNotOwnedBy(embeddedSymbols);
        if (Resolution != SchematicCompilerAssetResolution.Resolved)
            return;

        var current = KicadSchSerializer.SerializeLibSymbolDefinition(_embeddedDefinition!);
        if (!current.Equals(DefinitionPayload, StringComparison.Ordinal)
            || !Hash(current).Equals(DefinitionSha256, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Prepared symbol asset '{FullLibId}' changed after capture.");
    }

    private static string Hash(string payload)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
}
