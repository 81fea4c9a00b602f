namespace TorlaVo.AI.Vision;

/// <summary>The exemplar corpus manifest: one entry per bad/good case.</summary>
public sealed record ExemplarManifest(IReadOnlyList<ExemplarEntry> Entries);

/// <summary>
/// One case of the corpus: its id, its role (<see cref="ExemplarRoles"/>), what the bad render
/// shows, and whether its good render is still to come.
/// </summary>
public sealed record ExemplarEntry(string Id, string Role, string? Description = null, bool GoodPending = false);

/// <summary>One embedded render: the case id, the variant (<see cref="ExemplarVariants"/>) and the PNG bytes.</summary>
public sealed record ExemplarImage(string Id, string Variant, byte[] Content);

/// <summary>An exemplar case with its bad render and, unless pending, its good render.</summary>
public sealed record ExemplarPair(ExemplarEntry Entry, byte[] Bad, byte[]? Good);
