/*
 * Reads electrical receipts from a snapshot's authoritative inputs, then replaces each receipt's
 * parts with the part definitions' identities when a definition input exists.
 */
using System.Text;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public static class SpecificationElectricalReader
{
    public const string SchemaId = "torlavo.specification.electrical-receipt.v1";

    public static IReadOnlyList<SpecificationElectricalReceipt> Read(SpecificationSnapshot snapshot)
    {
        IReadOnlyList<SpecificationElectricalReceipt> receipts = ReadOriginal(snapshot);
        // Prefix matching is ordinal, so case must match exactly; with no definition input the
        // receipts come back as deserialized.
        if (!snapshot.Root.AuthoritativeInputs.Any(input => input.Artifact.RelativePath.StartsWith(
                "inputs/electrical/definition-", StringComparison.Ordinal)))
        {
            return receipts;
        }
        // Duplicate part ids make ToDictionary throw, and a receipt part without a definition
        // makes the indexer throw.
        var parts = SpecificationPartDefinitions.Read(snapshot)
            .ToDictionary(part => part.Identity.PartId, part => part.Identity);
        return receipts.Select(receipt => receipt with
        {
            Parts = receipt.Parts.Select(part => parts[part.PartId]).ToArray()
        }).ToArray();
    }

    public static IReadOnlyList<SpecificationElectricalReceipt> ReadOriginal(SpecificationSnapshot snapshot)
    {
        IReadOnlyDictionary<string, byte[]> files = snapshot.ExportFiles();
        // Order follows AuthoritativeInputs, and each matched path must be among the exported
        // files.
        return snapshot.Root.AuthoritativeInputs
            .Where(input => input.Artifact.RelativePath.StartsWith("inputs/electrical/receipt-", StringComparison.Ordinal))
            .Select(input => CanonicalDesignJson.Deserialize<SpecificationElectricalReceipt>(
                Encoding.UTF8.GetString(files[input.Artifact.RelativePath])))
            .ToArray();
    }
}
