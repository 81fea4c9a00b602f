/*
 * Copies a snapshot's frozen physical stack into a DesignSpec as a PhysicalStackupDesignContract
 * and sets the layer count. With requireResolved, open review items stop generation. Without it,
 * open items or a contract that PhysicalStackupContractResolver.Analyze finds invalid fall back to
 * clearing the contract. A setup with no physical stack leaves the configuration untouched.
 */
using System.Security.Cryptography;
using System.Text;
using TorlaVo.AI.Ir.Synthesis.Stackup;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Specification;
namespace TorlaVo.AI.Specification;
/// <summary>Projects a frozen physical stack into generation configuration.</summary>
internal static class SpecificationPhysicalStackupBinding
{
    public static void Apply(SpecificationSnapshot snapshot, TorlaVo.AI.Models.Workflow.DesignSpec configuration, bool requireResolved = true)
    {
        var setup = SpecificationBoardSetup.Read(snapshot);
        var physical = setup?.Stackup.Physical;
        if (physical is null) return;
        // Review items come back for an unresolved frozen stack; the contract below reads
        // thickness values with ! and so relies on none remaining.
        var review = physical.ReviewItems(setup!.Stackup.CopperLayerCount, setup.Stackup.ThicknessMm);
        if (review.Count > 0)
        {
            if (!requireResolved) { KeepSchematicChoices(); return; }
            throw new InvalidOperationException("Resolve the frozen physical stack before generation: " + string.Join(" ", review));
        }
        // Keeps the first source seen for each path and sorts ordinally, so the evidence list has
        // one stable order for a given set of sources.
        var evidence = physical.AllSources.DistinctBy(source => source.RelativePath).OrderBy(source => source.RelativePath, StringComparer.Ordinal).ToArray();

        // Local fallback: drops any contract and keeps only the copper count, when the setup has
        // one.
        void KeepSchematicChoices()
        {
            configuration.PhysicalStackupContract = null;
            if (setup.Stackup.CopperLayerCount is { } count) configuration.LayerCount = (int)count;
        }
        var contract = new PhysicalStackupDesignContract
        {
            BoardThicknessMm = (double)setup.Stackup.ThicknessMm!.Value,
            CopperFinish = physical.CopperFinish,
            DielectricConstraints = physical.DielectricConstraints,
            EdgeConnectorConstraint = physical.EdgeConnectorConstraint is null ? null : Enum.Parse<BoardEdgeConnectorConstraint>(physical.EdgeConnectorConstraint),
            EdgePlating = physical.EdgePlating,
            EvidenceIds = physical.Sources.Select(Id).ToList(),
            Evidence = evidence.Select(source => new PhysicalStackupEvidence { Id = Id(source), Source = source.RelativePath, Sha256 = Digest(source) }).ToList(),
            Layers = physical.Layers.Select(row => new PhysicalStackupLayer
            {
                Kind = Enum.Parse<PhysicalStackupLayerKind>(row.Kind),
                BoardLayer = row.BoardLayer is null ? null : LayerNameMap.GetLayerId(row.BoardLayer),
                CopperRole = row.CopperRole is null ? null : Enum.Parse<LayerRole>(row.CopperRole),
                PlaneNetName = row.PlaneNetName,
                ThicknessMm = (double)row.ThicknessMm!.Value,
                ThicknessLocked = row.ThicknessLocked,
                Material = row.Material,
                EpsilonR = row.EpsilonR is null ? null : (double)row.EpsilonR.Value,
                LossTangent = row.LossTangent is null ? null : (double)row.LossTangent.Value,
                Color = row.Color,
                EvidenceIds = row.Sources.Select(Id).ToList()
            }).ToList()
        };
        // When resolution is optional, an invalid contract falls back instead of reaching Resolve.
        if (!requireResolved && !PhysicalStackupContractResolver.Analyze(contract, setup.Stackup.CopperLayerCount!.Value).IsValid) { KeepSchematicChoices(); return; }
        PhysicalStackupContractResolver.Resolve(contract, setup.Stackup.CopperLayerCount!.Value);
        configuration.PhysicalStackupContract = contract;
        configuration.LayerCount = setup.Stackup.CopperLayerCount!.Value;

        // Ids depend only on the path: lowercase hex SHA-256 of its UTF-8 bytes, prefixed
        // "source-". The same file therefore gets the same id in the evidence list and in every
        // layer's references.
        static string Id(ArtifactRef source) => "source-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(source.RelativePath)));
        // Keeps the text after the last colon of the hash string, e.g. "x:ab12" gives "ab12"; a
        // string without a colon is kept whole.
        static string Digest(ArtifactRef source) => source.ContentHash.ToString().Split(':')[^1];
    }
}
