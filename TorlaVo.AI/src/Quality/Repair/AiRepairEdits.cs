using System.Globalization;
using System.Text.Json;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Repair;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Editing.Commands;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Quality.Repair;

/// <summary>Answer -> typed edits -> commands, all-or-nothing.
/// DR_DESIGN_0020 §5.3, §6.</summary>
public static class AiRepairEdits
{
    private const double GridMm = 1.27;
    private const double IuPerMm = 10_000;
    private const string Fence = "```";
    private static readonly int[] s_angles = [0, 90, 180, 270];

    /// <summary>§6.2: how far (50 iu = 0.005 mm) an off-grid wire point may
    /// sit from a pin or wire-end coordinate in the crop and still snap to
    /// it.</summary>
    private const long SnapToleranceIu = 50;

    /// <summary>§8: a decoupling_cap_island finding lists the island's
    /// capacitors and ends with the anchoring part, so the capacitors are
    /// all but the last.</summary>
    private const string CapIslandRuleId = "decoupling_cap_island";

    /// <summary>§5.2: a part that completes at the crop margin belongs with
    /// the circuit, so the validation and placement bound is the crop grown
    /// by 10 mm on every side.</summary>
    private const long CropGrowthIu = 100_000;

    /// <summary>The maximum edit count §5.3 step 5 admits.</summary>
    public const int MaxEdits = 100;

