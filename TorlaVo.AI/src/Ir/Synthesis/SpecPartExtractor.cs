/*
 * Turns a spec's additional requirements into a synthesis plan of parts, nets, rails, block
 * requests and decoupling-owner assignments. Each requirement is routed by its Type and, for
 * directives, by the first whitespace-separated token of its Description. Decoupling-owner
 * relationships are validated and collected separately, and each capacitor may have only one. Any
 * malformed requirement throws InvalidDataException, which aborts the whole extraction, so no
 * partial plan is ever returned.
 */
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// Extracts laydown IR parts from a <see cref="DesignSpec"/>'s requirement list.
/// Pure deterministic mapping — no inference, no schematic IR access, no library I/O.
/// </summary>
public static class SpecPartExtractor
{
    /// <summary>
    /// Reserved keyword for functional block directives in requirement descriptions.
    /// </summary>
    private const string BlockDirectiveKeyword = "BLOCK";

    /// <summary>
    /// Parses every directive-bearing requirement in <paramref name="spec"/> and returns
    /// a deterministic synthesis plan. Pure mapping — no schematic IR access.
    /// </summary>
    /// <param name="spec">Generated design specification to extract from.</param>
    /// <returns>Extraction result containing parts, nets, rails, decoupling owners, and/or functional block requests.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="spec"/> is null.</exception>
    /// <exception cref="InvalidDataException">A matched directive is malformed.</exception>
    public static SpecExtraction Extract(DesignSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        List<SynthesisPart> parts = new();
        List<SynthesisNet> nets = new();
        List<SynthesisRail> rails = new();
        List<SynthesisBlockRequest> blocks = new();
        List<SynthesisDecouplingOwnerAssignment> decouplingOwners = new();
        // Holds capacitor RefDes values after trimming, compared ordinally, so "C1" and "c1" count
        // as different capacitors.
        HashSet<string> decouplingOwnerCapacitors = new(StringComparer.Ordinal);
        foreach (Requirement req in spec.AdditionalRequirements)
        {
            // Together with the Type check below, this ties the "relationship" Type and the
            // payload to each other: neither may appear without the other.
            if (string.Equals(req.Type, "relationship", StringComparison.Ordinal) &&
                req.DecouplingOwner is null)
            {
                throw new InvalidDataException(
                    $"Relationship requirement '{req.Id}' requires a typed relationship payload.");
            }

            if (req.DecouplingOwner is { } relationship)
            {
                if (!string.Equals(req.Type, "relationship", StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        $"Decoupling-owner requirement '{req.Id}' must have Type 'relationship'.");
                }

                if (string.IsNullOrWhiteSpace(req.Id) || req.Description is null ||
                    string.IsNullOrWhiteSpace(req.Type) ||
                    string.IsNullOrWhiteSpace(req.Status) || string.IsNullOrWhiteSpace(req.Source))
                {
                    throw new InvalidDataException(
                        "Decoupling-owner provenance requires a Description and non-empty Id, Type, Status, and Source values.");
                }

                // Trimming happens before the empty check, so a whitespace-only RefDes is rejected
                // and " C3 " is stored as "C3".
                string capacitorRefDes = relationship.CapacitorRefDes?.Trim() ?? string.Empty;
                string ownerRefDes = relationship.OwnerRefDes?.Trim() ?? string.Empty;
                if (capacitorRefDes.Length == 0 || ownerRefDes.Length == 0)
                {
                    throw new InvalidDataException(
                        $"Decoupling-owner requirement '{req.Id}' requires non-empty capacitor and owner RefDes values.");
                }

                // Add returns false for a capacitor already seen, so two requirements for "C3"
                // throw here instead of one silently replacing the other.
                if (!decouplingOwnerCapacitors.Add(capacitorRefDes))
                {
                    throw new InvalidDataException(
                        $"Duplicate decoupling-owner relationship for capacitor '{capacitorRefDes}'.");
                }

                decouplingOwners.Add(new SynthesisDecouplingOwnerAssignment(
                    capacitorRefDes,
                    new DecouplingOwnerBinding(
                        ownerRefDes,
                        new RequirementProvenance(
                            req.Id,
                            req.Description,
                            req.Type,
                            req.Status,
                            req.Source))));
                // Skips directive parsing, so a relationship's Description is kept only as
                // provenance and is never tokenized.
                continue;
            }

            // A null separator array splits on any whitespace, and RemoveEmptyEntries collapses
            // runs of it, so "NET  VCC   U1.3" yields three tokens.
            string[] t = req.Description.Split(
                (char[]?)null,
                StringSplitOptions.RemoveEmptyEntries);
            // There is no default case, so requirements whose Type is not "functional" or
            // "interface" are ignored.
            switch (req.Type)
            {
                // This guarded case must come before the plain "functional" case, because every
                // functional requirement that is not a BLOCK must be a PART.
                case "functional" when
                    t.Length != 0 && t[0].Equals(BlockDirectiveKeyword, StringComparison.Ordinal):
                    blocks.Add(ParseBlock(t, req.Description));
                    break;

                case "functional":
                    // A PART needs exactly five tokens: the keyword plus four fields, passed to
                    // SynthesisPart in the order they appear.
                    if (t.Length != 5 || !t[0].Equals("PART", StringComparison.Ordinal))
                        throw new InvalidDataException(
                            $"Malformed PART directive: '{req.Description}'");
                    parts.Add(new SynthesisPart(t[1], t[2], t[3], t[4]));
                    break;

                // A RAIL needs exactly three tokens, and its third token must be one of
                // SynthesisRail.Kinds.
                case "interface" when
                    t.Length != 0 && t[0].Equals("RAIL", StringComparison.Ordinal):
                    if (t.Length != 3 || !SynthesisRail.Kinds.Contains(t[2]))
                        throw new InvalidDataException(
                            $"Malformed RAIL directive: '{req.Description}'");
                    rails.Add(new SynthesisRail(t[1], t[2]));
                    break;

                case "interface":
                    // A NET needs the keyword, a name and at least one pin, so "NET VCC U1.3 C1.1"
                    // gives net VCC with pins (U1, 3) and (C1, 1).
                    if (t.Length < 3 || !t[0].Equals("NET", StringComparison.Ordinal))
                        throw new InvalidDataException(
                            $"Malformed NET directive: '{req.Description}'");
                    nets.Add(new SynthesisNet(t[1], t.Skip(2).Select(ParsePin).ToList()));
                    break;
            }
        }

        // Only the decoupling assignments are reordered, by capacitor and then by owner. Because
        // each capacitor is unique, ThenBy never breaks a tie. All other lists keep requirement
        // order.
        return new SpecExtraction(
            parts,
            nets,
            blocks,
            decouplingOwners.OrderBy(
                    static assignment => assignment.CapacitorRefDes,
                    StringComparer.Ordinal)
                .ThenBy(
                    static assignment => assignment.Binding.OwnerRefDes,
                    StringComparer.Ordinal)
                .ToList(),
            rails);
    }

    private static SynthesisBlockRequest ParseBlock(string[] t, string description)
    {
        if (t.Length == 3)
            return new SynthesisBlockRequest(t[1], t[2]);

        if (t.Length == 4 && t[3][0] == '@')
            return new SynthesisBlockRequest(t[1], t[2], t[3][1..]);

        throw new InvalidDataException(
            $"Malformed BLOCK directive: '{description}'");
    }

    private static SynthesisPinRef ParsePin(string token)
    {
        // The last dot is used so a RefDes may itself contain dots: "U1.A.3" becomes ("U1.A",
        // "3"). A missing dot (-1), a leading dot (0) and a trailing dot are all rejected.
        int i = token.LastIndexOf('.');
        if (i <= 0 || i == token.Length - 1)
            throw new InvalidDataException(
                $"Malformed pin ref (expected refdes.pin): '{token}'");
        return new SynthesisPinRef(token[..i], token[(i + 1)..]);
    }
}
