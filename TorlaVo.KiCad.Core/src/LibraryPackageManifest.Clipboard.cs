/*
 * Immutable records, compared by value, describing a symbol pin and a named field; pin position
 * and length are kept as text.
 */
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

public sealed record LibraryClipboardPin(
    int Unit,
    int BodyStyle,
    string Number,
    string Name,
    IReadOnlyList<string> At,
    string Length);

public sealed record LibraryClipboardField(
    string Name,
    string Value,
    bool Visible);