    /// <summary>Step 3 of §5.3: an answer is one JSON object, optionally
    /// inside one fence.</summary>
    public static AiAnswer Parse(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(StripFence(content));
        }
        catch (JsonException)
        {
            throw new AiAnswerException("answer is not JSON");
        }

        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new AiAnswerException("answer is not a JSON object");
            }

            bool hasEdits = root.TryGetProperty("edits", out JsonElement edits);
            bool hasAbstain = root.TryGetProperty("abstain", out JsonElement abstain);
            // An answer that has both edits and abstain is ambiguous, so it is refused before
            // either one is looked at.
            if (hasEdits && hasAbstain)
            {
                throw new AiAnswerException("answer has both edits and abstain");
            }
            if (hasAbstain)
            {
                if (abstain.ValueKind != JsonValueKind.String)
                {
                    throw new AiAnswerException("abstain is not a string");
                }
                return new AiAnswer([], null, abstain.GetString());
            }
            if (!hasEdits)
            {
                throw new AiAnswerException("answer has neither edits nor abstain");
            }
            if (edits.ValueKind != JsonValueKind.Array)
            {
                throw new AiAnswerException("edits is not an array");
            }
            int count = edits.GetArrayLength();
            if (count == 0)
            {
                throw new AiAnswerException("edits is empty");
            }
            if (count > MaxEdits)
            {
                throw new AiAnswerException(TooManyEdits(count));
            }

            var parsed = new List<AiEdit>(count);
            // Each entry's problems are collected so that one refusal can list everything wrong
            // with the answer at once.
            var problems = new List<string>(); // every entry, not the first
            int index = 0;
            foreach (JsonElement entry in edits.EnumerateArray())
            {
                try
                {
                    parsed.Add(ParseEdit(entry, index));
                }
                catch (AiAnswerException failure)
                {
                    problems.AddRange(failure.Problems);
                }
                index++;
            }
            if (problems.Count > 0)
            {
                throw new AiAnswerException(problems);
            }
            // A rationale that is not a string is dropped silently instead of refusing the whole
            // answer.
            string? rationale = root.TryGetProperty("rationale", out JsonElement r) &&
                r.ValueKind == JsonValueKind.String ? r.GetString() : null;
            return new AiAnswer(parsed, rationale, null);
        }
    }

    /// <summary>§5.3 step 5, one finding at a time: every edit becomes
    /// a command, each is executed in answer order to validate it, and all
    /// are undone in reverse before the combined command is returned.</summary>
    public static IEditCommand ToCommand(
        Schematic sch, AiAnswer answer, QualityViolation finding, Box2L cropIu)
    {
        ArgumentNullException.ThrowIfNull(finding);
        return ToCommand(sch, answer, [finding], cropIu);
    }

    /// <summary>§7.3: one answer may fix several findings at once, so
    /// <paramref name="cropIu"/> is the crop the group's findings were shown
    /// in, and every edit is validated against that crop once grown.</summary>
    public static IEditCommand ToCommand(
        Schematic sch, AiAnswer answer, IReadOnlyList<QualityViolation> findings, Box2L cropIu)
    {
        ArgumentNullException.ThrowIfNull(sch);
        ArgumentNullException.ThrowIfNull(answer);
        ArgumentNullException.ThrowIfNull(findings);
        if (findings.Count == 0)
        {
            throw new ArgumentException("A group needs at least one finding.", nameof(findings));
        }
        // These checks repeat the ones in Parse, because an AiAnswer can be built without going
        // through Parse.
        if (answer.Edits.Count == 0)
        {
            throw new AiAnswerException("answer has no edits");
        }
        if (answer.Edits.Count > MaxEdits)
        {
            throw new AiAnswerException(TooManyEdits(answer.Edits.Count));
        }
        // §7.3: a finding's key is its rule and its subject (its ViolationId
        // only when it has none), so an added wire's ids stay the same when
        // the coordinate-based ViolationIds move between snapshots.
        var scope = new Scope(
            string.Join('+', findings.Select(f => f.RuleId + "|" + (f.Subject ?? f.ViolationId))),
            cropIu.Inflate(CropGrowthIu));
        // Targets are checked against the schematic before any edit runs, so "shown" means shown
        // in the crop the model actually saw, not where an earlier edit in the same answer moved
        // the part.
        CheckTargetsShown(sch, answer, scope.GrownCrop);
        var priorPlacements = new List<(SchSymbol Symbol, string EditOp)>();
        var commands = new List<IEditCommand>(answer.Edits.Count);
        try
        {
            // Edits are built and executed one at a time, so an edit that resolves a pin or a wire
            // sees the moves, rotations and deletions of the edits before it. Reordering the
            // answer can therefore change what a later edit resolves to.
            for (int index = 0; index < answer.Edits.Count; index++)
            {
                AiEdit edit = answer.Edits[index];
                foreach (IEditCommand command in Build(sch, edit, scope, index))
                {
                    command.Execute();
                    commands.Add(command);
                }
                if (edit is AiEdit.MoveSymbol or AiEdit.RotateSymbol)
                {
                    SchSymbol symbol = Target(sch, edit);
                    // The most recent placement decides where the part ended
                    // up, so an earlier one for the same symbol is dropped.
                    priorPlacements.RemoveAll(p => ReferenceEquals(p.Symbol, symbol));
                    priorPlacements.Add((symbol, OpName(edit)));
                }
            }
            // §6.2: every moved or rotated symbol must end inside the grown crop.
            CheckInsideCrop(sch, priorPlacements, scope.GrownCrop);
        }
        finally
        {
            // Undo runs in reverse order whether validation passed or threw, so the schematic is
            // always left as it was before the call. The commands were executed only to check each
            // edit against the state the earlier edits produced; a caller that gets the composite
            // runs them again.
            for (int i = commands.Count - 1; i >= 0; i--)
            {
                commands[i].Undo();
            }
        }
        // The junction sweep wraps the composite command, so it runs with the edits rather than
        // during validation.
        return JunctionSweep.Wrap(sch, new CompositeCommand(
            $"AI repair: {answer.Edits.Count} edit(s)",
            commands));
    }

    /// <summary>The capacitors of a decoupling_cap_island finding: all its
    /// symbols but the anchoring last one; empty for any other rule.</summary>
    public static IReadOnlyList<SchSymbol> Capacitors(QualityViolation finding)
    {
        ArgumentNullException.ThrowIfNull(finding);
        if (!string.Equals(finding.RuleId, CapIslandRuleId, StringComparison.Ordinal))
        {
            return [];
        }
        List<SchSymbol> symbols = finding.Items.OfType<SchSymbol>().ToList();
        // A finding with a single symbol has only its anchoring part, so it yields no capacitors.
        return symbols.Count > 1 ? symbols.Slice(0, symbols.Count - 1) : [];
    }

    private static string TooManyEdits(int count) =>
        string.Create(CultureInfo.InvariantCulture,
            $"edits has {count} entries (max {MaxEdits})");

    /// <summary>The canonical op names §5.1 says telemetry shares with the
    /// parser, so an admitted op is a typed edit by construction.</summary>
    public static string OpName(AiEdit edit) => edit switch
    {
        AiEdit.MoveSymbol => "move_symbol",
        AiEdit.RotateSymbol => "rotate_symbol",
        AiEdit.DeletePowerSymbol => "delete_power_symbol",
        AiEdit.AddWire => "add_wire",
        AiEdit.DeleteWire => "delete_wire",
        _ => throw new ArgumentOutOfRangeException(nameof(edit), edit, "unknown edit type"),
    };

    /// <summary>§5.4: the telemetry canonicalization of an edit. A symbol
    /// address serializes as its uuid or its ref — whichever the answer used;
    /// every other field keeps its value. Keys are sorted ordinally and the
    /// encoding is compact, so the bytes are deterministic.</summary>
    public static string Canonical(AiEdit edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        var fields = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["op"] = OpName(edit),
        };
        switch (edit)
        {
            case AiEdit.MoveSymbol move:
                AddAddress(fields, move.Ref, move.Uuid);
                fields["dx"] = move.Dx;
                fields["dy"] = move.Dy;
                break;
            case AiEdit.RotateSymbol rotate:
                AddAddress(fields, rotate.Ref, rotate.Uuid);
                fields["angle"] = rotate.Angle;
                break;
            case AiEdit.DeletePowerSymbol deletePower:
                fields["uuid"] = deletePower.Uuid.ToString("d");
                break;
            case AiEdit.DeleteWire deleteWire:
                fields["uuid"] = deleteWire.Uuid.ToString("d");
                break;
            case AiEdit.AddWire add:
                fields["from"] = CanonicalEnd(add.From);
                fields["to"] = CanonicalEnd(add.To);
                // via is always written, as an empty list when there is none, so an answer with no
                // via and one with an empty via serialize to the same bytes.
                fields["via"] = add.Via.Select(CanonicalEnd).ToList();
                break;
        }
        return JsonSerializer.Serialize(fields);
    }

    private static void AddAddress(SortedDictionary<string, object?> fields, string? reference, Guid? uuid)
    {
        // When both are present the uuid wins. Parse never admits both, but an AiEdit built
        // directly can carry both.
        if (uuid is Guid id)
        {
            fields["uuid"] = id.ToString("d");
        }
        else
        {
            fields["ref"] = reference;
        }
    }

    private static SortedDictionary<string, object?> CanonicalEnd(WireEnd end) => end switch
    {
        WireEnd.Pin pin => new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["pin"] = pin.Number,
            ["ref"] = pin.Ref,
        },
        WireEnd.Point point => new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["x"] = point.X,
            ["y"] = point.Y,
        },
        _ => throw new ArgumentOutOfRangeException(nameof(end), end, "unknown endpoint type"),
    };

    // -------------------------------------------------------------------
    // §6.2: an edit may only touch what the crop showed: a symbol's
    // graphical body box or a wire's box must touch the grown crop.

    private static void CheckTargetsShown(Schematic sch, AiAnswer answer, Box2L grown)
    {
        var geometry = SchematicGeometry.Build(sch);
        var problems = new List<string>();
        foreach (AiEdit edit in answer.Edits)
        {
            string? problem = edit switch
            {
                AiEdit.MoveSymbol or AiEdit.RotateSymbol =>
                    SymbolNotShown(geometry, TargetOrNull(sch, edit), OpName(edit), grown),
                AiEdit.DeletePowerSymbol d =>
                    SymbolNotShown(geometry,
                        sch.Symbols.FirstOrDefault(s => s.Id == d.Uuid), OpName(edit), grown),
                AiEdit.DeleteWire d =>
                    sch.Wires.FirstOrDefault(w => w.Id == d.Uuid) is { } wire &&
                    !RepairCropDocument.Touches(grown, RepairCropDocument.WireBox(wire))
                        ? $"delete_wire {d.Uuid} is outside the crop box: only wires the crop document lists may be deleted"
                        : null,
                _ => null,
            };
            if (problem != null)
            {
                problems.Add(problem);
            }
        }
        if (problems.Count > 0)
        {
            throw new AiAnswerException(problems);
        }
    }

    /// <summary>A resolved symbol whose graphical body box is unresolved or
    /// does not touch the grown crop was never shown to the model; null when
    /// the symbol is unknown or shown.</summary>
    private static string? SymbolNotShown(
        SchematicGeometry geometry, SchSymbol? symbol, string op, Box2L grown)
    {
        if (symbol == null)
        {
            return null; // unknown ref/uuid is the Target error's to report
        }
        Box2L shown = geometry.SymbolGraphicalBodyBox(symbol);
        // A body box that cannot be resolved counts as not shown, so such a symbol can never be
        // edited.
        return !RepairCropDocument.IsResolved(shown) || !RepairCropDocument.Touches(grown, shown)
            ? $"{op} {symbol.Reference} is outside the crop box: only symbols the crop document lists may be edited"
            : null;
    }

    /// <summary>The edit's target symbol, or null when its address does not
    /// resolve.</summary>
    private static SchSymbol? TargetOrNull(Schematic sch, AiEdit edit)
    {
        try
        {
            return Target(sch, edit);
        }
        catch (AiAnswerException)
        {
            // Returning null here skips the shown check, and Build then raises the unknown or
            // ambiguous ref error.
            return null; // ref resolution's own error is reported with the build
        }
    }

    private static void CheckInsideCrop(
        Schematic sch, List<(SchSymbol Symbol, string EditOp)> placed, Box2L grown)
    {
        if (placed.Count == 0)
        {
            return;
        }
        var geometry = SchematicGeometry.Build(sch);
        var problems = new List<string>();
        // A symbol that a later delete_power_symbol removed no longer has a body to check, so it
        // is skipped.
        foreach ((SchSymbol symbol, string editOp) in placed.Where(p => sch.Symbols.Contains(p.Symbol)))
        {
            Box2L shown = geometry.SymbolGraphicalBodyBox(symbol);
            // how far the body box sticks out of the grown crop; positive when it does
            long protrusion = Math.Max(
                Math.Max(grown.Position.X - shown.Position.X, shown.Right - grown.Right),
                Math.Max(grown.Position.Y - shown.Position.Y, shown.Bottom - grown.Bottom));
            if (protrusion > 0)
            {
                problems.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{editOp} {symbol.Reference} leaves the crop box by " +
                    $"{Math.Round(protrusion / IuPerMm, 2)} mm"));
            }
        }
        if (problems.Count > 0)
        {
            throw new AiAnswerException(problems);
        }
    }

    /// <summary>Removes the fence (and its language tag line) the prompt
    /// forbids but a model may emit anyway.</summary>
    private static string StripFence(string content)
    {
        string text = content.Trim();
        if (text.StartsWith(Fence, StringComparison.Ordinal))
        {
            int newline = text.IndexOf('\n', StringComparison.Ordinal);
            // A fence with no newline has no tag line to skip, so only the backticks are cut.
            text = newline < 0 ? text[Fence.Length..] : text[(newline + 1)..];
        }
        if (text.EndsWith(Fence, StringComparison.Ordinal))
        {
            text = text[..^Fence.Length];
        }
        return text.Trim();
    }

    // The fields each op admits. A symbol is addressed by exactly one of
    // ref (a reference designator) or uuid (a symbol's stable uuid).
    private static readonly IReadOnlyDictionary<string, string[]> s_fields =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["move_symbol"] = ["op", "ref", "uuid", "dx", "dy"],
            ["rotate_symbol"] = ["op", "ref", "uuid", "angle"],
            ["delete_power_symbol"] = ["op", "uuid"],
            ["add_wire"] = ["op", "from", "to", "via"],
            ["delete_wire"] = ["op", "uuid"],
        };

    private static AiEdit ParseEdit(JsonElement e, int index)
    {
        if (e.ValueKind != JsonValueKind.Object ||
            !e.TryGetProperty("op", out JsonElement opElement) ||
            opElement.ValueKind != JsonValueKind.String)
        {
            throw new AiAnswerException($"edit {index} has no op");
        }
        string op = opElement.GetString()!;
        if (!s_fields.TryGetValue(op, out string[]? allowed))
        {
            throw new AiAnswerException($"unknown op '{op}'");
        }
        // Only the first unknown field is reported per edit, but every edit is still checked,
        // because Parse keeps going after a failure.
        string? unknown = e.EnumerateObject()
            .Select(p => p.Name)
            .FirstOrDefault(n => !allowed.Contains(n, StringComparer.Ordinal));
        if (unknown != null)
        {
            throw new AiAnswerException($"{op} has unknown field '{unknown}'");
        }
        return op switch
        {
            "move_symbol" => ParseMove(e, op),
            "rotate_symbol" => ParseRotate(e, op),
            "delete_power_symbol" => new AiEdit.DeletePowerSymbol(Uuid(e, op)),
            "add_wire" => ParseAddWire(e, op),
            _ => new AiEdit.DeleteWire(Uuid(e, op)),
        };
    }

    private static AiEdit.MoveSymbol ParseMove(JsonElement e, string op)
    {
        (string? reference, Guid? uuid) = Address(e, op);
        return new AiEdit.MoveSymbol(reference, uuid, OnGrid(e, op, "dx"), OnGrid(e, op, "dy"));
    }

    private static AiEdit.RotateSymbol ParseRotate(JsonElement e, string op)
    {
        (string? reference, Guid? uuid) = Address(e, op);
        return new AiEdit.RotateSymbol(reference, uuid, Angle(e, op));
    }

    private static (string? Reference, Guid? Uuid) Address(JsonElement e, string op)
    {
        bool hasRef = e.TryGetProperty("ref", out _);
        bool hasUuid = e.TryGetProperty("uuid", out _);
        // Having both fields or neither is refused; which one is present decides the address, even
        // if its value later fails to parse.
        if (hasRef == hasUuid)
        {
            throw new AiAnswerException($"{op} needs exactly one of ref or uuid");
        }
        return hasUuid ? (null, Uuid(e, op)) : (Str(e, op, "ref"), null);
    }

    private static AiEdit.AddWire ParseAddWire(JsonElement e, string op)
    {
        WireEnd from = End(Required(e, op, "from"), op, "from");
        WireEnd to = End(Required(e, op, "to"), op, "to");
        List<WireEnd.Point> via = [];
        if (e.TryGetProperty("via", out JsonElement viaElement))
        {
            if (viaElement.ValueKind != JsonValueKind.Array)
            {
                throw new AiAnswerException($"{op} via is not an array");
            }
            int i = 0;
            foreach (JsonElement point in viaElement.EnumerateArray())
            {
                string path = $"via[{i}]";
                if (point.ValueKind != JsonValueKind.Object)
                {
                    throw new AiAnswerException($"{op} {path} is not a point");
                }
                via.Add(new WireEnd.Point(Number(point, op, "x", path + "."), Number(point, op, "y", path + ".")));
                i++;
            }
        }
        return new AiEdit.AddWire(from, to, via);
    }

    /// <summary>Per §5.3 a wire end is exactly one of a pin ref or a point,
    /// distinguished by which fields it carries.</summary>
    private static WireEnd End(JsonElement e, string op, string name)
    {
        // The presence of ref decides it is a pin, even if x is there too; whatever other fields
        // the end carries are not checked.
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("ref", out _))
        {
            return new WireEnd.Pin(Str(e, op, "ref"), Str(e, op, "pin"));
        }
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("x", out _))
        {
            return new WireEnd.Point(Number(e, op, "x", name + "."), Number(e, op, "y", name + "."));
        }
        throw new AiAnswerException($"{op} {name} is neither a pin nor a point");
    }

    private static JsonElement Required(JsonElement e, string op, string name)
    {
        if (!e.TryGetProperty(name, out JsonElement value))
        {
            throw new AiAnswerException($"{op} is missing '{name}'");
        }
        return value;
    }

    private static string Str(JsonElement e, string op, string name)
    {
        JsonElement value = Required(e, op, name);
        return value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : throw new AiAnswerException($"{op} {name} is not a string");
    }

    private static Guid Uuid(JsonElement e, string op)
    {
        string raw = Str(e, op, "uuid");
        return Guid.TryParse(raw, CultureInfo.InvariantCulture, out Guid u)
            ? u
            : throw new AiAnswerException($"{op} uuid '{raw}' is not a uuid");
    }

    private static int Angle(JsonElement e, string op)
    {
        double value = Number(e, op, "angle", string.Empty);
        // The answer's angle must be a whole number within 1e-9 and one of the four right angles.
        // For example, 90.0 passes, while 45 and 90.5 are refused.
        int angle = (int)Math.Round(value);
        return Math.Abs(value - angle) < 1e-9 && Array.IndexOf(s_angles, angle) >= 0
            ? angle
            : throw new AiAnswerException($"{op} angle {Fmt(value)} is not one of 0, 90, 180, 270");
    }

    /// <summary>Per §6: move deltas must be a multiple of the 1.27 mm grid.</summary>
    private static double OnGrid(JsonElement e, string op, string name, string prefix = "")
    {
        double value = Number(e, op, name, prefix);
        // A tolerance of 1e-6 grid steps absorbs binary rounding. For example, 3.81 / 1.27 is not
        // exactly 3 in double arithmetic but still passes.
        return Math.Abs(value / GridMm - Math.Round(value / GridMm)) <= 1e-6
            ? value
            : throw new AiAnswerException($"{op} {prefix}{name} {Fmt(value)} is not a multiple of 1.27 mm");
    }

    private static double Number(JsonElement e, string op, string name, string prefix)
    {
        if (!e.TryGetProperty(name, out JsonElement value))
        {
            throw new AiAnswerException($"{op} is missing '{prefix}{name}'");
        }
        return value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : throw new AiAnswerException($"{op} {prefix}{name} is not a number");
    }

    private static string Fmt(double v) => v.ToString(CultureInfo.InvariantCulture);

    private static string FmtMm(Vector2L p) =>
        $"({Fmt(p.X / IuPerMm)}, {Fmt(p.Y / IuPerMm)})";

    /// <summary>
    /// Millimetres become internal units at 10_000 per mm, with halves rounded away from zero. For
    /// example, 1.27 mm becomes 12_700 iu and -0.00005 mm becomes -1 iu.
    /// </summary>
    private static long Iu(double mm) => (long)Math.Round(mm * IuPerMm, MidpointRounding.AwayFromZero);

    // -------------------------------------------------------------------
    // Command construction (§5.3 step 5).

    /// <param name="scope">The finding key an added wire's ids are derived
    /// from and the grown crop its endpoints must sit inside (§5.2, §6.2).</param>
    private static List<IEditCommand> Build(Schematic sch, AiEdit edit, Scope scope, int index)
    {
        switch (edit)
        {
            case AiEdit.MoveSymbol move:
                return SchematicItemOperations.CreateMoveCommands(
                    Target(sch, move), new Vector2L(Iu(move.Dx), Iu(move.Dy)));

            case AiEdit.RotateSymbol rotate:
                return BuildRotate(Target(sch, rotate), rotate.Angle);

            case AiEdit.DeletePowerSymbol deletePower:
                return [BuildDeletePower(sch, deletePower.Uuid)];

            case AiEdit.AddWire w:
                return BuildAddWire(
                    sch, w, "ai-add-wire|" + scope.FindingKey + "|" + index.ToString(CultureInfo.InvariantCulture),
                    scope.GrownCrop);

            case AiEdit.DeleteWire deleteWire:
                return [BuildDeleteWire(sch, deleteWire.Uuid)];

            default:
                throw new AiAnswerException("unsupported edit " + edit.GetType().Name);
        }
    }

    /// <summary>§6: a symbol is selected by its uuid or by its unique
    /// reference.</summary>
    private static SchSymbol Target(Schematic sch, AiEdit edit) => edit switch
    {
        AiEdit.MoveSymbol { Uuid: { } u } => SymbolById(sch, u, "move_symbol"),
        AiEdit.MoveSymbol m => SymbolByRef(sch, m.Ref!),
        AiEdit.RotateSymbol { Uuid: { } u } => SymbolById(sch, u, "rotate_symbol"),
        AiEdit.RotateSymbol r => SymbolByRef(sch, r.Ref!),
        _ => throw new ArgumentOutOfRangeException(nameof(edit), edit, "not a move or rotate edit"),
    };

    private static SchSymbol SymbolByRef(Schematic sch, string reference)
    {
        List<SchSymbol> matches = sch.Symbols
            .Where(s => string.Equals(s.Reference, reference, StringComparison.Ordinal))
            .ToList();
        return matches.Count switch
        {
            0 => throw new AiAnswerException($"unknown ref '{reference}'"),
            1 => matches[0],
            _ => throw new AiAnswerException(
                $"ambiguous ref '{reference}' ({matches.Count.ToString(CultureInfo.InvariantCulture)} units)"),
        };
    }

    private static SchSymbol SymbolById(Schematic sch, Guid uuid, string op) =>
        sch.Symbols.FirstOrDefault(s => s.Id == uuid)
        ?? throw new AiAnswerException($"{op} unknown symbol uuid '{uuid}'");

    private static List<IEditCommand> BuildRotate(SchSymbol sym, int target)
    {
        // The orientation is normalised into [0, 360), so -90 becomes 270 and 450 becomes 90
        // before it is counted in quarter turns.
        double current = (sym.Orientation % 360 + 360) % 360;
        int currentQuarters = (int)Math.Round(current / 90);
        if (Math.Abs(current - (currentQuarters * 90)) > 1e-6)
        {
            throw new AiAnswerException($"rotate_symbol {sym.Reference} current angle {Fmt(current)} is not a multiple of 90");
        }
        // The difference is taken mod 4 and made non-negative. For example, going from 270 to 0 is
        // (0 - 3) mod 4 = 1 step, and a target equal to the current angle yields no command at
        // all.
        int clockwiseSteps = ((target / 90 - currentQuarters) % 4 + 4) % 4;
        return clockwiseSteps == 0
            ? []
            : [SymbolRotation.CreateQuarterTurnCommand(sym, clockwiseSteps)];
    }

    private static RemoveItemCommand<SchSymbol> BuildDeletePower(Schematic sch, Guid uuid)
    {
        SchSymbol symbol = SymbolById(sch, uuid, "delete_power_symbol");
        if (!SchematicGeometry.Build(sch).IsPowerSymbol(symbol))
        {
            throw new AiAnswerException($"delete_power_symbol {uuid} is not a power symbol");
        }
        return new RemoveItemCommand<SchSymbol>(sch.Symbols, symbol, "AI: delete power symbol " + symbol.Reference);
    }

    private static RemoveItemCommand<SchWire> BuildDeleteWire(Schematic sch, Guid uuid)
    {
        SchWire wire = sch.Wires.FirstOrDefault(w => w.Id == uuid)
            ?? throw new AiAnswerException($"unknown wire uuid '{uuid}'");
        return new RemoveItemCommand<SchWire>(sch.Wires, wire, "AI: delete wire");
    }

    /// <summary>§6 AddWire: the path's ends resolve to a unique pin or to a
    /// point on an existing wire, via points snap to the grid or to a pin or
    /// wire-end coordinate in the crop, and every segment must be horizontal
    /// or vertical. Junctions are added where the new path needs them.</summary>
    private static List<IEditCommand> BuildAddWire(
        Schematic sch, AiEdit.AddWire w, string idScope, Box2L grownCrop)
    {
        var geometry = SchematicGeometry.Build(sch);
        // §6.2: the coordinates an off-grid point may snap to, computed once
        // per build.
        Anchors anchors = AnchorsIn(sch, geometry, grownCrop);
        // path[i]..path[i+1] are the new wire's segments, built against the
        // net as it was when this edit began.
        var path = new List<Vector2L> { Resolve(sch, geometry, w.From, "from", anchors) };
        // Via points only snap and are not checked against existing wires. Only the two ends must
        // join the existing net.
        path.AddRange(w.Via.Select((v, i) => Snap(v, "via[" + i.ToString(CultureInfo.InvariantCulture) + "]", anchors)));
        path.Add(Resolve(sch, geometry, w.To, "to", anchors));
        foreach (Vector2L p in path)
        {
            if (!grownCrop.Contains(p))
            {
                throw new AiAnswerException(
                    $"add_wire point {FmtMm(p)} is outside the crop box: only points the crop document shows may be wired");
            }
        }

        var commands = new List<IEditCommand>();
        var added = new List<SchWire>();
        for (int i = 0; i < path.Count - 1; i++)
        {
            Vector2L a = path[i];
            Vector2L b = path[i + 1];
            // A via that snaps onto the previous point would add a zero-length wire, so it is
            // refused rather than dropped.
            if (a == b)
            {
                throw new AiAnswerException($"add_wire has a zero-length segment at {FmtMm(a)}");
            }
            if (a.X != b.X && a.Y != b.Y)
            {
                throw new AiAnswerException(
                    $"add_wire segment {FmtMm(a)}-{FmtMm(b)} is not horizontal or vertical");
            }
            // §5.4: an edit's identity is its uuids, so each segment's id is
            // derived from the finding key, the edit index and the segment.
            var wire = new SchWire
            {
                Id = DeterministicIds.FromName($"{idScope}|{i}"),
                Start = a,
                End = b,
                HasExplicitUuid = true,
            };
            added.Add(wire);
            commands.Add(new AddItemCommand<SchWire>(sch.Wires, wire, "AI: add wire"));
        }
        commands.AddRange(JunctionsAtTees(sch, path, added, idScope));
        return commands;
    }

    /// <summary>§3.2/§6: a path point gets a junction when a wire passes
    /// through it mid-run or when the junction sweep says a dot is needed
    /// there, unless one is already present.</summary>
    private static List<IEditCommand> JunctionsAtTees(
        Schematic sch, List<Vector2L> path, List<SchWire> added, string idScope)
    {
        var commands = new List<IEditCommand>();
        var existing = sch.Junctions.Select(j => j.Position).ToHashSet();
        // Added wires count as well, because a path point can be the middle of another segment of
        // the same new path. For example, a via that doubles back across an earlier segment.
        List<SchWire> allWires = [.. sch.Wires, .. added];
        var otherEnds = JunctionSweep.PinEnds(sch);
        var otherWires = allWires.Select(w => (w.Start, w.End)).ToList();
        var otherBuses = sch.Buses.Select(b => (b.Start, b.End)).ToList();
        // Distinct leaves one candidate per coordinate even when the path visits a point twice,
        // and the junction id depends only on the point, so a repeat would reuse it.
        foreach (Vector2L point in path.Distinct())
        {
            bool mid = allWires.Exists(w => w.Start != w.End && point != w.Start && point != w.End && OnSegment(point, w.Start, w.End));
            // The existing-positions set doubles as a dedupe: Add returns false for a point that
            // already has a junction or that got one earlier in this loop.
            if ((mid || JunctionSweep.NeedsDot(otherWires, otherBuses, otherEnds, point)) && existing.Add(point))
            {
                var junction = new SchJunction
                {
                    Id = DeterministicIds.FromName(string.Create(CultureInfo.InvariantCulture,
                        $"{idScope}|junction|{point.X}|{point.Y}")),
                    Position = point,
                    HasExplicitUuid = true,
                };
                commands.Add(new AddItemCommand<SchJunction>(sch.Junctions, junction, "AI: add junction"));
            }
        }
        return commands;
    }

    /// <summary>Resolves an endpoint to the coordinate the new net joins at,
    /// or refuses: a pin must exist and be unique, and a point must lie on
    /// an existing wire.</summary>
    private static Vector2L Resolve(
        Schematic sch, SchematicGeometry geometry, WireEnd end, string name, Anchors anchors)
    {
        switch (end)
        {
            case WireEnd.Point point:
            {
                Vector2L p = Snap(point, name, anchors);
                // Any point on a wire counts, including its ends, so a point end may land on a
                // wire end as well as mid-run.
                if (!sch.Wires.Any(wire => OnSegment(p, wire.Start, wire.End)))
                {
                    throw new AiAnswerException(
                        $"add_wire {name} point {FmtMm(p)} is not on an existing wire");
                }
                return p;
            }
            case WireEnd.Pin pin:
            {
                List<SchSymbol> matches = sch.Symbols
                    .Where(s => string.Equals(s.Reference, pin.Ref, StringComparison.Ordinal))
                    .ToList();
                if (matches.Count == 0)
                {
                    throw new AiAnswerException($"unknown ref '{pin.Ref}'");
                }
                // All units sharing the ref are searched, so a pin number present in two units of
                // one part is ambiguous.
                List<Vector2L> pins = matches
                    .SelectMany(geometry.Pins)
                    .Where(q => string.Equals(q.PinNumber, pin.Number, StringComparison.Ordinal))
                    .Select(q => q.World)
                    .ToList();
                return pins.Count switch
                {
                    0 => throw new AiAnswerException($"unknown pin '{pin.Ref}.{pin.Number}'"),
                    1 => pins[0],
                    _ => throw new AiAnswerException($"ambiguous pin '{pin.Ref}.{pin.Number}'"),
                };
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(end), end, "unknown endpoint type");
        }
    }

    /// <summary>§6.2: the x and y coordinates of every pin and wire end
    /// inside the grown crop, which an off-grid point may snap to.</summary>
    private sealed record Anchors(SortedSet<long> Xs, SortedSet<long> Ys);

    private sealed record Scope(string FindingKey, Box2L GrownCrop);

    private static Anchors AnchorsIn(Schematic sch, SchematicGeometry geometry, Box2L grownCrop)
    {
        var anchors = new Anchors(new SortedSet<long>(), new SortedSet<long>());
        foreach (Vector2L p in sch.Symbols.SelectMany(geometry.Pins).Select(p => p.World)
            .Concat(sch.Wires.SelectMany(w => new[] { w.Start, w.End }))
            .Where(q => grownCrop.Contains(q)))
        {
            anchors.Xs.Add(p.X);
            anchors.Ys.Add(p.Y);
        }
        return anchors;
    }

    /// <summary>Points on the grid are used untouched; otherwise each axis
    /// snaps to the nearest anchor within 50 iu (0.005 mm), the lower one on
    /// a tie.</summary>
    private static Vector2L Snap(WireEnd.Point p, string name, Anchors anchors) => new(
        SnapAxis(p.X, name + ".x", "x", anchors.Xs),
        SnapAxis(p.Y, name + ".y", "y", anchors.Ys));

    private static long SnapAxis(double mm, string path, string axis, SortedSet<long> anchors)
    {
        // A coordinate that already sits on the grid is kept as is, even when a pin or wire end
        // lies within tolerance of it.
        if (Math.Abs(mm / GridMm - Math.Round(mm / GridMm)) <= 1e-6)
        {
            return Iu(mm);
        }
        long value = Iu(mm);
        // GetViewBetween includes both bounds, so an anchor exactly 50 iu away still qualifies.
        // For example, 12.7048 mm is 127_048 iu and would take an anchor at 127_000.
        SortedSet<long> candidates = anchors.GetViewBetween(
            value - SnapToleranceIu, value + SnapToleranceIu);
        return candidates.Count == 0
            ? throw new AiAnswerException(
                $"add_wire {path} {Fmt(mm)} is neither a multiple of 1.27 mm nor the {axis} of a pin or wire end in the crop")
            : candidates.OrderBy(a => Math.Abs(a - value)).ThenBy(a => a).First();
    }

    private static bool OnSegment(Vector2L p, Vector2L a, Vector2L b) =>
        (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X) == 0 &&
        p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X) &&
        p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
}
