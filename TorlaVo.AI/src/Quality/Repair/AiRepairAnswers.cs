using TorlaVo.Core.DesignQuality.Repair;
using TorlaVo.Core.Editing;

namespace TorlaVo.AI.Quality.Repair;

/// <summary>
/// A repair answer refused: every problem found in it, one reason each (the message joins them).
/// </summary>
public sealed class AiAnswerException : Exception
{
    public AiAnswerException(string problem)
        : this([problem])
    {
    }

    public AiAnswerException(IReadOnlyList<string> problems)
        : base(string.Join("; ", problems))
    {
        Problems = [.. problems];
    }

    public IReadOnlyList<string> Problems { get; }
}

/// <summary>A parsed repair answer: the typed edits and the rationale, or the abstention (then no edits).</summary>
public sealed record AiAnswer(IReadOnlyList<AiEdit> Edits, string? Rationale, string? Abstain);

/// <summary>A parsed decoupling-assignment answer: the assignments and the rationale, or the abstention.</summary>
public sealed record AiAssignAnswer(IReadOnlyList<DecouplingAssignment> Assignments, string? Rationale, string? Abstain);

/// <summary>
/// One edit a repair answer may make (the closed op set): move or rotate a symbol addressed by
/// reference or uuid (offsets in millimetres on the grid, angle in degrees), delete a power symbol
/// or a wire by uuid, or add a wire between two ends through optional points.
/// </summary>
public abstract record AiEdit
{
    private AiEdit()
    {
    }

    public sealed record MoveSymbol(string? Ref, Guid? Uuid, double Dx, double Dy) : AiEdit;

    public sealed record RotateSymbol(string? Ref, Guid? Uuid, int Angle) : AiEdit;

    public sealed record DeletePowerSymbol(Guid Uuid) : AiEdit;

    public sealed record AddWire(WireEnd From, WireEnd To, IReadOnlyList<WireEnd.Point> Via) : AiEdit;

    public sealed record DeleteWire(Guid Uuid) : AiEdit;
}
