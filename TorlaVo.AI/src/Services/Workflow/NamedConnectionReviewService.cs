using System.Collections.Concurrent;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Specification;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Specification;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Checks that each declared reference is a real selected part, every selected
/// pin has a real footprint pad, and every named net connects exact pin refs.
/// </summary>
public static class NamedConnectionReviewService
{
    /// <summary>
    /// Supplies a fresh symbol-library parse cache for each call, keyed by file path with the
    /// platform's path comparison, so nothing parsed here is reused by a later review.
    /// </summary>
    public static Task<SpecificationConnectionReview> InspectAsync(
        DesignWorkflow workflow,
        LibraryService library,
        CancellationToken token = default) => InspectAsync(
            workflow,
            library,
            new Dictionary<string, SymbolLibrary>(PathComparer),
            token);

    /// <summary>
    /// Symbol libraries parsed here are added to parsedLibraries under their file path, so a caller
    /// passing the same dictionary to several reviews parses each symbol file at most once across
    /// them.
    /// </summary>
    internal static async Task<SpecificationConnectionReview> InspectAsync(
        DesignWorkflow workflow,
        LibraryService library,
        IDictionary<string, SymbolLibrary> parsedLibraries,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(parsedLibraries);
        // When the stage check returns a baseline, the library service is checked against the
        // electrical generation built from that baseline's snapshot; a null generation skips the
        // check.
        var requestedBaseline = SpecificationRunBinding.RequireExecution(workflow, WorkflowStage.PinAllocation);
        if (requestedBaseline is not null)
        {
            SpecificationElectricalGeneration.Create(requestedBaseline.Snapshot)?.RequireLibrary(
                library,
                workflow.ProjectPath);
        }
        // Serializing and deserializing the spec produces a separate object graph, so extraction
        // and the configuration hash work on one snapshot even if workflow.Spec is replaced while
        // files are read.
        var specification = System.Text.Json.JsonSerializer.Deserialize<DesignSpec>(
            System.Text.Json.JsonSerializer.Serialize(workflow.Spec));
        // Both values captured here are compared with the live workflow after the review, and are
        // stored in the result for SaveAsync to match.
        var configuration = SpecificationRunBinding.ConfigurationHash(specification!);
        var source = workflow.SpecificationRunInputHash;
        var extraction = SpecPartExtractor.Extract(specification!);
        // Size limits are checked before any file is read: at most 512 parts, 2048 nets and 16,384
        // pin references summed over all nets.
        if (extraction.Parts.Count > 512 ||
            extraction.Nets.Count > 2048 ||
            extraction.Nets.Sum(net => net.Pins.Count) > 16_384)
        {
            throw new InvalidDataException("The connection review exceeds the supported design size.");
        }
        // Problems are collected as messages instead of thrown, so one review can report every
        // fault; parts holds only references that resolved, files caches raw bytes per path, and
        // documents caches symbol hashes per file and symbol name.
        var problems = new List<string>();
        var parts = new Dictionary<string, SpecificationConnectionPart>(StringComparer.Ordinal);
        var files = new Dictionary<string, byte[]>(PathComparer);
        var documents = new Dictionary<(string File, string Name), ArtifactHash>();

        // Blocks only add a problem; declared parts and nets are still checked.
        if (extraction.Blocks.Count > 0)
        {
            problems.Add("Expand functional blocks into selected parts and explicit connections before checking pins.");
        }

        if (extraction.Parts.Count == 0 || extraction.Nets.Count == 0)
        {
            problems.Add("Declare the selected parts and their nets before checking connections.");
        }

        // Each path is read once per review and later calls return the cached bytes. The budget
        // allows 64 MiB per file and 128 MiB in total: with two 50 MiB files cached, a 30 MiB
        // third gives 130 MiB and throws.
        async Task<byte[]> ReadLibraryFileAsync(string path)
        {
            if (files.TryGetValue(path, out var cached))
            {
                return cached;
            }

            var info = new FileInfo(path);
            if (info.Length > 64L * 1024 * 1024 || files.Values.Sum(bytes => (long)bytes.Length) + info.Length > 128L * 1024 * 1024)
            {
                throw new InvalidDataException("Selected library files exceed the review read budget.");
            }

            var bytes = await File.ReadAllBytesAsync(path, token);
            // A length different from the one seen before the read is treated as the file changing
            // mid-read.
            if (bytes.Length != info.Length)
            {
                throw new IOException("A selected library file changed while it was read.");
            }

            files.Add(path, bytes);
            return bytes;
        }

        foreach (var part in extraction.Parts)
        {
            token.ThrowIfCancellationRequested();
            // Only a reference that already resolved into parts is reported as a duplicate; the
            // first resolved declaration is the one kept.
            if (parts.ContainsKey(part.RefDes))
            {
                problems.Add($"Part reference {part.RefDes} is declared more than once.");
                continue;
            }

            try
            {
                // A symbol id points at a whole library file and the symbol inside it, while a
                // footprint id points at one .kicad_mod file inside the library directory.
                var (symbolFile, symbolName) = Resolve(library, part.SymbolLibId, LibraryType.Symbol);
                var (footprintFile, _) = Resolve(library, part.FootprintLibId, LibraryType.Footprint);
                var symbolBytes = await ReadLibraryFileAsync(symbolFile);
                var footprintBytes = await ReadLibraryFileAsync(footprintFile);
                if (!parsedLibraries.TryGetValue(symbolFile, out var symbolLibrary))
                {
                    symbolLibrary = KicadSymLibParser.Parse(System.Text.Encoding.UTF8.GetString(symbolBytes));
                    parsedLibraries[symbolFile] = symbolLibrary;
                }
                // SingleOrDefault throws InvalidOperationException when two symbols share the
                // name, which the catch below turns into a problem for this part.
                var symbol = symbolLibrary.Symbols.SingleOrDefault(value => value.Name == symbolName)
                             ?? throw new InvalidDataException($"Selected symbol {part.SymbolLibId} was not found.");
                var inheritedNames = new HashSet<string>(StringComparer.Ordinal);
                // A symbol without pins in any unit is replaced by its Extends parent until one
                // with pins is found; revisiting a name or passing 32 hops stops the walk.
                while (!symbol.SubSymbols.Any(unit => unit.Pins.Count > 0) &&
                       !string.IsNullOrWhiteSpace(symbol.Extends))
                {
                    if (!inheritedNames.Add(symbol.Name) || inheritedNames.Count > 32)
                    {
                        throw new InvalidDataException("Symbol inheritance is cyclic or too deep.");
                    }
                    var parent = symbol.Extends;
                    symbol = symbolLibrary.Symbols.SingleOrDefault(value => value.Name == parent)
                             ?? throw new InvalidDataException($"Symbol parent {parent} is missing.");
                }
                // Only units with BodyStyle 0 or 1 contribute pins. Ordering is ordinal, so pin
                // "10" sorts before "2".
                var symbolPins = symbol.SubSymbols.Where(unit => unit.BodyStyle <= 1).SelectMany(unit => unit.Pins)
                    .Select(pin => new SpecificationConnectionPin(pin.Number, pin.Name, pin.ElectricalType.ToString()))
                    .Distinct()
                    .OrderBy(pin => pin.Number, StringComparer.Ordinal)
                    .ThenBy(pin => pin.Name, StringComparer.Ordinal)
                    .ToArray();
                // Pads without a number are dropped and repeated pad numbers collapse to one
                // entry.
                var pads = KicadModParser.Parse(System.Text.Encoding.UTF8.GetString(footprintBytes)).Pads
                    .Select(pad => pad.Number)
                    .Where(number => !string.IsNullOrEmpty(number))
                    .Distinct(StringComparer.Ordinal)
                    .Order(StringComparer.Ordinal)
                    .ToArray();
                if (symbolPins.Length == 0 || pads.Length == 0)
                {
                    problems.Add($"{part.RefDes}: selected symbol or footprint has no electrical terminals.");
                }
                // Only symbol pins lacking a pad are reported; extra footprint pads are not.
                foreach (var number in symbolPins.Select(pin => pin.Number).Distinct(StringComparer.Ordinal).Except(pads, StringComparer.Ordinal))
                {
                    problems.Add($"{part.RefDes}: symbol pin {number} has no matching footprint pad.");
                }
                // The symbol hash covers just the extracted symbol's document and is cached per
                // file and name, whereas the footprint hash covers the whole file bytes.
                if (!documents.TryGetValue((symbolFile, symbolName), out var symbolHash))
                {
                    symbolHash = ArtifactHash.Compute(SpecificationSymbolDocument.Extract(symbolBytes, symbolName));
                    documents[(symbolFile, symbolName)] = symbolHash;
                }
                parts.Add(part.RefDes, new SpecificationConnectionPart(
                    part.RefDes, part.Value, part.SymbolLibId, part.FootprintLibId,
                    symbolHash,
                    ArtifactHash.Compute(footprintBytes), symbolPins, pads));
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or InvalidOperationException)
            {
                // Only the listed exception types become a problem for this part, which is then
                // left out of parts; cancellation and other exceptions still propagate.
                problems.Add($"{part.RefDes}: {exception.Message}");
            }
        }

        var endpoints = new List<SpecificationConnectionEndpoint>();
        // Maps each part and resolved pin number to the net that claimed it first, for conflict
        // checks and the unconnected list.
        var assigned = new Dictionary<(string Part, string Pin), string>();
        foreach (var net in extraction.Nets)
        {
            foreach (var requested in net.Pins)
            {
                // Pins of parts that were duplicated or failed to resolve are reported per net and
                // skipped.
                if (!parts.TryGetValue(requested.RefDes, out var part))
                {
                    problems.Add($"{net.Name}: part {requested.RefDes} is missing or unresolved.");
                    continue;
                }
                // A request may name a pin by number or by name. Requesting "1" when pin 1 exists
                // and pin 5 is named "1" gives two numbers and is reported as ambiguous; matches
                // sharing one number across units still count as a single pin.
                var matches = part.Pins.Where(pin =>
                    pin.Number == requested.Pin || pin.Name == requested.Pin).ToArray();
                var numbers = matches.Select(pin => pin.Number).Distinct(StringComparer.Ordinal).ToArray();
                if (numbers.Length != 1)
                {
                    problems.Add($"{net.Name}: {requested.RefDes}.{requested.Pin} is {(numbers.Length == 0 ? "not a selected symbol pin" : "ambiguous; use a unique pin name or number")}.");
                    continue;
                }
                // The pin is rejected if any of its matching entries is typed not-connected.
                if (matches.Any(pin => pin.ElectricalType == PinElectricalType.NotConnected.ToString()))
                {
                    problems.Add($"{net.Name}: {requested.RefDes}.{numbers[0]} is marked not connected by the selected symbol.");
                    continue;
                }
                var key = (requested.RefDes, numbers[0]);
                // Listing the same pin again in the same net passes this check and adds another
                // endpoint; only a different net is a conflict.
                if (assigned.TryGetValue(key, out var existing) && existing != net.Name)
                {
                    problems.Add($"{requested.RefDes}.{numbers[0]} belongs to both {existing} and {net.Name}.");
                    continue;
                }
                assigned[key] = net.Name;
                // The endpoint records the text as requested alongside the resolved number and the
                // first match's name.
                endpoints.Add(new SpecificationConnectionEndpoint(
                    net.Name, part.Reference, requested.Pin, numbers[0], matches[0].Name));
            }
        }

        // Every resolved pin number that no net claimed is listed as "Ref.Pin", ordered ordinally.
        var unconnected = parts.Values
            .SelectMany(part => part.Pins.Select(pin => (Part: part.Reference, Pin: pin.Number)))
            .Distinct()
            .Where(pin => !assigned.ContainsKey(pin))
            .Select(pin => $"{pin.Part}.{pin.Pin}")
            .Order(StringComparer.Ordinal)
            .ToArray();

        // The live spec is hashed again and compared with the snapshot taken at the start, so a
        // review of an outdated configuration is never returned.
        if (SpecificationRunBinding.ConfigurationHash(workflow.Spec) != configuration ||
            workflow.SpecificationRunInputHash != source)
        {
            throw new InvalidOperationException(
                "The design changed during connection review. Check it again against the current configuration.");
        }

        return new SpecificationConnectionReview(
            "torlavo.specification.connection-review.v1",
            workflow.WorkflowId,
            configuration,
            source,
            parts.Values.OrderBy(part => part.Reference, StringComparer.Ordinal).ToArray(),
            endpoints.Distinct().ToArray(),
            unconnected,
            problems);
    }

