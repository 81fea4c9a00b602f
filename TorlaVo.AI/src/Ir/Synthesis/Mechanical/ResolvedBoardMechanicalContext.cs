/*
 * Gathers a board's family, size, copper layer count, fixed placements and optional mechanical and
 * physical stackup contracts into one object. It is built either from a DesignSpec through the two
 * resolvers or, via Legacy, from loose values with no contracts. The constructor computes a
 * SHA-256 identity hash over all these values once, and every property is get-only.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorlaVo.AI.Ir.Synthesis.Stackup;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Model.Layout;

namespace TorlaVo.AI.Ir.Synthesis.Mechanical;

internal sealed class ResolvedBoardMechanicalContext
{
    private ResolvedBoardMechanicalContext(
        string boardFamily,
        double boardWidthMm,
        double boardHeightMm,
        int copperLayerCount,
        IReadOnlyDictionary<string, FixedPlacement> fixedPlacements,
        ResolvedMechanicalContract contract,
        ResolvedPhysicalStackupContract physicalStackupContract)
    {
        BoardFamily = boardFamily;
        BoardWidthMm = boardWidthMm;
        BoardHeightMm = boardHeightMm;
        CopperLayerCount = copperLayerCount;
        FixedPlacements = fixedPlacements;
        Contract = contract;
        PhysicalStackupContract = physicalStackupContract;
        // The hash is computed last, because it reads the properties assigned above.
        IdentityHash = ComputeIdentityHash();
    }

    public string BoardFamily { get; }
    public double BoardWidthMm { get; }
    public double BoardHeightMm { get; }
    public int CopperLayerCount { get; }
    public IReadOnlyDictionary<string, FixedPlacement> FixedPlacements { get; }
    public ResolvedMechanicalContract Contract { get; }
    public ResolvedPhysicalStackupContract PhysicalStackupContract { get; }
    public string IdentityHash { get; }

    public bool RequiresExactGeneration =>
        Contract is not null ||
        PhysicalStackupContract is not null ||
        FixedPlacements.Count > 0;

    public static ResolvedBoardMechanicalContext Resolve(DesignSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        var mechanicalIntent = SpecMechanicalIntentResolver.Resolve(spec);
        // The stackup contract is resolved against the spec's layer count, which is also stored as
        // CopperLayerCount.
        var physicalStackup = Stackup.PhysicalStackupContractResolver.Resolve(
            spec.PhysicalStackupContract,
            spec.LayerCount);

        return new ResolvedBoardMechanicalContext(
            spec.BoardFamily?.Trim() ?? string.Empty,
            spec.BoardWidthMm,
            spec.BoardHeightMm,
            spec.LayerCount,
            mechanicalIntent.FixedPlacementsByReference,
            mechanicalIntent.MechanicalContract,
            physicalStackup);
    }

    /// <summary>
    /// Builds a context with both contracts null, which makes RequiresExactGeneration depend only
    /// on the placements. A null map becomes an empty one. Otherwise the entries are copied into a
    /// new ordinal-keyed dictionary, so the caller's dictionary and comparer are not kept.
    /// </summary>
    public static ResolvedBoardMechanicalContext Legacy(
        string boardFamily,
        double boardWidthMm,
        double boardHeightMm,
        int copperLayerCount,
        IReadOnlyDictionary<string, FixedPlacement>? fixedPlacements)
    {
        var fixedPlacementMap = fixedPlacements is null
            ? new Dictionary<string, FixedPlacement>(StringComparer.Ordinal)
            : new Dictionary<string, FixedPlacement>(fixedPlacements, StringComparer.Ordinal);

        return new ResolvedBoardMechanicalContext(
            boardFamily?.Trim() ?? string.Empty,
            boardWidthMm,
            boardHeightMm,
            copperLayerCount,
            fixedPlacementMap,
            null,
            null);
    }

    private string ComputeIdentityHash()
    {
        var builder = new StringBuilder();
        // A missing contract adds fixed marker text in place of its content hash, so contexts with
        // and without a contract hash differently.
        builder.Append(Contract?.ContentHash ?? "legacy").Append('|');
        builder.Append(PhysicalStackupContract?.ContentHash ?? "unqualified-stack").Append('|');
        builder.Append(BoardFamily).Append('|');
        // The "R" format with the invariant culture keeps the text stable across machines, e.g.
        // 50.5 is always "50.5", never "50,5".
        builder.Append(BoardWidthMm.ToString("R", CultureInfo.InvariantCulture)).Append('|');
        builder.Append(BoardHeightMm.ToString("R", CultureInfo.InvariantCulture)).Append('|');
        builder.Append(CopperLayerCount.ToString(CultureInfo.InvariantCulture));

        // Sorting by reference with ordinal comparison makes the hash independent of the
        // dictionary's enumeration order. Each placement then appends
        // "|reference:x,y,rotation,side".
        foreach (var (reference, placement) in FixedPlacements.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            builder.Append('|')
                .Append(reference).Append(':')
                .Append(placement.Position.X.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(placement.Position.Y.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(placement.RotationDegrees.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                .Append(placement.Side);
        }

        // SHA-256 gives 32 bytes, which become 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }
}
