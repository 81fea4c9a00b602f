namespace TorlaVo.AI.Ir;

/// <summary>
/// The cheapest wire found for one feed net, from an anchor connector's pin to another part's pin
/// ("REF.PIN" each): its length, bends and crossings, and its <see cref="Charge"/> under the
/// human-like weights.
/// </summary>
internal sealed record LabelledWireableFeed(
    string Net,
    string FromPin,
    string ToPin,
    long LengthIu,
    int Bends,
    int Crossings,
    long Charge);
