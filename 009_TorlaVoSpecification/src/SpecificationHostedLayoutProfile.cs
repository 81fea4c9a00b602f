namespace TorlaVo.Specification;

/// <summary>
/// The reviewed model a hosted layout exchange runs on: the provider and model, and the identity
/// "provider/model" that each request names.
/// </summary>
public sealed record SpecificationHostedLayoutProfile(string Provider, string Model)
{
    public string Identity => Provider + "/" + Model;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Provider) || Provider.Length > 100 || Provider.Contains('/') ||
            string.IsNullOrWhiteSpace(Model) || Model.Length > 200)
            throw new InvalidDataException("The hosted layout model profile is incomplete.");
    }
}
