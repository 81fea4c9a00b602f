using System.Globalization;
using System.Text;
using TorlaVo.Core.Export.Internal;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.Export;

/// <summary>
/// One footprint with its effective fields in the exported assembly variant: value, MPN and
/// manufacturer (variant overrides first), DNP and exclusion flags, and its placement pose relative
/// to the selected origin in millimetres with Y up.
/// </summary>
internal sealed record AssemblyComponent(
    Footprint Footprint,
    string Value,
    string Mpn,
    string Manufacturer,
    bool Dnp,
    bool ExcludeFromBom,
    bool ExcludeFromPosFiles,
    bool ExcludedByPnpPrefix,
    long XNm,
    long YNm,
    string RotationText,
    string Side)
{
    internal bool InBom => !Dnp && !ExcludeFromBom;

    internal bool InPickAndPlace => !Dnp && !ExcludeFromPosFiles && !ExcludedByPnpPrefix;

    internal static IReadOnlyList<AssemblyComponent> Resolve(Board board, FabricationExportSettings settings)
    {
        string variantName = FabricationVariantResolver.ResolveVariantName(board, settings);
        Vector2L origin = settings.UseDrillPlaceFileOrigin ? board.Setup.AuxAxisOrigin ?? default : default;
        return board.Footprints
            .Select(footprint => Resolve(footprint, variantName, settings, origin))
            .OrderBy(component => component.Footprint.Reference, ReferenceDesignatorComparer.Instance)
            .ThenBy(component => component.Footprint.Reference, StringComparer.Ordinal)
            .ToArray();
    }

    private static AssemblyComponent Resolve(Footprint footprint, string variantName, FabricationExportSettings settings, Vector2L origin)
    {
        FootprintVariant? overrides = variantName.Length == 0
            ? null
            : footprint.Variants.FirstOrDefault(candidate => string.Equals(candidate.Name, variantName, StringComparison.Ordinal));
        string Field(string name, string fallback) =>
            overrides is not null && overrides.Fields.TryGetValue(name, out var overridden) ? overridden
            : footprint.Fields.TryGetValue(name, out var value) ? value : fallback;

        var (prefix, _) = ExportHelpers.ParseRefDes(footprint.Reference);
        return new(
            footprint,
            Field("Value", footprint.Value),
            Field(settings.MpnFieldName, string.Empty),
            Field(settings.ManufacturerFieldName, string.Empty),
            overrides?.Dnp ?? footprint.Dnp,
            overrides?.ExcludeFromBom ?? footprint.ExcludeFromBom,
            overrides?.ExcludeFromPosFiles ?? footprint.ExcludeFromPosFiles,
            settings.PnpExcludedPrefixes.Contains(prefix),
            checked(footprint.Position.X - origin.X),
            checked(-(footprint.Position.Y - origin.Y)),
            footprint.Orientation.Normalize().Degrees.ToString("0.######", CultureInfo.InvariantCulture),
            footprint.Side == BoardSide.Bottom ? "bottom" : "top");
    }

    /// <summary>Nanometres as millimetres with up to six decimals and no trailing zeros ("12.5", "-0.1").</summary>
    internal static string Millimetres(long nanometres) =>
        (nanometres / 1_000_000m).ToString("0.######", CultureInfo.InvariantCulture);
}

/// <summary>
/// Bill of materials CSV: one row per distinct (value, footprint, MPN, manufacturer) among the
/// fitted parts of the exported variant, references joined with ", " in designator order, UTF-8
/// with LF line ends.
/// </summary>
public static class BomExporter
{
    public static string Generate(Board board, FabricationExportSettings settings)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(settings);
        var builder = new StringBuilder("Reference,Value,Footprint,Quantity,MPN,Manufacturer\n");
        var groups = AssemblyComponent.Resolve(board, settings)
            .Where(component => component.InBom)
            .GroupBy(component => (component.Value, component.Footprint.LibraryId, component.Mpn, component.Manufacturer))
            .Select(group => group.ToArray());
        foreach (var group in groups)
        {
            var first = group[0];
            builder.Append(ExportHelpers.CsvEscape(string.Join(", ", group.Select(component => component.Footprint.Reference)))).Append(',')
                .Append(ExportHelpers.CsvEscape(first.Value)).Append(',')
                .Append(ExportHelpers.CsvEscape(first.Footprint.LibraryId)).Append(',')
                .Append(group.Length.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(ExportHelpers.CsvEscape(first.Mpn)).Append(',')
                .Append(ExportHelpers.CsvEscape(first.Manufacturer)).Append('\n');
        }

        return builder.ToString();
    }
}

/// <summary>
/// Pick-and-place CSV: one row per fitted part of the exported variant not excluded from position
/// files or by its reference prefix, in designator order, poses in millimetres relative to the
/// selected origin with Y up, rotation in degrees [0, 360).
/// </summary>
public static class PickAndPlaceExporter
{
    public static string Generate(Board board, FabricationExportSettings settings)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(settings);
        var builder = new StringBuilder("Reference,Value,Footprint,PosX(mm),PosY(mm),Rotation(deg),Side\n");
        foreach (var component in AssemblyComponent.Resolve(board, settings).Where(component => component.InPickAndPlace))
        {
            builder.Append(ExportHelpers.CsvEscape(component.Footprint.Reference)).Append(',')
                .Append(ExportHelpers.CsvEscape(component.Value)).Append(',')
                .Append(ExportHelpers.CsvEscape(component.Footprint.LibraryId)).Append(',')
                .Append(AssemblyComponent.Millimetres(component.XNm)).Append(',')
                .Append(AssemblyComponent.Millimetres(component.YNm)).Append(',')
                .Append(component.RotationText).Append(',')
                .Append(component.Side).Append('\n');
        }

        return builder.ToString();
    }
}
