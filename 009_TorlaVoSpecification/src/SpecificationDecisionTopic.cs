namespace TorlaVo.Specification;

/// <summary>
/// One principal choice every specification reviews: its key, title and group, the question to
/// agree, the two starting options offered, and whether a decided choice must cite a source.
/// </summary>
public sealed record SpecificationDecisionTopic(
    string Key,
    string Title,
    string Group,
    string Question,
    string FirstOption,
    string SecondOption,
    bool RequiresSource);
