/*
 * Value-compared record pairing a corpus part ID with an exact manufacturer and ordering code.
 */
namespace TorlaVo.KiCad.Core;

public sealed record LibraryLifecycleBindingCandidate(
    Guid CorpusPartPublicId,
    string CorpusManufacturerSlug,
    string ExactManufacturer,
    string ExactOrderingCode);
