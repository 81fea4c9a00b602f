namespace TorlaVo.Core.Power;

/// <summary>
/// A current taken from a part's datasheet, in amperes, with a note saying what kind of figure it
/// is (for example a maximum continuous rating rather than a typical value).
/// </summary>
public sealed record DatasheetCurrentReading(double Amps, string Note);
