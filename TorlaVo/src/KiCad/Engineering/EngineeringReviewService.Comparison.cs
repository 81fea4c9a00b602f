/*
 * Compares the pin electrical types of a schematic proposal's saved and proposed sheets. Each side
 * gets its own SchematicGeometry, symbols are matched by UUID and pins by number, and every
 * changed pin is reported with the symbol box and pin position of both sides for drawing.
 */
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.KiCad.Engineering;

public sealed partial class EngineeringReviewService
{
  /// <summary>
  /// Compares a schematic proposal's saved and proposed sheets symbol by symbol (matched by UUID):
  /// every placed pin whose electrical type changed is listed, ordered by reference, unit and pin.
  /// A board proposal has no pin types to compare.
  /// </summary>
  public DesignProposalChangeComparison CompareProposalChanges(DesignProposal proposal)
  {
    ArgumentNullException.ThrowIfNull(proposal);
    // A board proposal, or one whose sides lack a schematic, yields no changes and no warnings.
    if (proposal.Before.Schematic is not { } before || proposal.After.Schematic is not { } after) return new([], []);
    var beforeGeometry = SchematicGeometry.Build(before);
    var afterGeometry = SchematicGeometry.Build(after);
    // Grouping keeps the first symbol when a UUID repeats, so building the dictionary cannot fail
    // on duplicates.
    var beforeSymbols = before.Symbols.GroupBy(symbol => symbol.Id).ToDictionary(group => group.Key, group => group.First());
    var changes = new List<ProposalPinElectricalTypeChange>();
    var warnings = new List<string>();
    foreach (var symbol in after.Symbols)
    {
      // Symbols that exist on only one side are skipped; only symbols present before and after are
      // compared.
      if (!beforeSymbols.TryGetValue(symbol.Id, out var previous)) continue;
      var oldPins = beforeGeometry.Pins(previous);
      var newPins = afterGeometry.Pins(symbol);
      // Pins resolved on one side only give a warning; when neither side resolves pins, the symbol
      // is skipped without one.
      if ((oldPins.Count == 0) != (newPins.Count == 0))
      {
        warnings.Add($"The library definition of {symbol.Reference} could not be resolved on one side; its pins were not compared.");
        continue;
      }
      foreach (var pin in newPins)
      {
        // When several old pins share a number, the first is used; a pin number new to the
        // proposal is skipped.
        var matches = oldPins.Where(candidate => candidate.PinNumber == pin.PinNumber).ToArray();
        if (matches.Length == 0 || matches[0].Type == pin.Type) continue;
        changes.Add(new ProposalPinElectricalTypeChange(symbol.Id, symbol.Reference, symbol.Unit, pin.PinNumber, pin.PinName,
          TypeLabel(matches[0].Type), TypeLabel(pin.Type), beforeGeometry.SymbolGraphicalBodyBox(previous), afterGeometry.SymbolGraphicalBodyBox(symbol),
          matches[0].World, pin.World));
      }
    }
    // Ordinal ordering puts "R10" before "R2".
    return new(changes.OrderBy(change => change.AfterReference, StringComparer.Ordinal).ThenBy(change => change.Unit)
      .ThenBy(change => change.PinNumber, StringComparer.Ordinal).ToArray(), warnings);
  }

  /// <summary>KiCad's name for a pin electrical type.</summary>
  private static string TypeLabel(PinElectricalType type) => type switch
  {
    PinElectricalType.TriState => "Tri-state",
    PinElectricalType.PowerIn => "Power input",
    PinElectricalType.PowerOut => "Power output",
    PinElectricalType.OpenCollector => "Open collector",
    PinElectricalType.OpenEmitter => "Open emitter",
    PinElectricalType.NotConnected => "Unconnected",
    _ => type.ToString()
  };
}
