/*
 * Records planned nets on a design. Each net's name is added to the design's net list and written
 * into the pin-to-net map of every part it names, found by reference designator.
 */
namespace TorlaVo.AI.Ir.Synthesis;

public static class NetPlanner
{
    public static void Apply(BoardDesign design, IReadOnlyList<SynthesisNet> nets)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(nets);

        Dictionary<string, DesignPart> partsByRef = design.Parts.ToDictionary(static p => p.RefDes, StringComparer.Ordinal);
        foreach (SynthesisNet net in nets)
        {
            design.Nets.Add(net.Name);
            foreach (SynthesisPinRef pinRef in net.Pins)
            {
                if (!partsByRef.TryGetValue(pinRef.RefDes, out DesignPart? part))
                {
                    throw new System.IO.InvalidDataException($"Net '{net.Name}' references unknown part '{pinRef.RefDes}'.");
                }

                // A later net that names the same pin overwrites the earlier entry. An unknown
                // designator throws, and nets applied before it stay in place.
                part.PinNets[pinRef.Pin] = net.Name;
            }
        }
    }
}
