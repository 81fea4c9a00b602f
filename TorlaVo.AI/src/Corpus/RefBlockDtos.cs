namespace TorlaVo.AI.Corpus;

/// <summary>The corpus API's answer to a block search: how the match was made and the hits.</summary>
public sealed class RefBlockSearchResponse
{
    public string? MatchTier { get; init; }
    public IReadOnlyList<RefBlockHitDto> Hits { get; init; } = [];
}

/// <summary>One search hit: the block's public id and title, the extraction confidence and review status, and its anchor parts.</summary>
public sealed class RefBlockHitDto
{
    public string? BlockPublicId { get; init; }
    public string? Title { get; init; }
    public double Confidence { get; init; }
    public string? ReviewStatus { get; init; }
    public IReadOnlyList<string> AnchorMpns { get; init; } = [];
}

/// <summary>One reference block as the corpus API returns it: where it comes from, its ports and its parts.</summary>
public sealed class RefBlockDetail
{
    public string? BlockPublicId { get; init; }
    public string? Title { get; init; }
    public RefBlockDesignDto Design { get; init; } = new();
    public IReadOnlyList<string> AnchorMpns { get; init; } = [];
    public IReadOnlyList<string> Capabilities { get; init; } = [];
    public IReadOnlyList<RefBlockPortDto> Ports { get; init; } = [];
    public IReadOnlyList<RefBlockMemberDto> Members { get; init; } = [];
    public double Confidence { get; init; }
    public string? ReviewStatus { get; init; }
}

/// <summary>The published design a reference block was extracted from.</summary>
public sealed class RefBlockDesignDto
{
    public string? PublicId { get; init; }
    public string? Title { get; init; }
    public string? Vendor { get; init; }
}

/// <summary>One port of a reference block: name, direction, the role of its net and its voltage when known.</summary>
public sealed class RefBlockPortDto
{
    public string? Name { get; init; }
    public string? Direction { get; init; }
    public string? NetRole { get; init; }
    public double? VoltageV { get; init; }
}

/// <summary>One part of a reference block: designator, part number (and its base), value, and whether it is an anchor or not fitted.</summary>
public sealed class RefBlockMemberDto
{
    public string? RefDes { get; init; }
    public string? Mpn { get; init; }
    public string? BaseMpn { get; init; }
    public string? Value { get; init; }
    public bool IsAnchor { get; init; }
    public bool IsDnp { get; init; }
}
