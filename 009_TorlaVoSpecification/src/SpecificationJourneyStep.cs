namespace TorlaVo.Specification;

/// <summary>
/// One guided specification step: its two-digit number, title and subtitle, the explanation shown
/// to the user, the prompt suggested to the assistant, and the icon's path geometry.
/// </summary>
public sealed record SpecificationJourneyStep(
    string Number,
    string Title,
    string Subtitle,
    string Explanation,
    string Prompt,
    string IconPath);
