namespace TorlaVo.KiCad.Core.Checklists;

public sealed partial record CheckExecution
{
    /// <summary>
    /// Known limits of how the check is executed; empty when a checklist file lists none.
    /// </summary>
    public IReadOnlyList<string> Limitations { get; init; } = [];
}
