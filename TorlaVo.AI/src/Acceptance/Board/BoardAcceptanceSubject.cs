using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Drc;

namespace TorlaVo.AI.Acceptance.Board;

/// <summary>
/// The saved admission board a board gate judges, with the DRC and quality settings it is judged
/// under. Gates read it and never change it.
/// </summary>
public sealed record BoardAcceptanceSubject(
    TorlaVo.Core.Model.Board Board,
    DrcSettings DrcSettings,
    QualitySettings QualitySettings);
