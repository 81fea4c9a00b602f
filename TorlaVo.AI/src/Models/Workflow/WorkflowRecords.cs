using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models.Workflow;

/// <summary>A decision recorded during requirements intake, with its rationale.</summary>
public sealed class Decision
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Topic { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Rationale { get; set; } = string.Empty;
}

/// <summary>A question left open for the user, with the choices offered (if any).</summary>
public sealed class OpenQuestion
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Question { get; set; } = string.Empty;
    public List<string> Options { get; set; } = new();
}

/// <summary>A finding a stage verifier raised; an unresolved "Error" finding blocks the stage.</summary>
public sealed class ReviewFinding
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Stage { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsResolved { get; set; }
}

/// <summary>One additional requirement of a design spec: a typed row ("functional", "interface",
/// "constraint", "relationship", ...) with its text, review status and where it came from.</summary>
public sealed class Requirement
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Status { get; set; } = "draft";
    public string Source { get; set; } = "user";
    /// <summary>The typed payload of a "relationship" row: which part a decoupling capacitor serves.</summary>
    public DecouplingOwnerRelationship? DecouplingOwner { get; set; }
}

/// <summary>A source document a mechanical contract's values were transcribed from.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MechanicalEvidence
{
    public string Id { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>A source document a physical stackup contract's values were transcribed from.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class PhysicalStackupEvidence
{
    public string Id { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}
