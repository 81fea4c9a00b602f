/*
 * Parses KiCad netlist text into S-expressions and builds a lookup from each (component reference,
 * pin) pair to the name of its net. The nets list is looked up either directly under the root or
 * under an export list.
 */
namespace TorlaVo.Core.IO;

public static class KicadNetlistReader
{
    public static IReadOnlyDictionary<(string Ref, string Pin), string> ReadPinNets(string netlistText)
    {
        ArgumentNullException.ThrowIfNull(netlistText);
        SExprNode root = SExprParser.Parse(netlistText);
        Dictionary<(string Ref, string Pin), string> result = [];

        SExprNode? netsNode = root.FindChild("nets") ?? root.FindChild("export")?.FindChild("nets");
        if (netsNode == null)
            return result;

        foreach (SExprNode net in netsNode.FindChildren("net"))
        {
            string netName = FirstAtom(net.FindChild("name")) ?? string.Empty;
            foreach (SExprNode node in net.FindChildren("node"))
            {
                string? reference = FirstAtom(node.FindChild("ref"));
                string? pin = FirstAtom(node.FindChild("pin"));
                if (reference == null || pin == null)
                    continue;

                // If a pin appears under several nets, it keeps the last net's name, because later
                // entries overwrite earlier ones.
                result[(reference, pin)] = netName;
            }
        }

        return result;
    }

    private static string? FirstAtom(SExprNode? list)
    {
        if (list == null)
            return null;
        // Starts at index 1, so the list's head keyword is skipped and only the first plain atom
        // after it is returned.
        for (int i = 1; i < list.Children.Count; i++)
        {
            if (!list.Children[i].IsList)
                return list.Children[i].Value;
        }

        return null;
    }
}
