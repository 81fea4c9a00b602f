/*
 * Validates a physical stack-up contract in one pass and returns either a resolved contract or the
 * full list of problems. Analyze checks the header fields and evidence, then walks the rows from
 * top to bottom. While it does so it tracks the next expected copper layer, the last copper or
 * dielectric row, and a running nanometre sum of their thicknesses, and it builds one resolved row
 * per non-null entry. Resolve is the throwing front end over Analyze. Errors accumulate rather
 * than stopping at the first, and a resolved contract comes back only when the list is empty.
 */
using System.Security.Cryptography;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Ir.Synthesis.Stackup;

/// <summary>The outcome of checking a physical-stackup contract: the resolved contract (null when none was given or it is invalid) and the errors.</summary>
public sealed record PhysicalStackupContractResolution(ResolvedPhysicalStackupContract? Contract, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// True when no error was found, which includes the no-contract case where Contract is null.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}

/// <summary>
/// Resolves a design spec's physical-stackup contract into the front-to-back rows a board stack
/// takes. The contract must be schema v1 in millimetres, cite known evidence for itself and every
/// row, state a positive finished thickness and a copper finish, and hold exactly the spec's
/// copper layers (F.Cu, In1.Cu … B.Cu, in order) with a dielectric between each pair; plane rows
/// (ground or power) name their net and signal rows none; copper and dielectric thicknesses must
/// add up to the finished thickness to the nanometre. Mask, paste and silk rows name their own
/// board layer. No contract is valid and resolves to none.
/// </summary>
public static class PhysicalStackupContractResolver
{
    /// <summary>The resolved contract, or null when none was given; throws <see cref="PhysicalStackupContractException"/> when it is invalid.</summary>
    public static ResolvedPhysicalStackupContract? Resolve(PhysicalStackupDesignContract? contract, int copperLayerCount)
    {
        // Analyze gathers every error first, so the exception carries the whole list rather than
        // only the first failure.
        var resolution = Analyze(contract, copperLayerCount);
        if (!resolution.IsValid) throw new PhysicalStackupContractException(resolution.Errors);
        return resolution.Contract;
    }

    /// <summary>
    /// Collects all errors in one pass; Contract is set only when Errors is empty.
    /// </summary>
    public static PhysicalStackupContractResolution Analyze(PhysicalStackupDesignContract? contract, int copperLayerCount)
    {
        var errors = new List<string>();
        if (contract is null) return new(null, errors);
        if (contract.SchemaId != PhysicalStackupDesignContract.V1SchemaId || contract.SchemaVersion != PhysicalStackupDesignContract.V1SchemaVersion)
            errors.Add($"unsupported schema '{contract.SchemaId}' version {contract.SchemaVersion}; expected {PhysicalStackupDesignContract.V1SchemaId} version {PhysicalStackupDesignContract.V1SchemaVersion}");
        if (contract.Units != PhysicalStackupUnits.Millimetres) errors.Add("units must be millimetres");
        // Written as a negation so that NaN is refused as well as zero and negative values.
        if (!(contract.BoardThicknessMm > 0)) errors.Add("the finished board thickness must be positive");
        if (string.IsNullOrWhiteSpace(contract.CopperFinish)) errors.Add("the copper finish is not stated");

        // Null evidence entries and null ids are dropped, and ids compare ordinally, so an id
        // differing only in case counts as unknown.
        var evidence = (contract.Evidence ?? []).Select(item => item?.Id).OfType<string>().ToHashSet(StringComparer.Ordinal);
        void CheckEvidence(string subject, List<string>? ids)
        {
            // A missing or empty list is one error; otherwise each unknown id adds its own error,
            // so an unknown id cited twice is reported twice.
            if (ids is null || ids.Count == 0) errors.Add($"{subject} cites no evidence");
            else foreach (var id in ids.Where(id => !evidence.Contains(id))) errors.Add($"{subject} cites unknown evidence '{id}'");
        }
        CheckEvidence("the contract", contract.EvidenceIds);

        // When the copper count is rejected, the expected list stays empty, so every copper row
        // below also reports that no further copper was expected.
        IReadOnlyList<LayerId> expectedCopper = [];
        if (CopperStackup.TryCreate(copperLayerCount, out var copperStackup, out var countError)) expectedCopper = copperStackup.Layers;
        else errors.Add(countError);

        var rows = new List<ResolvedPhysicalStackupRow>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        // copperIndex counts the copper rows seen so far and also tells mask, paste and silk rows
        // which side they sit on. previousBody follows only copper and dielectric rows, so outer
        // rows never break the alternation check.
        int copperIndex = 0, dielectricNumber = 0;
        // Running total in nanometres of copper and dielectric thicknesses only; mask, paste and
        // silk rows never add to it.
        long sum = 0;
        PhysicalStackupLayerKind? previousBody = null;
        var layers = contract.Layers ?? [];
        for (int index = 0; index < layers.Count; index++)
        {
            var layer = layers[index];
            string subject = $"row {index}";
            // A null row yields no resolved row and skips every other check at that position.
            if (layer is null) { errors.Add($"{subject} is empty"); continue; }
            CheckEvidence(subject, layer.EvidenceIds);
            if (!double.IsFinite(layer.ThicknessMm) || layer.ThicknessMm < 0) errors.Add($"{subject} thickness is not a number of millimetres");
            long thickness = Nm(layer.ThicknessMm);
            string name;
            string typeName;
            StackupItemType type;
            switch (layer.Kind)
            {
                case PhysicalStackupLayerKind.Copper:
                    type = StackupItemType.Copper;
                    typeName = "copper";
                    // The index advances even on a mismatch, so each later row is compared with
                    // the layer that should follow.
                    if (copperIndex >= expectedCopper.Count || layer.BoardLayer != expectedCopper[copperIndex])
                        errors.Add($"{subject} is copper layer {layer.BoardLayer?.ToString() ?? "<none>"}; expected {(copperIndex < expectedCopper.Count ? expectedCopper[copperIndex].ToString() : "no further copper")}");
                    copperIndex++;
                    if (previousBody == PhysicalStackupLayerKind.Copper) errors.Add($"{subject} is copper with no dielectric before it");
                    if (layer.CopperRole is null) errors.Add($"{subject} states no copper role");
                    else if (layer.CopperRole == LayerRole.Signal && layer.PlaneNetName is not null) errors.Add($"{subject} is a signal layer but names plane net '{layer.PlaneNetName}'");
                    else if (layer.CopperRole != LayerRole.Signal && string.IsNullOrWhiteSpace(layer.PlaneNetName)) errors.Add($"{subject} is a {layer.CopperRole} plane without a net");
                    if (!(thickness > 0)) errors.Add($"{subject} copper thickness must be positive");
                    name = layer.BoardLayer is { } copper ? LayerNameMap.GetLayerName(copper) : subject;
                    sum += thickness;
                    previousBody = layer.Kind;
                    break;
                case PhysicalStackupLayerKind.DielectricCore or PhysicalStackupLayerKind.DielectricPrepreg:
                    type = StackupItemType.Dielectric;
                    typeName = layer.Kind == PhysicalStackupLayerKind.DielectricCore ? "core" : "prepreg";
                    // Also refuses a dielectric at the very top or straight after another
                    // dielectric, since previousBody is then null or a dielectric kind.
                    if (previousBody != PhysicalStackupLayerKind.Copper) errors.Add($"{subject} is a dielectric that does not follow a copper layer");
                    if (layer.BoardLayer is not null || layer.CopperRole is not null || layer.PlaneNetName is not null) errors.Add($"{subject} is a dielectric but names a board layer, role or net");
                    if (!(thickness > 0)) errors.Add($"{subject} dielectric thickness must be positive");
                    name = $"dielectric {++dielectricNumber}";
                    sum += thickness;
                    previousBody = layer.Kind;
                    break;
                default:
                    (type, var front, var back, string frontName, string backName) = layer.Kind switch
                    {
                        PhysicalStackupLayerKind.SolderMask => (StackupItemType.SolderMask, LayerId.FMask, LayerId.BMask, "Top Solder Mask", "Bottom Solder Mask"),
                        PhysicalStackupLayerKind.SolderPaste => (StackupItemType.SolderPaste, LayerId.FPaste, LayerId.BPaste, "Top Solder Paste", "Bottom Solder Paste"),
                        _ => (StackupItemType.SilkScreen, LayerId.FSilkS, LayerId.BSilkS, "Top Silk Screen", "Bottom Silk Screen"),
                    };
                    if (layer.BoardLayer != front && layer.BoardLayer != back) errors.Add($"{subject} must name {front} or {back}");
                    bool onFront = layer.BoardLayer == front;
                    // A front-side row is allowed only before the first copper row and a back-side
                    // row only after it; a top mask placed after F.Cu, for example, fails here.
                    if (onFront != (copperIndex == 0)) errors.Add($"{subject} sits on the wrong side of the copper");
                    if (layer.CopperRole is not null || layer.PlaneNetName is not null) errors.Add($"{subject} is not copper but names a role or net");
                    typeName = onFront ? frontName : backName;
                    name = layer.BoardLayer is { } own ? LayerNameMap.GetLayerName(own) : subject;
                    break;
            }
            // Copper and outer rows are named after their board layer, so naming one layer twice
            // is caught here; dielectrics are numbered and cannot clash with each other.
            if (!names.Add(name)) errors.Add($"{subject} repeats layer '{name}'");
            // Paste and silk rows carry no thickness in the resolved row, although their declared
            // thickness was still checked above.
            bool measured = type is StackupItemType.Copper or StackupItemType.Dielectric or StackupItemType.SolderMask;
            rows.Add(new ResolvedPhysicalStackupRow(index, layer.Kind, name, layer.BoardLayer, type, typeName,
                measured ? thickness : null, layer.ThicknessLocked, layer.Material, layer.EpsilonR, layer.LossTangent, layer.Color,
                layer.Kind == PhysicalStackupLayerKind.Copper ? layer.CopperRole : null, layer.PlaneNetName));
        }
        // Catches copper missing at the end; extra copper has already been reported row by row.
        if (copperIndex != expectedCopper.Count) errors.Add($"the stack holds {copperIndex} copper layer(s); the spec asks for {copperLayerCount}");
        long boardThickness = Nm(contract.BoardThicknessMm);
        // Compared only when everything else passed, and compared exactly. For example, 0.035 +
        // 1.53 + 0.035 mm gives 35000 + 1530000 + 35000 = 1600000 nm, which matches a 1.6 mm
        // board, while any 1 nm difference fails.
        if (errors.Count == 0 && sum != boardThickness)
            errors.Add($"copper and dielectric rows add up to {sum / 1e6:0.######} mm, the finished thickness is {contract.BoardThicknessMm} mm");
        if (errors.Count > 0) return new(null, errors);

        return new(new ResolvedPhysicalStackupContract(
            Convert.ToHexString(SHA256.HashData(CanonicalDesignJson.SerializeToUtf8Bytes(contract))).ToLowerInvariant(),
            boardThickness, contract.CopperFinish!.Trim(), contract.DielectricConstraints, contract.EdgeConnectorConstraint,
            contract.EdgePlating, rows), errors);
    }

    /// <summary>
    /// Converts millimetres to whole nanometres, rounding halves away from zero: 0.0175 mm becomes
    /// 17500 nm, and 0.0000005 mm becomes 1 nm.
    /// </summary>
    private static long Nm(double millimetres) => (long)Math.Round(millimetres * 1_000_000d, MidpointRounding.AwayFromZero);
}
