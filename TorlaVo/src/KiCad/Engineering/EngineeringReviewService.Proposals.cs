/*
 * Every public proposal hands an edit delegate to ProposeBoardAsync or ProposeSchematicAsync,
 * which fix the parser and serializer for the generic ProposeAsync; the edit mutates a freshly
 * parsed model and returns its description and operation. CompleteAsync then rejects edits that
 * change no bytes and analyzes both documents. SaveProposalAsync and RestorePendingProposalAsync
 * re-read the current files and compare SHA-256 hashes with the captured bytes before they act.
 * Proposals carry their dependencies as snapshots, so each check hashes those files as well.
 */
using System.Security.Cryptography;
using System.Text;
using TorlaVo.Core.Editing.Commands;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// Proposals: each edit runs on a fresh model read from the snapshot's captured bytes, is written
/// back through Core's serializer and read again as the proposed document, and both documents are
/// analyzed. Nothing is written until <see cref="SaveProposalAsync"/> applies an approved proposal.
/// </summary>
public sealed partial class EngineeringReviewService
{
  public Task<DesignProposal> ProposeMoveFootprintAsync(DesignSnapshot snapshot, string reference, double xMm, double yMm,
    CancellationToken cancellationToken = default) => ProposeBoardAsync(snapshot, board =>
    {
      var footprint = SingleFootprint(board, reference);
      // The footprint keeps its current orientation; only its position changes.
      new MoveFootprintCommand(footprint, BoardPoint(xMm, yMm), footprint.Orientation, $"Move {footprint.Reference}").Execute();
      // The description uses the footprint's stored reference, which may differ in case from the
      // one requested.
      return ($"Move {footprint.Reference} to ({xMm:0.###}, {yMm:0.###}) mm", new DesignOperation(DesignOperationKind.MoveFootprint, footprint.Reference, footprint.Id));
    }, cancellationToken);

  public Task<DesignProposal> ProposeSchematicFieldAsync(DesignSnapshot snapshot, string reference, string fieldName, string value,
    CancellationToken cancellationToken = default) => ProposeSchematicAsync(snapshot, schematic =>
    {
      var symbol = SingleSymbol(schematic, reference);
      SetField(symbol, fieldName, value);
      return ($"Set {fieldName} of {reference} to \"{value}\"", new DesignOperation(DesignOperationKind.SchematicField, reference, symbol.Id));
    }, cancellationToken);

  /// <summary>
  /// Changes one pin's electrical type in the embedded definition a symbol uses. The definition is
  /// shared by every symbol that names it, so all of them must be acknowledged in
  /// <paramref name="affectedItemIds"/>, and the pin must still have the expected type.
  /// </summary>
  public Task<DesignProposal> ProposePinElectricalTypeAsync(DesignSnapshot snapshot, Guid itemId, string libraryId, string librarySubSymbol,
    string pinNumber, string expectedElectricalType, string electricalType, IReadOnlyList<Guid> affectedItemIds,
    CancellationToken cancellationToken = default) => ProposeSchematicAsync(snapshot, schematic =>
    {
      // The symbol is found by item ID, not by reference, so duplicate or unannotated references
      // do not matter here.
      var symbol = schematic.Symbols.SingleOrDefault(item => item.Id == itemId)
        ?? throw new PluginException("No symbol with this item ID is in the saved sheet.");
      // The embedded definition is keyed by lib_name when the symbol has one, otherwise by lib_id.
      var key = symbol.LibName ?? symbol.LibId;
      // The caller's libraryId must equal the symbol's lib_id exactly (ordinal), and the key must
      // still name an embedded definition.
      if (!string.Equals(symbol.LibId, libraryId, StringComparison.Ordinal) || !schematic.LibSymbols.TryGetValue(key, out var definition))
        throw new PluginException("The symbol no longer uses this embedded library definition.");
      // Every symbol resolving to the same key uses the same definition. SetEquals ignores order
      // and duplicates: if symbols A and B share it, [B, A, A] passes but [A] is rejected.
      var sharing = schematic.Symbols.Where(item => (item.LibName ?? item.LibId) == key).Select(item => item.Id).ToHashSet();
      if (!sharing.SetEquals(affectedItemIds))
        throw new PluginException("affectedItemIds must list exactly the symbols sharing this embedded definition.");
      // Pins are gathered from every sub-symbol with the given name. Finding no match, or two or
      // more, rejects the request.
      var pins = definition.SubSymbols.Where(sub => sub.Name == librarySubSymbol).SelectMany(sub => sub.Pins).Where(pin => pin.Number == pinNumber).ToArray();
      if (pins.Length != 1) throw new PluginException("The sub-symbol has no single pin with this number.");
      // PinType throws on an unknown token, so the expected type is validated before the new one.
      if (pins[0].ElectricalType != PinType(expectedElectricalType))
        throw new PluginException("The pin's electrical type is no longer the expected one. Inspect again.");
      // This mutates the shared definition, so once serialized the change reaches every symbol in
      // the sharing set.
      pins[0].ElectricalType = PinType(electricalType);
      return ($"Set pin {pinNumber} of {libraryId} to {electricalType} ({sharing.Count} symbols)",
        new DesignOperation(DesignOperationKind.SchematicPinType, symbol.Reference, itemId));
    }, cancellationToken);

