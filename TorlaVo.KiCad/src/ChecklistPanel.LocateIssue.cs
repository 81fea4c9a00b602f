using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core.Checklists;

namespace TorlaVo.KiCad;

/// <summary>The native KiCad PCB check library and evidence viewer.</summary>
public sealed partial class ChecklistPanel : UserControl
{
    private sealed record LocateIssue(string CheckId, int Index, CheckEvidence Evidence);
}
