/*
 * Wraps a binding in a request whose identity hashes a fixed core tag together with the binding's
 * identity. Validation and owned-input creation forward to the binding, so each call revalidates
 * against the binding's live sources.
 */
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Narrow, request-shaped handoff created from an immediately revalidated
/// finalist. WP6B consumes this request and a separately owned build-input
/// snapshot; WP6A creates neither public project output nor model-sealed tree.
/// </summary>
internal sealed class SchematicRetainedBuildRequest
{
    private const string IdentityPrefix =
        "schematic-retained-build-request-sha256/v1:";

    private readonly SchematicRetainedBuildInputBindingPreparation _binding;

    private SchematicRetainedBuildRequest(
        SchematicRetainedBuildInputBindingPreparation binding)
    {
        _binding = binding;
        InputBindingIdentity = binding.StableIdentity;
        // Because the binding identity already folds in all captured inputs, two requests share an
        // identity only when their bindings do.
        StableIdentity = StableIdentityHash.Create(
            IdentityPrefix,
            writer =>
            {
                writer.Add("schematic-retained-build-core/v1");
                writer.Add(InputBindingIdentity);
            });
    }

    internal string InputBindingIdentity { get; }

    internal string StableIdentity { get; }

    /// <summary>
    /// Issue performs no validation itself; the binding's IssueRequest validates before calling it.
    /// </summary>
    internal static SchematicRetainedBuildRequest Issue(
        SchematicRetainedBuildInputBindingPreparation binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        return new SchematicRetainedBuildRequest(binding);
    }

    /// <summary>
    /// This forwards to the binding, so each call revalidates the sources and yields a fresh plan
    /// clone.
    /// </summary>
    internal bool TryCreateOwnedInputs(
        out SchematicRetainedBuildOwnedInputs? inputs,
        out SchematicRetainedBuildBindingFailure failure,
        out string? detail) =>
        _binding.TryCreateOwnedInputs(out inputs, out failure, out detail);

    internal bool TryValidateSource(
        out SchematicRetainedBuildBindingFailure failure,
        out string? detail) =>
        _binding.TryValidateSource(out failure, out detail);

    internal SchematicRetainedBuildInputBindingPreparation Binding => _binding;
}
