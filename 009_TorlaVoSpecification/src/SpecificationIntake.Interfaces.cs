/*
 * Declares two asynchronous seams for specification intake: a model that completes an intake
 * request, and a source catalog that is searched by query and read by request, each cancellable.
 */
using global::System.Text;
using global::System.Text.Json;
using TorlaVo.Core.Agent;
using TorlaVo.Core.Progress;

namespace TorlaVo.Specification;

public interface ISpecificationIntakeModel
{
    Task<SpecificationModelResponse> CompleteAsync(SpecificationIntakeRequest request, CancellationToken cancellationToken = default);
}

public interface ISpecificationSourceCatalog
{
    Task<SpecificationSourceCatalogPage> SearchAsync(SpecificationSourceCatalogQuery query, CancellationToken cancellationToken = default);
    Task<SpecificationCatalogSource> ReadAsync(SpecificationSourceCatalogRead request, CancellationToken cancellationToken = default);
}
