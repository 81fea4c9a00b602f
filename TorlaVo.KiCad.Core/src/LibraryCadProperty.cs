/*
 * Immutable name and value pair; record equality compares both strings case-sensitively.
 */
namespace TorlaVo.KiCad.Core;

public sealed record LibraryCadProperty(string Name, string Value);
