/*
 * Records which sheet each part reference sits on; Assign overwrites any earlier sheet, and
 * SheetNames is a separate list that Assign does not fill.
 */
namespace TorlaVo.AI.Ir.Hierarchy;

/// <summary>
/// Which sheet a placed part lives on (change_sheet.md §1A.4).
/// </summary>
public sealed class SheetPartition
{
    private readonly Dictionary<string, string> _partToSheet = new(StringComparer.Ordinal);

    public List<string> SheetNames { get; } = [];

    public void Assign(string refDes, string sheet)
    {
        _partToSheet[refDes] = sheet;
    }

    /// <summary>
    /// Throws KeyNotFoundException for a part never assigned.
    /// </summary>
    public string SheetOf(string refDes)
    {
        return _partToSheet[refDes];
    }

    public IEnumerable<string> PartsOn(string sheet)
    {
        foreach (var (part, target) in _partToSheet)
        {
            if (target == sheet)
            {
                yield return part;
            }
        }
    }
}
