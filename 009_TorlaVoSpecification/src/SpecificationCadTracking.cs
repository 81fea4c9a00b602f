using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>One CAD source name bound to the project path its tracked file is read from.</summary>
public sealed record SpecificationCadSourceBinding(string SourceName, string ProjectPath);

/// <summary>
/// The mapping of retained CAD sources to project files on a tracked branch, saved as a
/// preparation artifact. A blank branch (v2 only) follows the branch the project has checked out.
/// </summary>
public sealed record SpecificationCadTracking(
    string Schema,
    string SchemaVersion,
    string Branch,
    IReadOnlyList<SpecificationCadSourceBinding> Bindings)
{
    private const string DomainId = "specification-cad-tracking", CurrentSchema = "torlavo.specification.cad-tracking";

    /// <summary>An empty mapping with no branch.</summary>
    public static SpecificationCadTracking Create() => new(CurrentSchema, "v1", "", []);

    /// <summary>The saved mapping of a snapshot, or null when none was saved.</summary>
    public static SpecificationCadTracking? Read(SpecificationSnapshot snapshot)
    {
        var saved = SpecificationPreparationArtifacts.Read<SpecificationCadTracking>(snapshot, DomainId);
        if (saved is not null && (saved.Schema != CurrentSchema || saved.SchemaVersion is not ("v1" or "v2") || saved.Bindings is null))
            throw new InvalidDataException("Unsupported CAD tracking document.");
        return saved;
    }

    /// <summary>
    /// Checks a mapping before saving: a known version, a branch name Git accepts (required by v1
    /// once sources are bound), and one project path per distinct source name.
    /// </summary>
    public void ValidateEdit(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (Schema != CurrentSchema || SchemaVersion is not ("v1" or "v2") || Bindings is null || Branch is null)
            throw new ArgumentException("Unsupported CAD tracking document.");
        if (SchemaVersion == "v1" && Bindings.Count != 0 && string.IsNullOrWhiteSpace(Branch))
            throw new ArgumentException("Choose the branch the CAD sources are tracked on.");
        if (Branch.StartsWith('-') || Branch.Contains("..", StringComparison.Ordinal) || Branch.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || "~^:?*[\\".Contains(c)))
            throw new ArgumentException("Enter a valid Git branch name for the CAD sources.");
        if (Bindings.Select(binding => binding?.SourceName).Distinct(StringComparer.Ordinal).Count() != Bindings.Count)
            throw new ArgumentException("Map each CAD source at most once.");
        foreach (var binding in Bindings)
        {
            if (string.IsNullOrWhiteSpace(binding.SourceName) || string.IsNullOrWhiteSpace(binding.ProjectPath))
                throw new ArgumentException("Map each CAD source to a project file path.");
        }
    }

    /// <summary>The canonical bytes saved as the CAD tracking artifact.</summary>
    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);
}
