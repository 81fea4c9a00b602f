/*
 * Supplies the built-in General checklist from an embedded resource whose bytes are read once,
 * lazily, and then cached. Create parses those bytes again on every call; GetSourceBytes hands out
 * a copy so the cached buffer stays unchanged; GetLibrary wraps the parsed definition together
 * with its hash in a StoredChecklist.
 */
using System.Reflection;

namespace TorlaVo.KiCad.Core.Checklists;

public static class GeneralChecklist
{
    private const string ResourceName = "TorlaVo.KiCad.Core.Checklists.general.json";
    private static readonly Lazy<byte[]> ResourceBytes = new(ReadResource);

    public static ChecklistDefinition Create() => ChecklistJson.Parse(ResourceBytes.Value);
    public static byte[] GetSourceBytes() => ResourceBytes.Value.ToArray();
    public static StoredChecklist GetLibrary() => new(
        Create(),
        ChecklistJson.Hash(ResourceBytes.Value),
        "bundled:global/torlavo.general/1.0.0", true);

    private static byte[] ReadResource()
    {
        // A missing resource throws InvalidOperationException on first use instead of returning an
        // empty definition.
        using var stream = typeof(GeneralChecklist).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The bundled General checklist is unavailable.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
