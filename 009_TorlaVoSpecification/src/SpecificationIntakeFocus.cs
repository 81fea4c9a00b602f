namespace TorlaVo.Specification;

/// <summary>
/// One traced CAD pin a conversation discusses: the trace projection version, the hash of the
/// imported source set it was traced in, the root source, the placed instance, its observation key
/// and the pin number.
/// </summary>
public sealed record SpecificationCadTraceFocus(
    string ProjectionVersion,
    string SourceSetHash,
    string RootSource,
    string InstanceId,
    string ObservationKey,
    string PinNumber);

/// <summary>
/// A saved source page reading a conversation discusses, by the content hash of the retained
/// reading, with the research finding on that page to discuss along with it.
/// </summary>
public sealed record SpecificationDocumentFocus(string ReadingHash, SpecificationResearchFocus? Research = null);

/// <summary>
/// One finding of captured research to discuss with its source page: the quoted text and where it
/// starts on the page it was read from.
/// </summary>
public sealed record SpecificationResearchFocus(int Start, string Quote, string Relationship, string Interpretation, IReadOnlyList<string> Conditions);