    /// <summary>
    /// Windows paths are compared case-insensitively, other systems exactly.
    /// </summary>
    private static StringComparer PathComparer => OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>
    /// An id must split on ':' into exactly two non-blank parts, and the name part may contain no
    /// slash; "Lib:Name" for a footprint resolves to Name.kicad_mod inside Lib's resolved path.
    /// </summary>
    private static (string Path, string Name) Resolve(LibraryService library, string id, LibraryType type)
    {
        var tokens = id.Split(':');
        if (tokens.Length != 2 || tokens.Any(string.IsNullOrWhiteSpace) ||
            tokens[1].IndexOfAny(['/', '\\']) >= 0)
        {
            throw new InvalidDataException($"Use an exact library:name identifier: {id}.");
        }
        // The first library with matching type and name is used; a missing or disabled library
        // produces the same message.
        var libraryInfo = library.Libraries.FirstOrDefault(
                              item => item.Type == type && item.Name == tokens[0])
                          ?? throw new InvalidDataException(
                              $"Enable the selected library {tokens[0]} before checking connections.");
        if (libraryInfo.IsDisabled)
        {
            throw new InvalidDataException(
                $"Enable the selected library {tokens[0]} before checking connections.");
        }
        var path = type == LibraryType.Symbol
            ? libraryInfo.ResolvedPath
            : Path.Combine(libraryInfo.ResolvedPath, $"{tokens[1]}.kicad_mod");
        return (path, tokens[1]);
    }