  /// <summary>
  /// Links board footprints to the saved root schematic: each footprint whose reference matches
  /// exactly one annotated symbol takes that symbol's path, sheet name and file. The schematic is
  /// a dependency, so a later change to it blocks application.
  /// </summary>
  public async Task<DesignProposal> PrepareLinkFootprintsAsync(DesignSnapshot schematic, DesignSnapshot board,
    CancellationToken cancellationToken = default)
  {
    if (schematic.Schematic is null || board.Board is null) throw new PluginException("Linking pairs a saved schematic with a saved PCB.");
    // Only annotated symbols count: no empty reference, no '#' prefix and no '?'. A reference held
    // by two symbols, even in different case such as "R1" and "r1", is dropped. These are each
    // symbol's own references, not its instance references.
    var symbols = schematic.Schematic.Symbols.Where(symbol => symbol.Reference.Length > 0 && !symbol.Reference.StartsWith('#') && !symbol.Reference.Contains('?'))
      .GroupBy(symbol => symbol.Reference, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() == 1)
      .ToDictionary(group => group.Key, group => group.Single(), StringComparer.OrdinalIgnoreCase);
    var proposal = await ProposeBoardAsync(board, model =>
    {
      var linked = 0;
      // Footprints whose reference appears more than once, ignoring case, are skipped as well.
      foreach (var footprint in model.Footprints.GroupBy(item => item.Reference, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() == 1).Select(group => group.Single()))
      {
        if (!symbols.TryGetValue(footprint.Reference, out var symbol)) continue;
        // The path is the root-sheet form: "/" followed by the symbol uuid in hyphenated "D"
        // format.
        var path = "/" + symbol.Id.ToString("D");
        // An identical path (ordinal) is left alone and not counted.
        if (footprint.Path == path) continue;
        footprint.Path = path;
        footprint.SheetName = "/";
        // Only the file name of the schematic is stored, not its directory.
        footprint.SheetFile = Path.GetFileName(schematic.Path);
        linked++;
      }
      // Throwing here stops the proposal before CompleteAsync would reject it as unchanged.
      if (linked == 0) throw new PluginException("Every matching footprint is already linked; no proposal was prepared.");
      return ($"Link {linked} footprints to root schematic symbols", new DesignOperation(DesignOperationKind.EditBatch, ""));
    }, cancellationToken).ConfigureAwait(false);
    // Recording the schematic as a dependency makes SaveProposalAsync re-hash its file before
    // writing the board.
    return proposal with { Dependencies = [schematic] };
  }

