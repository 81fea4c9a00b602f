/*
 * Answers stub requests from a catalog keyed by a signature derived from each request, and on a
 * miss hands the request to the fallback provider, whose return value and stub are passed through
 * unchanged.
 */
namespace TorlaVo.Simulation;

public sealed class CachedStubProvider : ISpiceStubProvider
{
    private readonly SpiceStubCatalog _catalog;

    public CachedStubProvider(SpiceStubCatalog catalog, ISpiceStubProvider fallback)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        Fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
    }

    public ISpiceStubProvider Fallback { get; }

    public bool TryGetStub(SpiceStubRequest request, out SpiceStub stub)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Lookup is by signature rather than by request, so any requests that map to the same
        // signature receive the same cataloged stub.
        var signature = SpiceStubSignature.For(request);
        if (_catalog.TryGet(signature, out var cached))
        {
            stub = cached;
            return true;
        }

        return Fallback.TryGetStub(request, out stub);
    }
}
