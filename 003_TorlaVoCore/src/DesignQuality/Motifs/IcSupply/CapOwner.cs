/*
 * Immutable record holding a reference string, one net pin and an IsIc flag.
 */
using TorlaVo.Core.Model;

namespace TorlaVo.Core.DesignQuality.Motifs.IcSupply;

internal sealed record CapOwner(string Reference, NetPinRef Pin, bool IsIc);
