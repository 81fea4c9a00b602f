using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

/// <summary>The saved local source captured for a where-used read, with the label shown for it.</summary>
public sealed record LibraryLocalUsageTarget(LibraryLocalUsageSource Source, LocalComponentUsageTarget SavedSource, string Label);
