using TorlaVo.Core.DesignQuality.Repair;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Motifs.IcSupply;

/// <summary>注記が decoupling cap について何を言っているか。</summary>
public enum NoteIntent
{
    /// <summary>注記からは決められない。</summary>
    Unestablished,

    /// <summary>cap は近くの IC 自身の bank。</summary>
    LocalBank,

    /// <summary>cap は離れた IC の rail のための bank。</summary>
    RemoteBank,

    /// <summary>注記は cap と関係がない。</summary>
    Unrelated
}

/// <summary>A text near or around a capacitor group: the text, where it sits, and whether the group's frame encloses it.</summary>
public sealed record CandidateNote(string Text, Vector2L At, bool Enclosing);

/// <summary>
/// Capacitors of one IC rail and the notes that may speak about them. The key is "IC|rail".
/// </summary>
public sealed record NoteGroup(
    string Key,
    string IcReference,
    string Rail,
    IReadOnlyList<string> RailNames,
    IReadOnlyList<SchSymbol> Caps,
    IReadOnlyList<CandidateNote> Notes);

/// <summary>
/// What the notes establish about a capacitor group: the intent, the owning part for a bank, the
/// verbatim quote it rests on and why.
/// </summary>
public sealed record NoteDecision(NoteIntent Intent, string? Owner, string Quote, string Reason)
{
    /// <summary>No decision could be made; the reason says why.</summary>
    public static NoteDecision Unestablished(string reason) => new(NoteIntent.Unestablished, null, string.Empty, reason);
}

/// <summary>Reads the notes of a group and decides what they say, with what asking cost.</summary>
public interface INoteIntentInterpreter
{
    (NoteDecision Decision, AiAttempt? Attempt) Interpret(Schematic sheet, NoteGroup group);
}
