/*
 * Picks the board variant for a fabrication export. An explicit name wins over the board's current
 * variant, an empty result means no variant, and a name the board does not define throws.
 */
using System;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.Export.Internal;

internal static class FabricationVariantResolver
{
    internal static string ResolveVariantName(Board board, FabricationExportSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        return ResolveVariantName(board, settings.VariantName);
    }

    internal static string ResolveVariantName(Board board, string? requestedVariantName)
    {
        ArgumentNullException.ThrowIfNull(board);

        var variantName = requestedVariantName ?? board.CurrentVariant;

        if (string.IsNullOrEmpty(variantName))
        {
            return string.Empty;
        }

        var variant = board.FindVariant(variantName);
        if (variant is null)
        {
            throw new InvalidOperationException($"Fabrication variant '{variantName}' is not defined by the board.");
        }

        // Returns the name stored on the board's variant rather than the requested string.
        return variant.Name;
    }
}
