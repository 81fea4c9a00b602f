using System.Collections;

namespace TorlaVo.Core.Model.Connectivity;

/// <summary>
/// The board's nets, looked up by code or by exact name; enumerates in the order nets were added.
/// </summary>
public sealed class NetTable : IEnumerable<NetInfo>
{
    readonly List<NetInfo> _nets = [];
    readonly Dictionary<int, NetInfo> _byCode = [];
    readonly Dictionary<string, NetInfo> _byName = new(StringComparer.Ordinal);

    public IReadOnlyList<NetInfo> All => _nets;
    public int Count => _nets.Count;

    /// <summary>Adds a net; a net with the same code replaces the earlier one.</summary>
    public void Add(NetInfo net)
    {
        if (_byCode.TryGetValue(net.NetCode, out var old))
        {
            _nets.Remove(old);
            _byName.Remove(old.Name);
        }
        _nets.Add(net);
        _byCode[net.NetCode] = net;
        _byName.TryAdd(net.Name, net);
    }

    public NetInfo? GetByCode(int code) => _byCode.GetValueOrDefault(code);

    public NetInfo? GetByName(string name) => _byName.GetValueOrDefault(name);

    public bool TryGetCode(string name, out int code)
    {
        code = _byName.TryGetValue(name, out var net) ? net.NetCode : 0;
        return net is not null;
    }

    public IEnumerator<NetInfo> GetEnumerator() => _nets.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
