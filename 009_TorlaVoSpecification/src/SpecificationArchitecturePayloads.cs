namespace TorlaVo.Specification;

/// <summary>A proposed interface of a block: its electrical descriptor and the signal ports it declares.</summary>
public sealed record SpecificationInterfaceProposal(
    string Direction,
    string SignalType,
    string Domain,
    IReadOnlyList<SpecificationPortProposal> Ports);

/// <summary>A proposed signal between existing ports: its electrical kind and domain and the exact port ids it joins.</summary>
public sealed record SpecificationConnectionProposal(
    string Kind,
    string Domain,
    IReadOnlyList<string> PortIds);
