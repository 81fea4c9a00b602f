namespace TorlaVo.KiCad.Core.Checklists;

public sealed partial class ChecklistValidationException
{
    /// <summary>
    /// A single problem, as the store reports refused saves and sources.
    /// </summary>
    public ChecklistValidationException(string error)
        : this([error])
    {
    }
}
