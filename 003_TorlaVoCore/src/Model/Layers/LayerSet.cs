/*
 * Packs a set of layer ids into two 64-bit words, with bits 0..63 in _low and 64..127 in _high, so
 * sets copy as plain values and union, intersection and equality take one operation per word. Each
 * method that takes a layer picks the word by testing bit < 64, then shifts within that word.
 * Every change returns a new set and leaves the receiver unchanged.
 */
using System.Collections;
using System.Numerics;

namespace TorlaVo.Core.Model.Layers;

/// <summary>
/// An immutable set of <see cref="LayerId"/> values held as a 128-bit mask (LayerId values run
/// 0..127). Enumeration yields layers in ascending LayerId order.
/// </summary>
public readonly struct LayerSet : IEnumerable<LayerId>, IEquatable<LayerSet>
{
    readonly ulong _low;
    readonly ulong _high;

    LayerSet(ulong low, ulong high)
    {
        _low = low;
        _high = high;
    }

    /// <summary>
    /// Both words are zero, so default(LayerSet) is the same empty set.
    /// </summary>
    public static LayerSet Empty => default;

    /// <summary>F.Cu, B.Cu and In1.Cu..In30.Cu: every even LayerId.</summary>
    public static LayerSet AllCopperLayers => new(0x5555_5555_5555_5555UL, 0);

    /// <summary>The two outer copper layers, F.Cu and B.Cu.</summary>
    public static LayerSet ExternalCopperLayers => Of(LayerId.FCu, LayerId.BCu);

    public static LayerSet Of(params LayerId[] layers)
    {
        var set = Empty;
        foreach (var layer in layers) set = set.With(layer);
        return set;
    }

    public bool IsEmpty => _low == 0 && _high == 0;

    /// <summary>
    /// Counts the set bits in both words. For example, Of(F.Cu, B.Cu) sets bits 0 and 2 of _low,
    /// which gives 2.
    /// </summary>
    public int Count => BitOperations.PopCount(_low) + BitOperations.PopCount(_high);

    public bool Contains(LayerId layer)
    {
        var bit = (int)layer;
        return bit < 64 ? (_low & (1UL << bit)) != 0 : (_high & (1UL << (bit - 64))) != 0;
    }

    public LayerSet With(LayerId layer)
    {
        var bit = (int)layer;
        // For example, a layer whose value is 70 sets bit 6 of _high.
        return bit < 64 ? new(_low | (1UL << bit), _high) : new(_low, _high | (1UL << (bit - 64)));
    }

    public LayerSet Without(LayerId layer)
    {
        var bit = (int)layer;
        return bit < 64 ? new(_low & ~(1UL << bit), _high) : new(_low, _high & ~(1UL << (bit - 64)));
    }

    public LayerSet Union(LayerSet other) => new(_low | other._low, _high | other._high);

    public LayerSet Intersection(LayerSet other) => new(_low & other._low, _high & other._high);

    public IEnumerator<LayerId> GetEnumerator()
    {
        // Scans all 128 bit positions, so layers come out in ascending LayerId order whatever
        // order they were added in.
        for (int bit = 0; bit < 128; bit++)
        {
            var set = bit < 64 ? (_low & (1UL << bit)) != 0 : (_high & (1UL << (bit - 64))) != 0;
            if (set) yield return (LayerId)bit;
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Two sets are equal when both words match, however they were built.
    /// </summary>
    public bool Equals(LayerSet other) => _low == other._low && _high == other._high;
    public override bool Equals(object? obj) => obj is LayerSet other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(_low, _high);
    public static bool operator ==(LayerSet a, LayerSet b) => a.Equals(b);
    public static bool operator !=(LayerSet a, LayerSet b) => !a.Equals(b);
}
