/*
 * Immutable records carry a decoupling redraw's outcome: the applied edit, changed schematic
 * items, a summary, problem texts, and structured issues.
 */
using TorlaVo.Core.Editing;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Repair
{
    public sealed record DecouplingRedrawResult(
        IEditCommand Applied,
        IReadOnlyList<SchematicItem> Changed,
        string Summary,
        IReadOnlyList<string> Problems)
    {
        /// <summary>
        /// Defaults to an empty array, so results built without this init still expose a non-null
        /// list.
        /// </summary>
        public IReadOnlyList<RedrawIssue> Issues { get; init; } =
            Array.Empty<RedrawIssue>();
    }

    public sealed record RedrawIssue(
        RedrawAbstainKind Kind,
        string Assignment,
        IReadOnlyList<string> Caps,
        string Text);
}
