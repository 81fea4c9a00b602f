namespace TorlaVo.KiCad.Core;

/// <summary>
/// The KiCad editor a session talks to; the value is sent to KiCad as the document type.
/// </summary>
public enum EditorKind
{
    Schematic = 1,
    Pcb = 3
}
