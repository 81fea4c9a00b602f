/*
 * Holds one source's name, fixed at construction, and an editable project path whose changes go
 * through the base Set helper.
 */
namespace TorlaVo.Specification;

public sealed class SpecificationCadTrackingRow : SpecificationViewForm
{
    private string _projectPath;

    public SpecificationCadTrackingRow(string sourceName, string path)
    {
        SourceName = sourceName;
        _projectPath = path;
    }

    public string SourceName { get; }

    public string ProjectPath
    {
        get => _projectPath;

        set => Set(ref _projectPath, value);
    }
}