  /// <summary>
  /// Writes an approved proposal: the saved document and every dependency must still hold the
  /// reviewed bytes. The current bytes are first copied to a recovery file in the Companion's
  /// private directory (outside the workspace, so Git and the task's saved state never see it),
  /// then the proposed bytes replace the document through a temporary file. Returns the recovery path.
  /// </summary>
  public async Task<string> SaveProposalAsync(DesignProposal proposal, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(proposal);
    var current = await File.ReadAllBytesAsync(proposal.Path, cancellationToken).ConfigureAwait(false);
    // The current file must still hash to the reviewed Before bytes; otherwise nothing is written.
    if (Hash(current) != proposal.Before.ContentHash)
      throw new PluginException("The saved document changed after this proposal was prepared. Prepare it again.");
    // Dependencies are checked after the document itself, and still before any file is written.
    await EnsureDependenciesAsync(proposal.Dependencies.Select(item => (item.Path, item.ContentHash)), cancellationToken).ConfigureAwait(false);
    // Each document gets its own recovery folder, named from the first 16 characters of Files.Hash
    // over its full path.
    var directory = Path.Combine(Settings.DirectoryPath, "companion", "recovery", Files.Hash(Path.GetFullPath(proposal.Path))[..16]);
    Directory.CreateDirectory(directory);
    // The name combines the UTC time to the millisecond, the first 12 hex characters of the
    // reviewed hash, and the document's file name.
    var recovery = Path.Combine(directory, $"{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfff}.{proposal.Before.ContentHash[..12]}.{Path.GetFileName(proposal.Path)}");
    // The recovery copy is written before the document is touched, so the replaced bytes can
    // always be recovered.
    await File.WriteAllBytesAsync(recovery, current, cancellationToken).ConfigureAwait(false);
    var temporary = proposal.Path + ".torlavo-tmp";
    // The token is not passed on: once the recovery copy exists, cancellation no longer interrupts
    // writing the proposed bytes.
    await File.WriteAllBytesAsync(temporary, proposal.After.GetCapturedBytes(), CancellationToken.None).ConfigureAwait(false);
    // The proposed bytes go to a temporary file beside the document, which then replaces the
    // document in one move.
    File.Move(temporary, proposal.Path, overwrite: true);
    return recovery;
  }

  /// <summary>The stored form of a proposal: the proposed bytes and the captured bytes of its dependencies.</summary>
  public PendingDesignProposal ExportPendingProposal(DesignProposal proposal) => new(proposal.Path, proposal.Description,
    proposal.Before.GetCapturedBytes(), proposal.After.GetCapturedBytes(), proposal.Dependencies.ToDictionary(item => item.Path, item => item.GetCapturedBytes()));

  /// <summary>
  /// Rebuilds a stored proposal over the document saved at <paramref name="path"/>, which must
  /// still hold the bytes it was prepared from, as must its dependencies; both documents are
  /// analyzed again.
  /// </summary>
  public async Task<DesignProposal> RestorePendingProposalAsync(PendingDesignProposal pending, string path, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(pending);
    // A stored proposal without dependencies is treated as having none.
    var dependencies = (pending.Dependencies ?? new Dictionary<string, byte[]>()).ToArray();
    // The hashes of the stored dependency bytes are compared with the files as they are now.
    await EnsureDependenciesAsync(dependencies.Select(item => (item.Key, Hash(item.Value))), cancellationToken).ConfigureAwait(false);
    var before = await LoadAsync(path, cancellationToken).ConfigureAwait(false);
    // When the stored form has no Before bytes, this comparison is skipped and the current
    // document becomes the base.
    if (pending.BeforeContent is { } prepared && Hash(prepared) != before.ContentHash)
      throw new PluginException("The saved document changed after this proposal was prepared. Prepare it again.");
    var after = Snapshot(path, before.Kind, pending.AfterContent);
    // The operation is recorded as EditBatch with an empty reference, because the stored form
    // keeps no operation. CompleteAsync re-analyzes both documents and rejects a restore whose
    // proposed bytes equal the current file.
    var restored = await CompleteAsync(before, after, pending.Description, new DesignOperation(DesignOperationKind.EditBatch, ""), cancellationToken).ConfigureAwait(false);
    // The kind of each dependency is inferred from its extension: ".kicad_pcb" (any case) is a
    // board, anything else a schematic.
    return restored with { Dependencies = dependencies.Select(item => Snapshot(item.Key, Path.GetExtension(item.Key).Equals(".kicad_pcb", StringComparison.OrdinalIgnoreCase) ? DesignKind.Board : DesignKind.Schematic, item.Value)).ToArray() };
  }

