/*
 * For every net touched by a part that is not a power flag, collects the ordinally sorted,
 * de-duplicated set of sheets its pins sit on. It then labels each net: Power if the design lists
 * it as a power net, CrossSheet if it spans more than one sheet, otherwise Local. A net reached
 * only through power-flag parts gets no entry.
 */
namespace TorlaVo.AI.Ir.Hierarchy;

public static class NetScopeClassifier
{
    public static Dictionary<string, NetScope> Classify(BoardDesign design, SheetPartition partition)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(partition);

        var power = new HashSet<string>(design.PowerNets, StringComparer.Ordinal);
        var sheets = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        // Power flags are skipped, so a flag's sheet never counts toward a net's spread.
        foreach (var part in design.Parts.Where(static p => !SheetBuilder.IsPowerFlag(p)))
        {
            var sheet = partition.SheetOf(part.RefDes);
            foreach (var net in part.PinNets.Values)
            {
                // A net seen on U1 (sheet A) and R1 (sheet B) ends as {A, B}, which makes it
                // CrossSheet.
                if (!sheets.TryGetValue(net, out var set))
                    sheets[net] = set = new SortedSet<string>(StringComparer.Ordinal);
                set.Add(sheet);
            }
        }

        var scopes = new Dictionary<string, NetScope>(StringComparer.Ordinal);
        foreach (var (name, set) in sheets)
        {
            // Power is tested first, so a power net on three sheets stays Power.
            var kind = power.Contains(name)
                ? NetKind.Power
                : set.Count > 1
                    ? NetKind.CrossSheet
                    : NetKind.Local;
            scopes[name] = new NetScope(kind, set.ToList());
        }

        return scopes;
    }
}
