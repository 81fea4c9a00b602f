/*
 * Pairs one pin number with integer pad indexes; equality compares that list by reference.
 */
using System.Collections.Generic;

namespace TorlaVo.KiCad.Core;

public sealed record LibraryCadPinPadMapping(string PinNumber, IReadOnlyList<int> PadIndexes);
