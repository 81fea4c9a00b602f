/*
 * Lists every sheet occurrence of a loaded hierarchy depth first, giving each a path of sheet
 * names joined by "/", and deep-copies a schematic together with its loaded child sheets. The walk
 * tracks the sheets on the current path so a sheet that contains itself is not entered again, yet
 * a sheet reused in two branches is listed in each. The copy memoizes copied sheets, so a child
 * shared by several sheet boxes gets one copy. It maps each original item to its clone so
 * FileOrderedItems can point at the copies.
 */
namespace TorlaVo.Core.Model.Schematic;

/// <summary>One occurrence of a sheet in a hierarchy: its path ("root/Power") and content.</summary>
public sealed record SchematicSheet(string Path, Schematic Schematic);

/// <summary>
/// Walks a loaded hierarchy (<see cref="SchSheet.SubSchematic"/>) depth first from the root.
/// </summary>
public static class SchematicHierarchy
{
    /// <summary>Every sheet occurrence, root first; a sheet used twice appears twice.</summary>
    public static IReadOnlyList<SchematicSheet> EnumerateSheets(Schematic root, string rootName = "root")
    {
        var result = new List<SchematicSheet>();
        // ancestors holds only the sheets on the path from the root down to the current sheet,
        // compared by reference.
        void Visit(Schematic sheet, string path, HashSet<Schematic> ancestors)
        {
            result.Add(new SchematicSheet(path, sheet));
            if (!ancestors.Add(sheet)) return;
            // A child that is already an ancestor is skipped, so a cycle such as root → A → root
            // lists root and root/A and then stops.
            foreach (var child in sheet.Sheets)
                if (child.SubSchematic is { } sub && !ancestors.Contains(sub))
                    Visit(sub, $"{path}/{child.SheetName}", ancestors);
            // Popping the sheet on the way back lets a sibling branch visit it again, e.g. two
            // boxes on root naming Power give both root/P1 and root/P2, each with Power's
            // children.
            ancestors.Remove(sheet);
        }
        Visit(root, rootName, new HashSet<Schematic>(ReferenceEqualityComparer.Instance));
        return result;
    }
}

/// <summary>Deep copies of schematics.</summary>
public static class SchematicCloning
{
    /// <summary>
    /// A copy sharing no mutable object with the original: items, fields, pins, library symbols and
    /// loaded child sheets are copied; ids and source texts are kept.
    /// </summary>
    public static Schematic DeepClone(Schematic source) =>
        Clone(source, new Dictionary<Schematic, Schematic>(ReferenceEqualityComparer.Instance));

    static Schematic Clone(Schematic source, Dictionary<Schematic, Schematic> done)
    {
        // A sheet that was already copied returns its existing copy, so shared children stay
        // shared in the copy and a cyclic hierarchy ends.
        if (done.TryGetValue(source, out var existing)) return existing;
        var copy = new Schematic
        {
            Uuid = source.Uuid,
            HasExplicitUuid = source.HasExplicitUuid,
            FormatVersion = source.FormatVersion,
            Generator = source.Generator,
            GeneratorVersion = source.GeneratorVersion,
            Paper = source.Paper,
            IsPortraitPaper = source.IsPortraitPaper,
            Title = source.Title,
            Date = source.Date,
            Revision = source.Revision,
            Company = source.Company,
            EmbeddedFonts = source.EmbeddedFonts,
            SourceFilePath = source.SourceFilePath,
            ErcSettings = new() { SeverityOverrides = new(source.ErcSettings.SeverityOverrides), ExcludedViolationIds = [.. source.ErcSettings.ExcludedViolationIds] },
        };
        done[source] = copy;
        var map = new Dictionary<SchematicItem, SchematicItem>(ReferenceEqualityComparer.Instance);
        T C<T>(T item) where T : SchematicItem
        {
            var clone = (T)item.Clone();
            if (clone is SchSheet sheet)
            {
                var original = (SchSheet)(SchematicItem)item;
                // A sheet box's properties, pins and instances are replaced with per-element
                // copies so editing them on the copy leaves the original alone.
                sheet.Properties = original.Properties.Select(f => f.Clone()).ToList();
                sheet.Pins = original.Pins.Select(p => (SchSheetPin)p.Clone()).ToList();
                sheet.Instances = original.Instances.Select(i => new SchSheetInstance { ProjectName = i.ProjectName, Path = i.Path, Page = i.Page }).ToList();
                sheet.SubSchematic = original.SubSchematic is { } sub ? Clone(sub, done) : null;
            }
            map[item] = clone;
            IO.KicadSchSerializer.CopySnapshot(item, clone);
            return clone;
        }
        copy.LibSymbols = source.LibSymbols.ToDictionary(p => p.Key, p => IO.KicadSchSerializer.CloneLibSymbol(p.Value), StringComparer.Ordinal);
        copy.Symbols = source.Symbols.Select(C).ToList();
        copy.Wires = source.Wires.Select(C).ToList();
        copy.Buses = source.Buses.Select(C).ToList();
        copy.BusEntries = source.BusEntries.Select(C).ToList();
        copy.Junctions = source.Junctions.Select(C).ToList();
        copy.NoConnects = source.NoConnects.Select(C).ToList();
        copy.Labels = source.Labels.Select(C).ToList();
        copy.GlobalLabels = source.GlobalLabels.Select(C).ToList();
        copy.HierarchicalLabels = source.HierarchicalLabels.Select(C).ToList();
        copy.DirectiveLabels = source.DirectiveLabels.Select(C).ToList();
        copy.Texts = source.Texts.Select(C).ToList();
        copy.TextBoxes = source.TextBoxes.Select(C).ToList();
        copy.Shapes = source.Shapes.Select(C).ToList();
        copy.Images = source.Images.Select(C).ToList();
        copy.Tables = source.Tables.Select(C).ToList();
        copy.RuleAreas = source.RuleAreas.Select(C).ToList();
        copy.Groups = source.Groups.Select(C).ToList();
        copy.Sheets = source.Sheets.Select(C).ToList();
        copy.SheetInstances = source.SheetInstances.Select(i => new SchSheetInstance { ProjectName = i.ProjectName, Path = i.Path, Page = i.Page }).ToList();
        copy.SymbolInstances = source.SymbolInstances.Select(i => i.Clone()).ToList();
        // Runs after every item list has been cloned; an item that is in no list keeps the
        // original object.
        copy.FileOrderedItems = source.FileOrderedItems.Select(i => map.GetValueOrDefault(i, i)).ToList();
        IO.KicadSchSerializer.CopyTokens(source, copy);
        return copy;
    }
}
