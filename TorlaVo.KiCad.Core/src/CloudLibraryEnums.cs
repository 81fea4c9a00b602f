namespace TorlaVo.KiCad.Core;

/// <summary>
/// Who owns a library component or label: the signed-in account or its organization.
/// </summary>
public enum CloudLibraryOwnerScope
{
    Personal,
    Organization
}

/// <summary>
/// The kind of a scoped component label.
/// </summary>
public enum CloudComponentLabelKind
{
    Tag,
    Category,
    Package
}

/// <summary>
/// Where browsed project files come from: the Git repository, a published release or a saved
/// draft.
/// </summary>
public enum CloudProjectFileSourceKind
{
    Repository,
    Release,
    Draft
}

/// <summary>
/// Transfer state of one asset phase (symbol, footprint, 3D model) of a native part. Unknown is
/// the zero value; summaries default each phase to Absent themselves.
/// </summary>
public enum TransportPhaseState
{
    Unknown,
    Absent,
    Pending,
    Ready,
    Failed
}
