/*
 * Gathers the fixed identity values for the detached fabrication documentation profile: its
 * profile and evaluator IDs, their versions and the canonical drawing version. It also holds the
 * rule that names the document file and two ordered read-only lists, one of source note layers and
 * one of check IDs. Its only work is building those two lists when the type is initialized.
 */
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Ir.Production;

internal static class DetachedFabricationDocumentationV1
{
    internal const string ProfileId = "torlavo.ai.detached-fabrication-documentation";
    internal const int ProfileVersion = 1;
    internal const string EvaluatorId = "torlavo.detached-fabrication-documentation-evaluator";
    internal const string EvaluatorVersion = "v1";
    internal const int CanonicalDrawingVersion = 1;
    internal const string SourceAndPolicyCheck = "source-and-policy";
    internal const string FileCensusCheck = "file-census";
    internal const string SourceNoteCensusCheck = "source-note-census";
    internal const string SourceMetadataCensusCheck = "source-metadata-census";
    internal const string SourceDimensionCensusCheck = "source-dimension-census";
    internal const string CanonicalSvgCheck = "canonical-svg";
    internal const string DisplayedNoteAndMetadataContentCheck = "displayed-note-and-metadata-content";
    internal const string DimensionGeometryAndDisplayCheck = "dimension-geometry-and-display";
    internal const string DocumentSourceCrossOutputCheck = "document-source-cross-output";

    /// <summary>
    /// The suffix is appended with no separator of its own, so the prefix "board" gives
    /// "board-fabrication.svg".
    /// </summary>
    internal static string GetDocumentPath(string prefix) => prefix + "-fabrication.svg";

    /// <summary>
    /// Layers 33 and 35 are sorted by their numeric value, so the order holds even if the literals
    /// are reordered, and Array.AsReadOnly stops callers from changing the array.
    /// </summary>
    internal static readonly IReadOnlyList<LayerId> SourceNoteLayers = Array.AsReadOnly([
        .. new[] { (LayerId)33, (LayerId)35 }.OrderBy(layer => (int)layer),
    ]);

    /// <summary>
    /// The nine check IDs keep this fixed order and reuse the constants above, so changing a
    /// constant's value also changes its entry here.
    /// </summary>
    internal static readonly IReadOnlyList<string> CheckIds = Array.AsReadOnly([
        SourceAndPolicyCheck,
        FileCensusCheck,
        SourceNoteCensusCheck,
        SourceMetadataCensusCheck,
        SourceDimensionCensusCheck,
        CanonicalSvgCheck,
        DisplayedNoteAndMetadataContentCheck,
        DimensionGeometryAndDisplayCheck,
        DocumentSourceCrossOutputCheck,
    ]);
}
