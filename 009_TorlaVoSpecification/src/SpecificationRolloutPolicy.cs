/*
 * Reads the installation stage through a supplied delegate and turns it into permission flags, a
 * readable description and a guard that throws. The delegate runs again on every Stage access, so
 * a changed environment variable takes effect without a new policy. ForStage fixes the value
 * instead.
 */
namespace TorlaVo.Specification;

/// <summary>Explicit per-installation product stages.</summary>
public sealed class SpecificationRolloutPolicy
{
    public const string EnvironmentVariable = "TORLAVO_SPECIFICATION_STAGE";

    private readonly Func<string?> readStage;

    public SpecificationRolloutPolicy(Func<string?> readStage)
    {
        this.readStage = readStage;
    }

    public static SpecificationRolloutPolicy FromEnvironment() =>
        new(() => Environment.GetEnvironmentVariable(EnvironmentVariable));

    public static SpecificationRolloutPolicy ForStage(
        SpecificationRolloutStage stage) => new(() => stage.ToString());

    public SpecificationRolloutStage Stage => Parse(this.readStage());

    /// <summary>
    /// These flags rely on the declared order of the stage enum, and each one parses the stage
    /// again.
    /// </summary>
    public bool CanEdit => Stage >= SpecificationRolloutStage.Authoring;

    public bool CanFreeze => Stage >= SpecificationRolloutStage.Freezing;

    public bool CanGenerate =>
        Stage >= SpecificationRolloutStage.Generation;

    public string Description => Stage switch
    {
        SpecificationRolloutStage.Authoring =>
            "Specification editing is enabled. New freezes and generation are not enabled on this installation.",
        SpecificationRolloutStage.Freezing =>
            "Specification editing and freezing are enabled. Generation is not enabled on this installation.",
        SpecificationRolloutStage.Generation =>
            "Specification editing, freezing and generation are enabled. Project permissions and design readiness still apply.",
        _ => "Specifications are read-only on this installation. Saved versions and exports remain available."
    };

    public void Require(SpecificationRolloutStage minimum)
    {
        // The message is the current stage's description, so it says what is enabled, not what was
        // required.
        if (Stage < minimum) throw new InvalidOperationException(Description);
    }

    /// <summary>
    /// Trimming and lowercasing let " FREEZING " parse to Freezing. Null, empty or unknown text
    /// becomes ReadOnly. ForStage depends on this because an enum's ToString gives its member name.
    /// </summary>
    public static SpecificationRolloutStage Parse(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "authoring" => SpecificationRolloutStage.Authoring,
            "freezing" => SpecificationRolloutStage.Freezing,
            "generation" => SpecificationRolloutStage.Generation,
            _ => SpecificationRolloutStage.ReadOnly
        };
}
