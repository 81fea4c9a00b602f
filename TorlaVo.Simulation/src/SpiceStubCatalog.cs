using System.Collections.Concurrent;

namespace TorlaVo.Simulation;

/// <summary>
/// Accepted stubs keyed by <see cref="SpiceStubSignature"/>. Each accepted stub is also written
/// to the project as <c>.torlavo/spice-stubs/&lt;signature&gt;.lib</c> (its definition lines), so
/// the catalog can be shared with the project and read back from it.
/// </summary>
public sealed class SpiceStubCatalog
{
    private const string StubExtension = ".lib";

    private readonly ConcurrentDictionary<string, SpiceStub> _stubs = new(StringComparer.Ordinal);

    /// <param name="projectDir">When given, the stubs already saved in that project are loaded.</param>
    public SpiceStubCatalog(string? projectDir = null)
    {
        if (projectDir is null || !Directory.Exists(StubDirectory(projectDir)))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(StubDirectory(projectDir), "*" + StubExtension))
        {
            var lines = File.ReadAllLines(file);
            // The stub's name is the one its .subckt header declares.
            var header = lines.FirstOrDefault(line => line.TrimStart().StartsWith(".subckt ", StringComparison.OrdinalIgnoreCase));
            var name = header?.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
            if (name is not null)
            {
                _stubs[Path.GetFileNameWithoutExtension(file)] = new SpiceStub(name, lines);
            }
        }
    }

    public bool TryGet(string signature, out SpiceStub stub) => _stubs.TryGetValue(signature, out stub!);

    public async Task AddAcceptedAsync(string projectDir, string signature, SpiceStub stub, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(signature);
        ArgumentNullException.ThrowIfNull(stub);

        _stubs[signature] = stub;
        var directory = StubDirectory(projectDir);
        Directory.CreateDirectory(directory);
        await File.WriteAllLinesAsync(Path.Combine(directory, signature + StubExtension), stub.DefinitionLines, ct)
            .ConfigureAwait(false);
    }

    private static string StubDirectory(string projectDir) => Path.Combine(projectDir, ".torlavo", "spice-stubs");
}
