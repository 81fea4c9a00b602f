/*
 * Value type holding an organization version and a project version as two longs, with value
 * equality and tuple-style deconstruction.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public readonly record struct LibraryPolicyVersions
{
    /// <summary>
    /// Tells System.Text.Json to deserialize through this constructor, binding each parameter to
    /// the property of the same name.
    /// </summary>
    [JsonConstructor]
    public LibraryPolicyVersions(long OrganizationVersion, long ProjectVersion)
    {
        this.OrganizationVersion = OrganizationVersion;
        this.ProjectVersion = ProjectVersion;
    }

    public long OrganizationVersion { get; init; }
    public long ProjectVersion { get; init; }

    public void Deconstruct(out long OrganizationVersion, out long ProjectVersion)
    {
        OrganizationVersion = this.OrganizationVersion;
        ProjectVersion = this.ProjectVersion;
    }
}
