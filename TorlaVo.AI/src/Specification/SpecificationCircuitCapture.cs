/*
 * Loads the exact symbol and footprint bytes that a connection review names and checks them
 * against the review's recorded hashes. The review structure is validated first. Each part's
 * symbol and footprint are then read one after another through the local `Read`, which fills the
 * shared `files` dictionary. The collected bytes are wrapped in `SpecificationCircuitAssets` and
 * verified against the review before being returned.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Library;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>Captures exact symbol and footprint bytes selected for circuit review.</summary>
public static class SpecificationCircuitCapture
{
    /// <summary>Reads the exit-conditioned library bytes into transient specification records.</summary>
    public static async Task<SpecificationCircuitAssets> CaptureAsync(
        SpecificationConnectionReview review,
        LibraryService library,
        CancellationToken token = default)
    {
        review.ValidateStructure();

        // Entries are keyed by expected hash, so parts that share a symbol or footprint file share
        // one entry.
        Dictionary<ArtifactHash, byte[]> files = [];
        foreach (var part in review.Parts)
        {
            await Read(part.Symbol, LibraryType.Symbol, part.SymbolFileHash).ConfigureAwait(false);
            await Read(part.Footprint, LibraryType.Footprint, part.FootprintFileHash).ConfigureAwait(false);
        }

        SpecificationCircuitAssets assets = new(files);
        assets.Verify(review);
        return assets;

        async Task Read(string identity, LibraryType type, ArtifactHash expected)
        {
            token.ThrowIfCancellationRequested();
            // The identity must split into exactly two names: "Lib:R" gives "Lib" and "R", while
            // "a:b:c" is rejected. Names containing '/', '\\' or control characters are rejected
            // before the item name is joined to a directory path.
            var names = identity.Split(':');
            if (names.Length != 2 || names.Any(name => string.IsNullOrWhiteSpace(name) ||
                                                      name.Length > 300 ||
                                                      name.Any(character =>
                                                          char.IsControl(character) || character is '/' or '\\')))
            {
                throw new InvalidDataException("Select an exact library:item identity for electrical review.");
            }

            // `SingleOrDefault` throws if two enabled libraries of this type share the name.
            // Disabled libraries never match.
            var item = library.Libraries.SingleOrDefault(value =>
                value.Type == type && value.Name == names[0] && !value.IsDisabled) ??
                       throw new InvalidDataException("Enable the selected library before accepting electrical intent: " +
                                                      names[0]);
            // A symbol library is read as one file. A footprint item is the file
            // `<item>.kicad_mod` inside the library directory.
            var path = type == LibraryType.Symbol
                ? item.ResolvedPath
                : Path.Combine(item.ResolvedPath, names[1] + ".kicad_mod");
            long length = new FileInfo(path).Length;
            // The on-disk length may not exceed 24 MiB, and neither may the stored bytes plus this
            // file. A hash that is already stored adds nothing to the total.
            if (length > 24L * 1024 * 1024 ||
                files.Values.Sum(bytes => (long)bytes.Length) +
                (files.ContainsKey(expected) ? 0L : length) >
                24L * 1024 * 1024)
                throw new InvalidDataException("The selected library files exceed the 24 MiB specification capture limit.");

            var bytes = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
            // The hash covers only the extracted symbol, not the whole library file.
            if (type == LibraryType.Symbol)
                bytes = SpecificationSymbolDocument.Extract(bytes, names[1]);
            if (ArtifactHash.Compute(bytes) != expected)
                throw new InvalidDataException(
                    "Library asset " + identity + " changed. Reopen and recheck the circuit before accepting it.");
            // A repeated hash overwrites its entry with the same checked bytes.
            files[expected] = bytes;
        }
    }
}
