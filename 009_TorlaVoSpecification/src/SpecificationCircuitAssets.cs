/*
 * Holds a bounded set of library files keyed by content hash and checks saved connection-review
 * parts against those exact bytes. The constructor validates the files, copies them and confirms
 * each hash. Verify shares one parsed-library cache across all parts of a review. The public
 * VerifyPart first checks a single part's fields and then uses a fresh cache. Each check parses
 * the symbol and footprint files, resolves symbol inheritance and compares the resulting pin and
 * pad sets with the saved metadata.
 */
using TorlaVo.Core.Design.Artifacts; using TorlaVo.Core.Model; using TorlaVo.Core.IO; using TorlaVo.Core.Model.Schematic; using System.Text;
namespace TorlaVo.Specification;
public sealed class SpecificationCircuitAssets
{
    /// <summary>
    /// 24 × 1024 × 1024 = 25,165,824 bytes, compared with the summed lengths of all files.
    /// </summary>
    public const int MaximumBytes = 24 * 1024 * 1024;
    private readonly Dictionary<ArtifactHash, byte[]> _files;
    public SpecificationCircuitAssets(IReadOnlyDictionary<ArtifactHash, byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // More than 1024 files, any null or empty file, or a total above the limit is rejected.
        // Lengths are summed as long values.
        if (files.Count > 1024 || files.Values.Any(bytes => bytes is null || bytes.Length == 0) || files.Values.Sum(bytes => bytes.LongLength) > MaximumBytes)
            throw new InvalidDataException("Selected library files exceed the 24 MiB specification capture limit.");
        // Arrays are copied before hashing, so later edits to the caller's arrays cannot change
        // what was verified.
        _files = files.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray());
        if (_files.Any(pair => ArtifactHash.Compute(pair.Value) != pair.Key)) throw new InvalidDataException("A selected library asset changed after its connection review.");
    }
    /// <summary>
    /// Returns a fresh copy, so callers cannot alter the stored bytes.
    /// </summary>
    public byte[] Read(ArtifactHash hash) => _files.TryGetValue(hash, out var bytes) ? bytes.ToArray()
        : throw new InvalidDataException("The exact selected library asset is missing: " + hash);
    public void Verify(SpecificationConnectionReview review)
    {
        review.ValidateStructure();
        // Caches each parsed symbol library by hash, so a library used by several parts is parsed
        // only once per review.
        var libraries = new Dictionary<ArtifactHash, SymbolLibrary>();
        foreach (var part in review.Parts) VerifyPart(part, libraries);
    }
    public void VerifyPart(SpecificationConnectionPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        // At most 512 pins and 512 pads are allowed. Each pin needs a number, a name and an
        // electrical type, and pad numbers must not be blank.
        if (string.IsNullOrWhiteSpace(part.Reference) || part.Value is null || string.IsNullOrWhiteSpace(part.Symbol)
            || string.IsNullOrWhiteSpace(part.Footprint) || part.Pins is null || part.Pads is null || part.Pins.Count > 512
            || part.Pads.Count > 512 || part.Pins.Any(pin => pin is null || string.IsNullOrWhiteSpace(pin.Number)
            || pin.Name is null || pin.ElectricalType is null) || part.Pads.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("The replacement selection is incomplete or exceeds the supported component size.");
        VerifyPart(part, new Dictionary<ArtifactHash, SymbolLibrary>());
    }
    private void VerifyPart(SpecificationConnectionPart part, Dictionary<ArtifactHash, SymbolLibrary> libraries)
    {
        if (!libraries.TryGetValue(part.SymbolFileHash, out var library))
            libraries.Add(part.SymbolFileHash, library = KicadSymLibParser.Parse(new UTF8Encoding(false, true).GetString(Read(part.SymbolFileHash))));
        // The identity must split into exactly two parts, for example "Lib:Name" gives the lookup
        // name "Name". The library segment is not compared.
        var id = part.Symbol.Split(':'); if (id.Length != 2) throw new InvalidDataException("Select an exact library:symbol identity.");
        var symbol = library.Symbols.SingleOrDefault(value => value.Name == id[1]) ?? throw new InvalidDataException("The captured library does not contain " + part.Symbol + ".");
        var ancestors = new HashSet<string>(StringComparer.Ordinal);
        // Follows the extends chain until a symbol has pins in some unit. Revisiting a name, or a
        // chain of more than 32 names, aborts the walk.
        while (!symbol.SubSymbols.Any(unit => unit.Pins.Count > 0) && !string.IsNullOrWhiteSpace(symbol.Extends))
        {
            if (!ancestors.Add(symbol.Name) || ancestors.Count > 32) throw new InvalidDataException("The captured symbol has cyclic or unsupported inheritance.");
            symbol = library.Symbols.SingleOrDefault(value => value.Name == symbol.Extends) ?? throw new InvalidDataException("The captured symbol parent is missing.");
        }
        // Only units with a BodyStyle of 1 or lower contribute pins. Duplicate pins collapse in
        // the set.
        var pins = symbol.SubSymbols.Where(unit => unit.BodyStyle <= 1).SelectMany(unit => unit.Pins)
            .Select(pin => new SpecificationConnectionPin(pin.Number, pin.Name, pin.ElectricalType.ToString())).ToHashSet();
        var footprint = KicadModParser.Parse(new UTF8Encoding(false, true).GetString(Read(part.FootprintFileHash)));
        var footprintId = part.Footprint.Split(':'); if (footprintId.Length != 2 || footprint.LibraryId != footprintId[1])
            throw new InvalidDataException("The captured footprint does not match its selected name: " + part.Footprint + ".");
        // Blank pad numbers are ignored, and repeated numbers, such as several pads sharing "1",
        // count once.
        var pads = footprint.Pads.Select(pad => pad.Number).Where(number => !string.IsNullOrWhiteSpace(number)).ToHashSet(StringComparer.Ordinal);
        // Set equality ignores order and duplicates, so only the distinct pins and pads must
        // match.
        if (!pins.SetEquals(part.Pins) || !pads.SetEquals(part.Pads))
            throw new InvalidDataException("The saved pin/pad metadata disagrees with the captured library bytes for " + part.Reference + ".");
    }
}
