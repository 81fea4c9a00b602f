/*
 * Exception that carries mechanical-intent error messages, joining them with "; " into its
 * message, or using a generic message when the list is empty.
 */
namespace TorlaVo.AI.Ir.Synthesis.Mechanical;

public sealed class MechanicalIntentException : Exception
{
    public MechanicalIntentException(IReadOnlyList<string> errors)
        : base(BuildMessage(errors))
    {
        // ToArray copies the errors, so later changes to the caller's list do not show up in
        // Errors.
        Errors = Array.AsReadOnly(errors.ToArray());
    }

    public IReadOnlyList<string> Errors { get; }

    private static string BuildMessage(IReadOnlyList<string> errors)
    {
        // This runs inside the base constructor call, before the body, so a null list raises
        // ArgumentNullException here and not at the copy below.
        ArgumentNullException.ThrowIfNull(errors);
        return errors.Count == 0
            ? "The specification's mechanical intent is invalid."
            : "The specification's mechanical intent is invalid: " + string.Join("; ", errors);
    }
}