  /// <summary>
  /// The document phrase only completes the wrong-kind error message.
  /// </summary>
  private Task<DesignProposal> ProposeBoardAsync(DesignSnapshot snapshot, Func<Board, (string Description, DesignOperation Operation)> edit,
    CancellationToken cancellationToken) =>
    ProposeAsync(snapshot, DesignKind.Board, "a saved PCB", KicadPcbParser.Parse, KicadPcbSerializer.Serialize, edit, cancellationToken);

  private Task<DesignProposal> ProposeSchematicAsync(DesignSnapshot snapshot, Func<Schematic, (string Description, DesignOperation Operation)> edit,
    CancellationToken cancellationToken) =>
    ProposeAsync(snapshot, DesignKind.Schematic, "a saved schematic sheet", KicadSchParser.Parse, KicadSchSerializer.Serialize, edit, cancellationToken);

  private async Task<DesignProposal> ProposeAsync<T>(DesignSnapshot snapshot, DesignKind kind, string document, Func<string, T> parse,
    Func<T, string> serialize, Func<T, (string Description, DesignOperation Operation)> edit, CancellationToken cancellationToken)
  {
    // This keeps a board edit off a schematic snapshot and the reverse, before anything is parsed.
    if (snapshot.Kind != kind) throw new PluginException($"This change applies to {document}.");
    // Parsing a copy of the captured bytes leaves the snapshot's own model untouched by the edit.
    var design = parse(Encoding.UTF8.GetString(snapshot.GetCapturedBytes()));
    // The edit mutates the model in place; any exception it throws propagates, and no proposal is
    // made.
    var (description, operation) = edit(design);
    // The After snapshot is parsed again from the serialized text, so its model is what a reader
    // of the written file would get.
    var after = Snapshot(snapshot.Path, kind, Encoding.UTF8.GetBytes(serialize(design)));
    return await CompleteAsync(snapshot, after, description, operation, cancellationToken).ConfigureAwait(false);
  }

  private async Task<DesignProposal> CompleteAsync(DesignSnapshot before, DesignSnapshot after, string description, DesignOperation operation,
    CancellationToken cancellationToken)
  {
    // Equal hashes mean byte-identical output, for example a field set to the value it already
    // has.
    if (after.ContentHash == before.ContentHash) throw new PluginException("The change leaves the saved document as it is; no proposal was prepared.");
    // Before and after are analyzed one after the other, with the same token.
    var beforeAnalysis = await AnalyzeAsync(before, cancellationToken).ConfigureAwait(false);
    var afterAnalysis = await AnalyzeAsync(after, cancellationToken).ConfigureAwait(false);
    return new DesignProposal(before.Path, description, operation, before, after, beforeAnalysis, afterAnalysis);
  }

  /// <summary>
  /// Any kind other than Board is parsed as a schematic.
  /// </summary>
  private static DesignSnapshot Snapshot(string path, DesignKind kind, byte[] bytes) => kind == DesignKind.Board
    ? new DesignSnapshot(path, kind, bytes, board: KicadPcbParser.Parse(Encoding.UTF8.GetString(bytes)))
    : new DesignSnapshot(path, kind, bytes, schematic: KicadSchParser.Parse(Encoding.UTF8.GetString(bytes)));

