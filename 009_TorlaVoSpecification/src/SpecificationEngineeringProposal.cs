namespace TorlaVo.Specification;

/// <summary>One field that differs between a saved allocation and a proposed one, as shown for review.</summary>
public sealed record SpecificationEngineeringChange(string Label, string Before, string After);

/// <summary>
/// A proposed power-rail or analog-chain allocation: exactly one of the rail and the chain, and the
/// saved amplifier stages a chain revision removes.
/// </summary>
public sealed record SpecificationEngineeringProposal(
    SpecificationPowerRail? Rail,
    SpecificationAnalogChain? Analog,
    IReadOnlyList<string> RemovedStageIds)
{
    public static bool Supports(string kind) =>
        kind is "add-power-rail" or "revise-power-rail" or "add-analog-chain" or "revise-analog-chain";

    /// <summary>
    /// Checks the proposal for its suggestion and returns what it revises: the saved rail or chain,
    /// or an empty proposal for a new one. The payload matches the kind, its title equals the text,
    /// a revision keeps the saved id and lists exactly the stages it removes.
    /// </summary>
    public SpecificationEngineeringProposal Validate(SpecificationSnapshot snapshot, string kind, string? targetId, string text)
    {
        if (!Supports(kind)) throw new ArgumentException("Propose a power rail or analog signal path.");
        var rail = kind.EndsWith("power-rail", StringComparison.Ordinal);
        if ((Rail is null) == rail || (Analog is null) != rail || RemovedStageIds is null)
            throw new ArgumentException("Carry only the rail or the signal path the suggestion names.");
        var (id, title) = rail ? (Rail!.Id, Rail.Title) : (Analog!.Id, Analog.Title);
        SpecificationIntake.RequireText(text, 240, "Allocation title");
        if (title != text) throw new ArgumentException("Keep the allocation title equal to the suggestion text.");
        var basis = SpecificationEnergyProposal.Basis(snapshot);
        SpecificationEngineeringProposal prior = new(null, null, []);
        if (kind.StartsWith("revise-", StringComparison.Ordinal))
        {
            if (targetId is null || targetId != id) throw new ArgumentException("Keep the revised allocation's identity.");
            prior = rail
                ? new(basis.PowerRails?.SingleOrDefault(item => item.Id == targetId) ?? throw new ArgumentException("Revise an exact saved power rail."), null, [])
                : new(null, basis.AnalogChains?.SingleOrDefault(item => item.Id == targetId) ?? throw new ArgumentException("Revise an exact saved signal path."), []);
        }
        else if (targetId is not null)
            throw new ArgumentException("A new allocation has no target.");
        var removed = (prior.Analog?.Stages ?? []).Select(stage => stage.Id).Except((Analog?.Stages ?? []).Select(stage => stage.Id), StringComparer.Ordinal);
        if (!removed.Order(StringComparer.Ordinal).SequenceEqual(RemovedStageIds.Order(StringComparer.Ordinal), StringComparer.Ordinal))
            throw new ArgumentException("List every removed amplifier of the saved signal path, and only those.");
        Apply(basis, prior, kind, "review").Validate(snapshot.Root);
        return prior;
    }

    /// <summary>
    /// The design views with this allocation applied: a revision replaces the saved rail or chain in
    /// place, a new one is appended under an id derived from the edit key.
    /// </summary>
    public SpecificationDesignViews Apply(SpecificationSnapshot snapshot, SpecificationDesignViews basis, string kind, string? targetId, string text, string key)
    {
        var prior = Validate(snapshot, kind, targetId, text);
        return Apply(basis, prior, kind, key);
    }

    private SpecificationDesignViews Apply(SpecificationDesignViews basis, SpecificationEngineeringProposal prior, string kind, string key)
    {
        static IReadOnlyList<T> Put<T>(IReadOnlyList<T>? items, T? old, T value) where T : class
        {
            var list = (items ?? []).ToList();
            var index = old is null ? -1 : list.IndexOf(old);
            if (index < 0) list.Add(value); else list[index] = value;
            return list;
        }
        if (Rail is not null)
            return basis with { PowerRails = Put(basis.PowerRails, prior.Rail, prior.Rail is null ? Rail with { Id = SpecificationFlowProposal.LocalId("rail", key) } : Rail) };
        return basis with { AnalogChains = Put(basis.AnalogChains, prior.Analog, prior.Analog is null ? Analog! with { Id = SpecificationFlowProposal.LocalId("analog", key) } : Analog!) };
    }
}
