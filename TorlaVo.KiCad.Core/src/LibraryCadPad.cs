/*
 * Immutable record of one pad; record equality compares the Layers list by reference, not by its
 * contents.
 */
using System.Collections.Generic;

namespace TorlaVo.KiCad.Core;

public sealed record LibraryCadPad(
    int Index,
    string Number,
    string Type,
    string Shape,
    LibraryCadPoint Position,
    decimal Rotation,
    decimal Width,
    decimal Height,
    IReadOnlyList<string> Layers);