  private static async Task EnsureDependenciesAsync(IEnumerable<(string Path, string Hash)> dependencies, CancellationToken cancellationToken)
  {
    // Checks stop at the first dependency that is missing or hashes differently, and the error
    // names that file.
    foreach (var (path, hash) in dependencies)
      if (!File.Exists(path) || Hash(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false)) != hash)
        throw new PluginException($"{Path.GetFileName(path)} changed after this proposal was prepared. Prepare it again.");
  }

  /// <summary>
  /// Lowercase hex SHA-256, the same form as DesignSnapshot.ContentHash, so the two compare as
  /// plain strings.
  /// </summary>
  private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

  /// <summary>
  /// Millimetres are scaled by the parser's internal units per mm and rounded with Math.Round's
  /// default midpoint-to-even before conversion to long.
  /// </summary>
  private static Vector2L BoardPoint(double xMm, double yMm) =>
    new((long)Math.Round(xMm * KicadPcbParser.IuPerMm), (long)Math.Round(yMm * KicadPcbParser.IuPerMm));

  private static Vector2L SchematicPoint(double xMm, double yMm) =>
    new((long)Math.Round(xMm * KicadSchParser.IuPerMm), (long)Math.Round(yMm * KicadSchParser.IuPerMm));

  private static Footprint SingleFootprint(Board board, string reference)
  {
    // References are compared ignoring case, so "r1" finds "R1".
    var matches = board.Footprints.Where(item => string.Equals(item.Reference, reference, StringComparison.OrdinalIgnoreCase)).ToArray();
    // An item ID is suggested only when the reference is ambiguous, not when it is missing.
    return matches.Length == 1 ? matches[0] : throw new PluginException(matches.Length == 0
      ? $"No footprint {reference} is on the saved PCB." : $"{matches.Length} footprints are named {reference}; use an item ID.");
  }

  /// <summary>The one symbol with this reference, on the sheet itself or in any of its instances.</summary>
  private static SchSymbol SingleSymbol(Schematic schematic, string reference)
  {
    // A symbol matches on its own reference or on any instance reference, and counts once even
    // when both match.
    var matches = schematic.Symbols.Where(item => string.Equals(item.Reference, reference, StringComparison.OrdinalIgnoreCase)
      || item.Instances.Any(instance => string.Equals(instance.Reference, reference, StringComparison.OrdinalIgnoreCase))).ToArray();
    return matches.Length == 1 ? matches[0] : throw new PluginException(matches.Length == 0
      ? $"No symbol {reference} is on the saved sheet." : $"{matches.Length} symbols are named {reference}; use an item ID.");
  }

  /// <summary>Sets a field's value; a new field is placed, hidden, at the symbol.</summary>
  private static void SetField(SchSymbol symbol, string name, string value)
  {
    // Field names are matched case-sensitively. A new field is placed at the symbol's position and
    // kept hidden.
    if (symbol.Fields.Find(field => field.Name == name) is { } field) field.Value = value;
    else symbol.Fields.Add(new SchField { Name = name, Value = value, Position = symbol.Position, IsHidden = true });
    // Setting the reference field also rewrites every instance reference, so all sheet instances
    // show the new value.
    if (name == SchSymbol.ReferenceField)
      foreach (var instance in symbol.Instances) instance.Reference = value;
  }

  /// <summary>
  /// Tokens are trimmed and lowercased, so " Power_In " maps to PowerIn; "no_connect" maps to
  /// NotConnected.
  /// </summary>
  private static PinElectricalType PinType(string token) => token.Trim().ToLowerInvariant() switch
  {
    "input" => PinElectricalType.Input,
    "output" => PinElectricalType.Output,
    "bidirectional" => PinElectricalType.Bidirectional,
    "tri_state" => PinElectricalType.TriState,
    "passive" => PinElectricalType.Passive,
    "free" => PinElectricalType.Free,
    "unspecified" => PinElectricalType.Unspecified,
    "power_in" => PinElectricalType.PowerIn,
    "power_out" => PinElectricalType.PowerOut,
    "open_collector" => PinElectricalType.OpenCollector,
    "open_emitter" => PinElectricalType.OpenEmitter,
    "no_connect" => PinElectricalType.NotConnected,
    _ => throw new PluginException($"'{token}' is not a KiCad pin electrical type.")
  };
}
