using System.Globalization;

namespace TorlaVo.KiCad.Engineering;

public sealed partial record DesignComponent
{
  /// <summary>
  /// The properties table of the occurrence: its basic properties (reference, sheet, position and,
  /// for a footprint, value, library footprint and side) followed by the footprint's fields.
  /// </summary>
  public IReadOnlyList<DesignParameter> Parameters
  {
    get
    {
      const string basic = "Basic Properties";
      var parameters = new List<DesignParameter>
      {
        new(basic, "Reference", Reference),
        new(basic, "Sheet", SheetPath),
        new(basic, "Position", string.Create(CultureInfo.InvariantCulture, $"{XMillimeters:0.###}, {YMillimeters:0.###} mm")),
      };
      if (Footprint is { } footprint)
      {
        parameters.Add(new(basic, "Value", footprint.Value));
        parameters.Add(new(basic, "Footprint", footprint.LibraryId));
        parameters.Add(new(basic, "Side", footprint.Side.ToString()));
        parameters.AddRange(footprint.Fields.Select(entry => new DesignParameter("Fields", entry.Key, entry.Value)));
      }
      return parameters;
    }
  }
}