    public static async Task<string> SaveAsync(
        DesignWorkflow workflow,
        SpecificationConnectionReview review,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The review is validated, the stage is checked and its workflow and hashes are matched
        // against the live workflow before anything is written.
        review.ValidateStructure();
        SpecificationRunBinding.RequireExecution(workflow, WorkflowStage.PinAllocation);
        if (workflow.WorkflowId != review.WorkflowId ||
            SpecificationRunBinding.ConfigurationHash(workflow.Spec) != review.ConfigurationHash ||
            workflow.SpecificationRunInputHash != review.SpecificationInputHash)
        {
            throw new InvalidOperationException("The connection review belongs to a different design configuration.");
        }

        // Canonical serialization is used for the stored file, which is capped at 4 MiB.
        var bytes = CanonicalDesignJson.SerializeToUtf8Bytes(review);
        if (bytes.Length > 4 * 1024 * 1024)
        {
            throw new InvalidDataException("The connection review exceeds the supported file size.");
        }
        var directory = Path.Combine(
            workflow.ProjectPath, ".torlavo", "design-workflows", workflow.WorkflowId);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "connection-review.json");
        // A uniquely named temporary file in the same directory is written first and then moved
        // over the target, so the review file is only replaced once the full contents are on disk.
        var pending = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(pending, bytes, token);
            token.ThrowIfCancellationRequested();
            // The hashes are checked again after the write, since the design may change while it
            // runs; a mismatch leaves any earlier saved review in place.
            if (SpecificationRunBinding.ConfigurationHash(workflow.Spec) != review.ConfigurationHash ||
                workflow.SpecificationRunInputHash != review.SpecificationInputHash)
            {
                throw new InvalidOperationException("The design changed while saving the connection review.");
            }
            File.Move(pending, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // leftovers from a failed or cancelled save.
            if (File.Exists(pending))
            {
                File.Delete(pending);
            }
        }
        return path;
    }
}
