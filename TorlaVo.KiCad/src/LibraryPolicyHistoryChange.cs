namespace TorlaVo.KiCad;

/// <summary>One policy rule whose displayed value or mode differs between two policy versions.</summary>
public sealed record LibraryPolicyHistoryChange(string Rule, string BeforeValue, string BeforeMode, string AfterValue, string AfterMode);
