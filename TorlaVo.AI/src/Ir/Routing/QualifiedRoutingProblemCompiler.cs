/*
 * Turns one routing intent of a verified design revision into an immutable
 * QualifiedRoutingProblem, or into a rejection that carries every issue found. Compile first
 * proves the root against its revision history and expected hash. It then checks the intent's
 * scope, the closed set of six role-bound input artifacts, and a strict parse of the PCB, the
 * project JSON, the empty custom rules and the materialization manifest. Next it resolves the
 * allowed copper layer, gathers the applicable constraints, and compiles each allowed net into a
 * materialization binding, endpoint bindings and a net rule profile. A physical-closure compiler
 * and the problem constructor then close the result. All findings accumulate in one
 * CompilationFindings instance shared by the helpers, and Compile rejects at fixed checkpoints
 * once any finding exists, so each later stage can rely on the checks before it.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Collections.Immutable;
using TorlaVo.AI.Ir.Materialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Constraints;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>Deterministic bounded compiler for exact, named single-layer, zero-via net obligations.</summary>
internal static class QualifiedRoutingProblemCompiler
{
    /// <summary>
    /// Identity pair written into every compiled problem alongside the router and policy identities
    /// taken from the input.
    /// </summary>
    internal const string CompilerId = "torlavo.routing.problem-compiler";
    internal const string CompilerVersion = "v1";
    /// <summary>
    /// Because throwOnInvalidBytes is set, malformed UTF-8 raises DecoderFallbackException instead
    /// of being replaced with substitute characters. TryDecodeUtf8 turns that exception into a
    /// finding.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Whitelists of the only JSON property names accepted in the project file. Any other name in
    /// net_settings, in a net class, in board.design_settings or in its rules object makes the
    /// project an unsupported shape. Comparison is ordinal, so a key with different casing also
    /// counts as unknown.
    /// </summary>
    private static readonly HashSet<string> SupportedNetSettingsProperties = new(StringComparer.Ordinal)
    {
        "classes", "netclass_assignments", "netclass_patterns"
    };
    private static readonly HashSet<string> SupportedNetClassProperties = new(StringComparer.Ordinal)
    {
        "name", "clearance", "track_width", "via_diameter", "via_drill"
    };
    private static readonly HashSet<string> SupportedDesignSettingsProperties = new(StringComparer.Ordinal)
    {
        "net_settings", "rules"
    };
    private static readonly HashSet<string> SupportedProjectRuleProperties = new(StringComparer.Ordinal)
    {
        "min_clearance", "min_track_width", "min_via_diameter", "min_via_drill", "min_copper_edge_clearance"
    };

    /// <summary>
    /// Findings are accumulated rather than thrown. The method returns Rejected at fixed
    /// checkpoints once any exist, so one call can report several independent problems from the
    /// same stage. A problem is built only when every stage and the physical closure succeed.
    /// </summary>
    internal static QualifiedRoutingCompilationResult Compile(QualifiedRoutingCompilerInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var findings = new CompilationFindings();
        // Every later check reads the root, so a failed chain or hash check rejects at once,
        // before any other finding is gathered.
        if (!TryVerifyRoot(input, findings)) return findings.Rejected();

        var root = input.CurrentRoot;
        // Both support failures are recorded together with the constraint-set check below, ahead
        // of the shared checkpoint, so a root that is unsupported in several ways reports each
        // way.
        if (!root.LogicalDesignGraph.IsSupportedForQualification ||
            !root.PhysicalDesignPlan.IsSupportedForQualification)
            findings.Add(QualifiedRoutingCompilationIssueCode.SourceRootUnsupported, root.PackageId.ToString(),
                "The source revision uses logical or physical contracts outside the qualified v1 surface.");

        var constraintSupport = root.ConstraintSet.AssessSupport();
        if (!constraintSupport.IsSchemaSupported || !constraintSupport.IsQualifiable)
        {
            // The subject is the first unsupported constraint that blocks qualification. When no
            // constraint is singled out, for example on a schema-only failure, the constraint
            // set's schema ID is used instead.
            var subject = constraintSupport.UnsupportedConstraints.FirstOrDefault(static value => value.BlocksQualification)
                ?.ConstraintId.ToString() ?? root.ConstraintSet.SchemaId;
            findings.Add(QualifiedRoutingCompilationIssueCode.ConstraintSetUnsupported, subject,
                "The constraint set contains a schema or mandatory constraint that cannot be qualified.");
        }
        if (findings.HasIssues) return findings.Rejected();

        // The intent is selected by ID equality and must match exactly once. Zero matches and
        // duplicate matches are separate findings, and both reject at once because nothing after
        // this can proceed without exactly one intent.
        var requestedMatches = root.PhysicalDesignPlan.RoutingIntents
            .Where(value => value.Id == input.RequestedRoutingIntentId).ToArray();
        if (requestedMatches.Length == 0)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.RoutingIntentMissing, input.RequestedRoutingIntentId.ToString(),
                "The requested routing intent is absent from the current revision.");
            return findings.Rejected();
        }
        if (requestedMatches.Length != 1)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.RoutingIntentAmbiguous, input.RequestedRoutingIntentId.ToString(),
                "The requested routing intent is not unique in the current revision.");
            return findings.Rejected();
        }

        var intent = requestedMatches[0];
        // An existing approved plan is recorded but does not stop the run, so the intent-scope
        // checks that follow still report in the same rejection.
        if (root.PhysicalDesignPlan.ApprovedRoutingPlan is not null)
            findings.Add(QualifiedRoutingCompilationIssueCode.ExistingApprovedRoutingPlan,
                root.PhysicalDesignPlan.ApprovedRoutingPlan.Id.ToString(),
                "The initial compiler will not replace an already approved routing plan.");
        ValidateIntentFrontier(intent, findings);

        // The closure helper returns null when any finding exists, including findings from the
        // intent checks above. The null test and the HasIssues test together therefore stop the
        // run on any earlier problem.
        var inputClosure = TryBuildInputClosure(input, root, findings);
        if (inputClosure is null || findings.HasIssues) return findings.Rejected();
        var source = TryMaterializeSource(inputClosure, root, input.ExpectedCurrentRevisionHash, findings);
        if (source is null || findings.HasIssues) return findings.Rejected();

        // Layer compilation and constraint discovery both run before the checkpoint, so layer and
        // constraint findings surface together. TryCompileAllowedLayer can return a layer ID while
        // also adding findings, which is why both HasValue and HasIssues are tested.
        var allowedLayer = TryCompileAllowedLayer(root, intent, source, findings);
        var applicableConstraints = FindApplicableConstraints(root, intent);
        ValidateApplicableConstraintFrontier(intent, applicableConstraints, findings);
        if (!allowedLayer.HasValue || findings.HasIssues) return findings.Rejected();

        // CompileNets fills these three lists in step. A net contributes its materialization
        // binding, its endpoint bindings and its rule profile only when all of them compile, so
        // each rule profile corresponds to one materialization binding.
        var materializations = new List<QualifiedRoutingMaterializationBinding>();
        var endpoints = new List<QualifiedRoutingEndpointBinding>();
        var rules = new List<QualifiedRoutingNetRuleProfile>();
        CompileNets(root, intent, source, inputClosure, applicableConstraints,
            allowedLayer.Value, materializations, endpoints, rules, findings);
        if (findings.HasIssues) return findings.Rejected();

        // A named constraint can pass the applicability checks yet feed no net rule. For example,
        // a named net-class constraint whose census contains none of the allowed nets is never
        // selected by CompileNetRule, so it is reported here rather than ignored.
        var compiledConstraintIds = rules.SelectMany(static value => value.SourceConstraintIds).ToHashSet();
        foreach (var constraintId in intent.ConstraintIds.Where(constraintId => !compiledConstraintIds.Contains(constraintId)))
            findings.Add(QualifiedRoutingCompilationIssueCode.RoutingObligationUnsupported, constraintId.ToString(),
                "An explicitly named routing constraint did not compile into typed authority.");
        if (findings.HasIssues) return findings.Rejected();

        // The closure has already proved that each role appears once, so these lookups find
        // exactly one binding. The outline and stackup bytes go to the physical-closure compiler
        // unchanged.
        var outline = inputClosure.Binding("outline");
        var stackup = inputClosure.Binding("stackup");
        var project = inputClosure.Binding("project");
        // Project class names are passed sorted ordinally, which keeps the compiled input
        // independent of dictionary enumeration order.
        var physical = QualifiedRoutingPhysicalClosureCompiler.Compile(new QualifiedRoutingPhysicalClosureCompilerInput(
            root, intent, source.Board, source.Syntax,
            outline.InputId, inputClosure.Content(outline).ExactBytes,
            stackup.InputId, inputClosure.Content(stackup).ExactBytes,
            project.InputId, source.Project.Classes.Keys.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            source.Project.Assignments, source.Project.MinEdgeClearanceNm,
            materializations, endpoints, rules));
        if (!physical.IsComplete)
        {
            // Physical issues are copied with their own disposition, while most local findings use
            // the default Indeterminate.
            foreach (var issue in physical.Issues) findings.Add(issue.Code, issue.Disposition, issue.Subject, issue.Diagnostic);
            return findings.Rejected();
        }

        // The problem constructor and RequireClosure validate the assembled values.
        // ArgumentException or InvalidOperationException from either becomes a
        // SourceRootUnsupported finding; any other exception type still propagates.
        try
        {
            var problem = new QualifiedRoutingProblem(
                "torlavo.ai.qualified-routing-problem", 1, root.PackageId,
                root.PhysicalDesignPlan.BoardSetup.Id, input.ExpectedCurrentRevisionHash,
                intent.Id, CanonicalDesignJson.ComputeHash(intent),
                CompilerId, CompilerVersion, input.RouterId, input.RouterVersion,
                input.PolicyId, input.PolicyVersion, intent.AllowedNetIds, input.Inputs,
                materializations, endpoints, physical.RequireClosure(), rules,
                null, null, null, null, null);
            return QualifiedRoutingCompilationResult.Compiled(problem);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.SourceRootUnsupported, root.PackageId.ToString(),
                "The compiled values did not close under the immutable routing-problem contract.");
            return findings.Rejected();
        }
    }

    /// <summary>
    /// Recomputes the current root's revision hash from the root and its history, then compares it
    /// with the caller's expected hash. Argument, operation, format and overflow exceptions raised
    /// while hashing a malformed chain become a SourceRootInvalid finding. Returning false makes
    /// Compile reject without further checks.
    /// </summary>
    private static bool TryVerifyRoot(QualifiedRoutingCompilerInput input, CompilationFindings findings)
    {
        DesignRevisionHash computedHash;
        try
        {
            var root = input.CurrentRoot;
            // Revision 1 is the genesis: it must arrive with an empty history and is hashed on its
            // own.
            if (root.Revision == 1)
            {
                if (!input.PredecessorHistory.IsEmpty)
                    throw new InvalidOperationException("Genesis cannot have predecessor history.");
                computedHash = DesignRevisionHasher.Compute(root);
            }
            else
            {
                // A later revision needs exactly Revision - 1 history entries. The last entry is
                // the immediate predecessor and all earlier entries are ancestors. For revision 3
                // the history holds two roots: the second is the predecessor and the first is the
                // only ancestor. For revision 2 the ancestor list is empty. The int.MaxValue guard
                // rejects a count that no array length could match.
                if (root.Revision - 1 > int.MaxValue || input.PredecessorHistory.Length != root.Revision - 1)
                    throw new InvalidOperationException("A non-genesis root requires complete history.");
                var predecessor = input.PredecessorHistory[^1];
                var ancestors = input.PredecessorHistory.Length == 1
                    ? Array.Empty<DesignRevisionRoot>()
                    : input.PredecessorHistory.ToArray()[..^1];
                computedHash = DesignRevisionHasher.ComputeSuccessor(predecessor, root, ancestors);
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.SourceRootInvalid, input.CurrentRoot.PackageId.ToString(),
                "The current root and its complete genesis-rooted history are not a valid revision chain.");
            return false;
        }

        // An expected hash that is not known never matches, so the caller must supply a concrete
        // hash. A computed hash that differs from it rejects as well.
        if (!input.ExpectedCurrentRevisionHash.IsKnown || computedHash != input.ExpectedCurrentRevisionHash)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.SourceRevisionHashMismatch, input.CurrentRoot.PackageId.ToString(),
                "The expected revision hash does not bind the exact current root and history.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Records every way the intent falls outside what this compiler accepts, without stopping at
    /// the first: no nets, other than one layer, a non-zero via budget, or any excluded region.
    /// TryCompileAllowedLayer only returns null on a wrong layer count, so that finding is added
    /// once, here.
    /// </summary>
    private static void ValidateIntentFrontier(RoutingIntent intent, CompilationFindings findings)
    {
        if (intent.AllowedNetIds.Count == 0)
            findings.Add(QualifiedRoutingCompilationIssueCode.NetScopeEmpty, intent.Id.ToString(),
                "A routing problem requires at least one explicitly allowed logical net.");
        if (intent.AllowedLayerKeys.Count != 1)
            findings.Add(QualifiedRoutingCompilationIssueCode.LayerScopeUnsupported, intent.Id.ToString(),
                "Compiler v1 requires exactly one allowed copper layer.");
        if (intent.ViaBudget != 0)
            findings.Add(QualifiedRoutingCompilationIssueCode.ViaBudgetUnsupported, intent.Id.ToString(),
                "Compiler v1 requires an explicit zero-via budget.");
        if (intent.ExcludedRegionIds.Count != 0)
            findings.Add(QualifiedRoutingCompilationIssueCode.RoutingObligationUnsupported, intent.Id.ToString(),
                "Excluded regions require the typed keepout compiler planned for the next frontier.");
    }

    /// <summary>
    /// Proves that the caller's bindings and byte payloads form one closed, exact set consistent
    /// with the current root, and returns them indexed by role and ID. Early returns cover
    /// structural problems that would make later lookups throw. The remaining checks accumulate
    /// findings, and null is returned if anything at all has been recorded.
    /// </summary>
    private static InputClosure? TryBuildInputClosure(
        QualifiedRoutingCompilerInput input,
        DesignRevisionRoot root,
        CompilationFindings findings)
    {
        // Input IDs and artifact relative paths must both be distinct under ordinal comparison. A
        // repeat of either rejects with the same finding.
        if (input.Inputs.Select(static value => value.InputId).Distinct(StringComparer.Ordinal).Count() != input.Inputs.Length ||
            input.Inputs.Select(static value => value.Artifact.RelativePath).Distinct(StringComparer.Ordinal).Count() != input.Inputs.Length)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.InputRoleClosureInvalid, null,
                "Routing input IDs must be unique.");
            return null;
        }

        string[] requiredRoles =
        [
            "source-pcb",
            "project",
            "design-rules",
            "outline",
            "stackup",
            "materialization-manifest"
        ];
        // Each of the six roles must appear exactly once and no other role may appear. Seven
        // inputs with one role repeated, or six inputs with one unknown role, both fail. This
        // guarantees that SingleRole and InputClosure.Binding later find exactly one match.
        if (requiredRoles.Any(role => input.Inputs.Count(value => value.Role == role) != 1) ||
            input.Inputs.Any(value => !requiredRoles.Contains(value.Role, StringComparer.Ordinal)))
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.InputRoleClosureInvalid, null,
                "Compiler v1 requires exactly the six singleton PCB/project/rules/outline/stackup/materialization inputs.");
            return null;
        }

        // Payload IDs must be distinct and must equal the set of binding IDs. Every binding then
        // has exactly one payload and no payload is left unbound, so the dictionary indexer below
        // cannot miss.
        if (input.InputContents.Select(static value => value.InputId).Distinct(StringComparer.Ordinal).Count() != input.InputContents.Length ||
            !input.Inputs.Select(static value => value.InputId).ToHashSet(StringComparer.Ordinal)
                .SetEquals(input.InputContents.Select(static value => value.InputId)))
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.InputContentClosureInvalid, null,
                "Every routing input requires exactly one same-ID exact-byte payload and no extras.");
            return null;
        }

        var contentsById = input.InputContents.ToDictionary(static value => value.InputId, StringComparer.Ordinal);
        foreach (var binding in input.Inputs)
        {
            // The hash is recomputed from the exact bytes and compared with the bound content
            // hash. The loop continues after a mismatch, so every mismatching input is named.
            if (ArtifactHash.Compute(contentsById[binding.InputId].ExactBytes.Span) != binding.Artifact.ContentHash)
                findings.Add(QualifiedRoutingCompilationIssueCode.InputContentHashMismatch, binding.InputId,
                    "The exact input bytes do not reproduce the bound artifact hash.");
        }

        // Artifacts are compared through their canonical JSON serialization. The materialization
        // manifest is exempt from this authority check; it is bound to the root through the reader
        // and validator in TryMaterializeSource instead.
        var authoritativeArtifacts = root.AuthoritativeInputs.Select(static value => ArtifactKey(value.Artifact)).ToHashSet(StringComparer.Ordinal);
        foreach (var binding in input.Inputs.Where(binding => binding.Role != "materialization-manifest" &&
            !authoritativeArtifacts.Contains(ArtifactKey(binding.Artifact))))
            findings.Add(QualifiedRoutingCompilationIssueCode.InputNotAuthoritative, binding.InputId,
                "The input artifact is not an exact authoritative input of the current root.");

        var project = SingleRole(input.Inputs, "project");
        var rules = SingleRole(input.Inputs, "design-rules");
        var outline = SingleRole(input.Inputs, "outline");
        var stackup = SingleRole(input.Inputs, "stackup");
        var setup = root.PhysicalDesignPlan.BoardSetup;
        // The board setup must reference exactly the outline and stackup inputs and exactly two
        // rule sets. Those two must be the project and custom-rules artifacts, in either order.
        var requiredSetupFiles = new HashSet<string>(StringComparer.Ordinal) { ArtifactKey(project.Artifact), ArtifactKey(rules.Artifact) };
        if (!CanonicalArtifactEquals(setup.Outline, outline.Artifact) ||
            !CanonicalArtifactEquals(setup.Stackup, stackup.Artifact) ||
            setup.RuleSets.Count != 2 || !requiredSetupFiles.SetEquals(setup.RuleSets.Select(ArtifactKey)))
            findings.Add(QualifiedRoutingCompilationIssueCode.PhysicalInputBindingMismatch, setup.Id.ToString(),
                "Outline, stackup, project, and custom-rule inputs do not exactly match the board setup.");

        // After their fixed suffixes are removed, the PCB, project and custom-rules paths must
        // share one stem. For example, boards/a.kicad_pcb, boards/a.kicad_pro and
        // boards/a.kicad_dru share boards/a and pass. A PCB path without the .kicad_pcb suffix
        // yields a null stem and fails. Suffix matching is ordinal and case-sensitive.
        var boardStem = RemoveArtifactSuffix(
            SingleRole(input.Inputs, "source-pcb").Artifact.RelativePath, ".kicad_pcb");
        if (boardStem is null || !string.Equals(RemoveArtifactSuffix(project.Artifact.RelativePath, ".kicad_pro"), boardStem, StringComparison.Ordinal) ||
            !string.Equals(RemoveArtifactSuffix(rules.Artifact.RelativePath, ".kicad_dru"), boardStem, StringComparison.Ordinal))
            findings.Add(QualifiedRoutingCompilationIssueCode.PhysicalInputBindingMismatch, setup.Id.ToString(),
                "PCB, project, and custom-rule artifacts must share one exact portable project stem.");

        // Inputs missing from the authoritative artifacts were already reported above, so they are
        // skipped here. For the rest, the root must classify the PCB as imported-design and every
        // other non-manifest role as physical-definition.
        var authoritativeByArtifact = root.AuthoritativeInputs.ToDictionary(value => ArtifactKey(value.Artifact), StringComparer.Ordinal);
        foreach (var binding in input.Inputs.Where(binding => binding.Role != "materialization-manifest"))
        {
            if (!authoritativeByArtifact.TryGetValue(ArtifactKey(binding.Artifact), out var authority)) continue;
            var expectedKind = binding.Role == "source-pcb"
                ? "imported-design" : "physical-definition";
            if (!string.Equals(authority.Kind, expectedKind, StringComparison.Ordinal))
                findings.Add(QualifiedRoutingCompilationIssueCode.InputNotAuthoritative, binding.InputId,
                    $"The root classifies this routing input as '{authority.Kind}', not '{expectedKind}'.");
        }

        return findings.HasIssues ? null : new InputClosure(input.Inputs, contentsById);
    }

    /// <summary>
    /// Decodes and parses the source PCB and the project, checks their supported shapes, and loads
    /// the project rules into the board model. It then verifies the materialization manifest
    /// against the root and the board. The parsed model, its raw syntax tree, the project snapshot
    /// and the validated manifest body are returned together, because later steps need both the
    /// model and the raw syntax.
    /// </summary>
    private static SourceMaterialization? TryMaterializeSource(
        InputClosure closure,
        DesignRevisionRoot root,
        DesignRevisionHash expectedRevisionHash,
        CompilationFindings findings)
    {
        var sourcePcb = closure.Binding("source-pcb");
        var projectBinding = closure.Binding("project");
        var rulesBinding = closure.Binding("design-rules");
        var manifestBinding = closure.Binding("materialization-manifest");
        // Both payloads must be strict UTF-8 before parsing. Because of the short-circuit, a bad
        // PCB payload is reported without decoding the project.
        if (!TryDecodeUtf8(closure.Content(sourcePcb).ExactBytes, QualifiedRoutingCompilationIssueCode.SourceBoardBytesInvalid, sourcePcb.InputId, findings, out var sourceText) ||
            !TryDecodeUtf8(closure.Content(projectBinding).ExactBytes, QualifiedRoutingCompilationIssueCode.ProjectBytesInvalid, projectBinding.InputId, findings, out var projectText))
            return null;

        SExprNode syntax;
        Board board;
        try
        {
            // The syntax tree is parsed separately from the board model for two reasons: parser
            // recovery can be detected and refused, and later checks can inspect raw nodes such as
            // the layer table. Any recovery rejects, even if a usable tree was produced.
            var parsedSyntax = SExprParser.Parse(sourceText, out var recoveries);
            if (recoveries.Count != 0)
            {
                findings.Add(QualifiedRoutingCompilationIssueCode.SourceBoardRecoveryRequired, sourcePcb.InputId,
                    "Qualified routing will not consume PCB syntax that required parser recovery.");
                return null;
            }
            if (!string.Equals(parsedSyntax.Keyword, "kicad_pcb", StringComparison.Ordinal))
                throw new ParseException("Expected a kicad_pcb root.", parsedSyntax.Line);
            syntax = parsedSyntax;
            // The board model is parsed from the same decoded text as the syntax tree.
            board = KicadPcbParser.Parse(sourceText);
        }
        catch (Exception exception) when (exception is ParseException or FormatException or OverflowException or ArgumentException)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.SourceBoardBytesInvalid, sourcePcb.InputId,
                "The exact source PCB bytes are not a complete supported KiCad board.");
            return null;
        }
        // This shape finding does not return, so project and custom-rule problems are still
        // gathered before the checkpoint below. Exactly one layers node is required because
        // TryCompileAllowedLayer later takes it with Single. Net classes declared in the PCB are
        // refused because class definitions must come from the project alone.
        if (!board.HasFileNetTable || syntax.FindChildren("layers").Count() != 1 || syntax.FindChildren("net_class").Any() ||
            !BoardOutlineService.AnalyzeBoardOutline(board).IsValid)
            findings.Add(QualifiedRoutingCompilationIssueCode.SourceBoardShapeUnsupported, sourcePcb.InputId,
                "Compiler v1 requires an explicit net/layer table, a valid closed board outline, and project-only net classes.");

        var project = TryReadProjectRules(projectText, projectBinding.InputId, findings);
        // The custom-rules artifact must be exactly zero bytes; any content, even whitespace, is
        // unsupported.
        if (closure.Content(rulesBinding).ExactBytes.Length != 0)
            findings.Add(QualifiedRoutingCompilationIssueCode.CustomRulesUnsupported, rulesBinding.InputId,
                "Compiler v1 accepts only an exact empty custom-rules artifact.");
        if (project is null || findings.HasIssues) return null;

        // Loading the project rules mutates the board, so this call must follow the snapshot read.
        // The board's materialized minimums are then compared field by field with the separately
        // parsed snapshot, and any custom DRC rule or mismatched minimum rejects.
        KicadProjectLoader.LoadDesignRulesFromContent(board, projectText);
        if (board.DrcRules.Count != 0 || board.Setup.MinCopperClearance != project.MinCopperClearanceNm ||
            board.Setup.MinTrackWidth != project.MinTrackWidthNm || board.Setup.MinViaDiameter != project.MinViaDiameterNm ||
            board.Setup.MinViaDrill != project.MinViaDrillNm || board.Setup.MinEdgeClearance != project.MinEdgeClearanceNm)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.ProjectShapeUnsupported, projectBinding.InputId,
                "The strict project projection did not materialize into the expected board rules.");
            return null;
        }

        // The reader is given the package, board setup, expected revision hash, logical-graph hash
        // and source PCB artifact to check the manifest against. On failure, its issue code is
        // quoted in the diagnostic.
        var manifestRead = QualifiedBoardMaterializationArtifactReader.Read(
            closure.Content(manifestBinding).ExactBytes, manifestBinding.Artifact, root.PackageId,
            root.PhysicalDesignPlan.BoardSetup.Id, expectedRevisionHash,
            CanonicalDesignJson.ComputeHash(root.LogicalDesignGraph), sourcePcb.Artifact);
        if (!manifestRead.IsComplete)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.MaterializationManifestInvalid, manifestBinding.InputId,
                $"The board-materialization manifest failed strict read-back ({manifestRead.Issue?.Code}).");
            return null;
        }

        var manifest = manifestRead.RequireArtifact().Document.Body;
        // The manifest is validated against the root, the parsed board and the raw syntax
        // together. Each validator issue is translated through MapMaterializationIssue, and all of
        // them are reported, not just the first.
        var manifestValidation = QualifiedBoardMaterializationValidator.Validate(root, board, syntax, manifest);
        if (!manifestValidation.IsValid)
        {
            foreach (var issue in manifestValidation.Issues)
                findings.Add(MapMaterializationIssue(issue.Code), issue.Subject, issue.Diagnostic);
            return null;
        }
        return new SourceMaterialization(board, syntax, project, manifestValidation.RequireBody());
    }

    /// <summary>
    /// Resolves the single allowed layer key to a LayerId, then checks it against the layer map,
    /// the authoritative stackup, the raw PCB layer table and the parsed layer descriptor. Null is
    /// returned only when there is not exactly one key or the name is unknown. Otherwise the ID is
    /// returned even if findings were added, and the caller rejects on those findings.
    /// </summary>
    private static LayerId? TryCompileAllowedLayer(
        DesignRevisionRoot root,
        RoutingIntent intent,
        SourceMaterialization source,
        CompilationFindings findings)
    {
        if (intent.AllowedLayerKeys.Count != 1) return null;
        var layerKey = intent.AllowedLayerKeys[0];
        // The key must round-trip: it must resolve to a layer ID whose canonical name equals the
        // key ordinally. A key that resolves but differs from the canonical name in spelling or
        // case is rejected.
        if (!LayerNameMap.TryGetLayerId(layerKey, out var layerId) ||
            !string.Equals(LayerNameMap.GetLayerName(layerId), layerKey, StringComparison.Ordinal))
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.LayerNameUnknown, layerKey,
                "The allowed layer key is not one canonical KiCad layer name.");
            return null;
        }
        // The non-copper and disabled-layer findings carry the Unsatisfiable disposition. Every
        // other layer finding uses the default Indeterminate.
        if (!layerId.IsCopperLayer())
            findings.Add(QualifiedRoutingCompilationIssueCode.LayerNotCopper, QualifiedRoutingCompilationIssueDisposition.Unsatisfiable, layerKey,
                "The exact allowed layer is not copper.");
        // The authoritative stackup must hold this key exactly once, with the kind signal.
        var stackupLayers = root.PhysicalDesignPlan.BoardSetup.Layers.Where(value => string.Equals(value.Key, layerKey, StringComparison.Ordinal)).ToArray();
        if (stackupLayers.Length != 1 || !string.Equals(stackupLayers[0].Kind, "signal", StringComparison.Ordinal))
            findings.Add(QualifiedRoutingCompilationIssueCode.LayerStackupMismatch, layerKey,
                "The allowed trace layer is not exactly one signal layer in the authoritative stackup.");

        // Single cannot throw here because the source shape check required exactly one layers
        // node. Layer rows are child lists whose second value is the layer name. The first value
        // must parse as an invariant integer equal to the canonical KiCad ordinal, and the third
        // must be signal. A missing, repeated or disagreeing row, or a layer that appears other
        // than once in the board's layer order, yields one combined finding.
        var layersNode = source.Syntax.FindChildren("layers").Single();
        var rows = layersNode.Children.Where(value => value.IsList).Where(value => string.Equals(value.GetChildValue(1), layerKey, StringComparison.Ordinal)).ToArray();
        if (rows.Length != 1 || !int.TryParse(rows[0].GetChildValue(0), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowOrdinal) ||
            rowOrdinal != LayerNameMap.GetKiCadOrdinal(layerId) || !string.Equals(rows[0].GetChildValue(2), "signal", StringComparison.Ordinal) ||
            source.Board.LayerOrder.Count(value => value == layerId) != 1)
            findings.Add(QualifiedRoutingCompilationIssueCode.LayerDeclarationAmbiguous, layerKey,
                "The PCB layer row is missing, duplicated, non-signal, or uses a noncanonical ordinal.");
        // The parsed descriptor is checked independently of the raw row. A disagreement between
        // the parser's model and the canonical ordinal or type is therefore reported even when the
        // raw row passes.
        if (!source.Board.LayerDescriptors.TryGetValue(layerId, out var descriptor))
            findings.Add(QualifiedRoutingCompilationIssueCode.LayerNotDeclared, layerKey,
                "The allowed copper layer is absent from the materialized board stackup.");
        else
        {
            if (!descriptor.IsEnabled)
                findings.Add(QualifiedRoutingCompilationIssueCode.LayerDisabled, QualifiedRoutingCompilationIssueDisposition.Unsatisfiable, layerKey,
                    "The exact allowed copper layer is disabled on the materialized board.");
            if (descriptor.Ordinal != LayerNameMap.GetKiCadOrdinal(layerId) || !string.Equals(descriptor.LayerType, "signal", StringComparison.Ordinal))
                findings.Add(QualifiedRoutingCompilationIssueCode.LayerDeclarationAmbiguous, layerKey,
                    "The parsed layer descriptor disagrees with its canonical KiCad identity.");
        }
        return layerId;
    }

    /// <summary>
    /// Collects the constraints the intent must honour. These are the constraints named explicitly,
    /// those pulled in through the board's net-class defaults, those on excluded regions and on
    /// zones of allowed nets, and any mandatory constraint whose census touches the routing scope.
    /// The result is sorted ordinally by ID string, so downstream output is deterministic.
    /// </summary>
    private static DesignConstraint[] FindApplicableConstraints(DesignRevisionRoot root, RoutingIntent intent)
    {
        var named = intent.ConstraintIds.ToHashSet();
        // Until the board defaults are processed, the scope holds only the allowed net IDs. A
        // net-class default is therefore admitted only if its census touches one of those nets,
        // and the scope is widened only afterwards.
        var scope = intent.AllowedNetIds.Select(static value => value.Value).ToHashSet();

        // The board defaults are typed references, not name lookups. Selecting a
        // net-class default must not admit an unrelated class.
        foreach (var constraintId in root.PhysicalDesignPlan.BoardSetup.NetClassConstraintIds)
        {
            // A default ID that is absent from the constraint set yields null and is skipped here.
            // It is reported later only if the intent also names it.
            var constraint = root.ConstraintSet.Constraints.SingleOrDefault(value => value.Id == constraintId);
            if (constraint is not null && ConstraintCensus(constraint).Overlaps(scope))
                named.Add(constraintId);
        }
        // The widened scope adds the intent itself, the board setup, the excluded regions, and the
        // rails and zones on allowed nets. Mandatory constraints aimed at any of these count as
        // applicable even when not named.
        scope.Add(intent.Id.Value);
        scope.Add(root.PhysicalDesignPlan.BoardSetup.Id.Value);
        scope.UnionWith(intent.ExcludedRegionIds.Select(static value => value.Value));
        scope.UnionWith(root.LogicalDesignGraph.Rails.Where(value => intent.AllowedNetIds.Contains(value.NetId)).Select(static value => value.Id.Value));
        scope.UnionWith(root.PhysicalDesignPlan.Zones.Where(value => intent.AllowedNetIds.Contains(value.NetId)).Select(static value => value.Id.Value));
        // Constraints attached to excluded regions and to zones on allowed nets join the named
        // set, which admits them whatever their applicability value.
        foreach (var region in root.PhysicalDesignPlan.Regions.Where(value => intent.ExcludedRegionIds.Contains(value.Id)))
            named.UnionWith(region.ConstraintIds);
        foreach (var zone in root.PhysicalDesignPlan.Zones.Where(value => intent.AllowedNetIds.Contains(value.NetId)))
            named.UnionWith(zone.ConstraintIds);

        return root.ConstraintSet.Constraints
            .Where(constraint => named.Contains(constraint.Id) ||
                (string.Equals(constraint.Applicability, "mandatory", StringComparison.Ordinal) &&
                 ConstraintCensus(constraint).Overlaps(scope)))
            .OrderBy(value => value.Id.ToString(), StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Refuses any applicable constraint that this compiler cannot represent: each one must be
    /// mandatory, hard and of kind net-class. The second loop reports named IDs missing from the
    /// applicable list. Every named constraint that exists in the set is applicable, so this
    /// happens when a named ID is absent from the constraint set.
    /// </summary>
    private static void ValidateApplicableConstraintFrontier(
        RoutingIntent intent,
        DesignConstraint[] applicable,
        CompilationFindings findings)
    {
        foreach (var mandatory in applicable.Where(constraint =>
                     !string.Equals(constraint.Applicability, "mandatory", StringComparison.Ordinal) ||
                     !string.Equals(constraint.Strength, "hard", StringComparison.Ordinal) ||
                     !string.Equals(constraint.Kind, "net-class", StringComparison.Ordinal)))
            findings.Add(QualifiedRoutingCompilationIssueCode.RoutingObligationUnsupported, mandatory.Id.ToString(),
                "Compiler v1 can preserve only mandatory-hard net-class obligations; no other applicable meaning is dropped.");

        foreach (var constraintId in intent.ConstraintIds.Where(id => applicable.All(value => value.Id != id)))
            findings.Add(QualifiedRoutingCompilationIssueCode.RoutingObligationUnsupported, constraintId.ToString(),
                "An explicitly named routing constraint has no applicable typed scope.");
    }

    /// <summary>
    /// Compiles each allowed net in ordinal order of its ID string, so the output lists are
    /// deterministic. Each failure records a finding and moves on to the next net, which lets one
    /// call report problems on several nets. A net reaches the output lists only after its logical,
    /// board, manifest and rule checks all pass.
    /// </summary>
    private static void CompileNets(
        DesignRevisionRoot root,
        RoutingIntent intent,
        SourceMaterialization source,
        InputClosure closure,
        DesignConstraint[] applicableConstraints,
        LayerId allowedLayer,
        List<QualifiedRoutingMaterializationBinding> materializations,
        List<QualifiedRoutingEndpointBinding> endpoints,
        List<QualifiedRoutingNetRuleProfile> rules,
        CompilationFindings findings)
    {
        var logicalByNet = root.LogicalDesignGraph.Nets.ToDictionary(static value => value.Id);
        // Names shared by two or more logical nets anywhere in the graph, not only among the
        // allowed nets. The board net is looked up by name, so a shared name could not identify
        // one net.
        var duplicateLogicalNames = root.LogicalDesignGraph.Nets.GroupBy(static value => value.Name, StringComparer.Ordinal)
            .Where(static value => value.Skip(1).Any()).Select(static value => value.Key).ToHashSet(StringComparer.Ordinal);
        // These sets span all nets of the intent. If two allowed logical nets resolve to the same
        // board name or code, the second one fails the bijectivity check.
        var materializedNetNames = new HashSet<string>(StringComparer.Ordinal);
        var materializedNetCodes = new HashSet<int>();
        var manifestPartsById = source.Manifest.Parts.ToDictionary(static value => value.PartId);

        foreach (var netId in intent.AllowedNetIds.OrderBy(static value => value.ToString(), StringComparer.Ordinal))
        {
            if (!logicalByNet.TryGetValue(netId, out var logicalNet))
            {
                findings.Add(QualifiedRoutingCompilationIssueCode.LogicalNetMissing, netId.ToString(),
                    "The allowed logical net is absent from the current graph.");
                continue;
            }
            if (duplicateLogicalNames.Contains(logicalNet.Name))
            {
                findings.Add(QualifiedRoutingCompilationIssueCode.LogicalNetNameAmbiguous, logicalNet.Name,
                    "Multiple logical nets share the materialization name.");
                continue;
            }
            // A net needs at least two endpoints, and every endpoint must be a pin. A net with one
            // pin, or with any endpoint of another kind, is not routable here.
            if (logicalNet.EndpointIds.Count < 2 || logicalNet.EndpointIds.Any(static value => value.Kind != "pin"))
            {
                findings.Add(QualifiedRoutingCompilationIssueCode.LogicalNetNotRoutable, netId.ToString(),
                    "Compiler v1 requires at least two logical pin endpoints on every affected net.");
                continue;
            }

            var boardNet = source.Board.Nets.GetByName(logicalNet.Name);
            // A board net with a code of zero or below is treated as missing.
            if (boardNet is null || boardNet.NetCode <= 0)
            {
                findings.Add(QualifiedRoutingCompilationIssueCode.MaterializedNetMissing, logicalNet.Name,
                    "The exact source board has no positive-code net with the logical name.");
                continue;
            }
            // Looking the net up again by code must return the same object, and its name must
            // match ordinally. Name and code then identify each other exactly in both directions.
            if (!ReferenceEquals(source.Board.Nets.GetByCode(boardNet.NetCode), boardNet) || !string.Equals(boardNet.Name, logicalNet.Name, StringComparison.Ordinal))
            {
                findings.Add(QualifiedRoutingCompilationIssueCode.MaterializedNetMismatch, logicalNet.Name,
                    "The board net name/code reverse mapping is not exact.");
                continue;
            }
            if (!materializedNetNames.Add(boardNet.Name) || !materializedNetCodes.Add(boardNet.NetCode))
            {
                findings.Add(QualifiedRoutingCompilationIssueCode.MaterializationNonBijective, logicalNet.Name,
                    "Affected logical nets do not map bijectively to board name/code identities.");
                continue;
            }

            // Endpoints come from the manifest pins on this net. There must be one pin per logical
            // endpoint and at least two pins. The number of board pads carrying the listed pad IDs
            // must equal the number of listed IDs. Every such pad must reach the allowed layer
            // through its padstack, because routing is limited to that layer with no vias.
            var pins = source.Manifest.Pins.Where(value => value.NetId == netId).ToArray();
            var endpointPadIds = pins.SelectMany(value => value.MaterializedPadIds).ToArray();
            var boardPads = source.Board.Footprints.SelectMany(value => value.Pads)
                .Where(value => endpointPadIds.Contains(value.Id)).ToArray();
            if (pins.Length != logicalNet.EndpointIds.Count || pins.Length < 2 || boardPads.Length != endpointPadIds.Length ||
                boardPads.Any(value => !value.Padstack.Layers.Contains(allowedLayer)))
            {
                findings.Add(QualifiedRoutingCompilationIssueCode.MaterializedNetNotRoutable, logicalNet.Name,
                    "Logical endpoint identity or allowed-layer pad access disagrees with the materialized board.");
                continue;
            }

            // Only a successful rule admits the net to the output, which keeps the three lists
            // aligned. When the rule is null, its finding has already been recorded.
            var rule = CompileNetRule(intent, logicalNet, boardNet, source, closure, applicableConstraints, findings);
            if (rule is null) continue;

            // ExactNetClassName is recorded; CompileNetRule has already required it and
            // NetClassName to equal the resolved class name.
            materializations.Add(new(netId, boardNet.NetCode, boardNet.Name, boardNet.ExactNetClassName));
            foreach (var pin in pins)
            {
                // The indexer requires every pin's part ID to appear among the manifest parts.
                var part = manifestPartsById[pin.PartId];
                endpoints.Add(new(pin.PinId, pin.PartId, netId, boardNet.NetCode,
                    part.FootprintId, part.MaterializedReference, pin.FootprintPadKey, pin.MaterializedPadIds));
            }
            rules.Add(rule);
        }
    }

    /// <summary>
    /// Resolves the one net class that the applicable constraints assign to this net. It then
    /// proves that the constraint, the project assignment, the board net, the project definition
    /// and both board stores agree on that class, and derives the net's effective geometry. The
    /// profile also lists every input that supplied this authority. Any disagreement records a
    /// specific finding and returns null.
    /// </summary>
    private static QualifiedRoutingNetRuleProfile? CompileNetRule(
        RoutingIntent intent,
        LogicalNet logicalNet,
        NetInfo boardNet,
        SourceMaterialization source,
        InputClosure closure,
        DesignConstraint[] applicableConstraints,
        CompilationFindings findings)
    {
        // Only net-class constraints whose census contains this net's ID apply here; constraints
        // for other nets are handled when those nets are compiled.
        var netClassConstraints = applicableConstraints
            .Where(value => string.Equals(value.Kind, "net-class", StringComparison.Ordinal) && ConstraintCensus(value).Contains(logicalNet.Id.Value)).ToArray();
        if (netClassConstraints.Length == 0)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.RoutingObligationUnsupported, logicalNet.Id.ToString(),
                "Every affected net needs at least one exact mandatory-hard net-class constraint.");
            return null;
        }

        // The exact project file is the strict custom-rules authority in this
        // bounded frontier; the zero-byte payload is validated above.
        var projectBinding = closure.Binding("project");
        var rulesBinding = closure.Binding("design-rules");
        // Starts with the project and custom-rules inputs, then gains the input bound to each
        // constraint's definition artifact and provenance artifacts.
        var sourceInputIds = new HashSet<string>(StringComparer.Ordinal)
        {
            projectBinding.InputId, rulesBinding.InputId
        };
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var constraint in netClassConstraints)
        {
            var payload = constraint.Payload;
            // The only accepted payload is one required value, the class name, plus a definition
            // artifact equal to the project input; every other payload field must be empty. A
            // constraint of any other shape is reported and skipped, so the remaining constraints
            // are still examined.
            if (!string.Equals(constraint.Applicability, "mandatory", StringComparison.Ordinal) ||
                !string.Equals(constraint.Strength, "hard", StringComparison.Ordinal) ||
                payload.RequiredValues.Count != 1 || payload.AllowedValues.Count != 0 || payload.Quantity is not null ||
                payload.Range is not null || payload.Tolerance is not null || payload.GeometryArtifact is not null ||
                payload.ReferenceId is not null || payload.RelatedIds.Count != 0 || payload.MaxCount is not null ||
                payload.RequiredState is not null || payload.DefinitionArtifact is null || !CanonicalArtifactEquals(payload.DefinitionArtifact, projectBinding.Artifact))
            {
                findings.Add(QualifiedRoutingCompilationIssueCode.NetClassConstraintUnsupported, constraint.Id.ToString(),
                    "The net-class payload does not use the exact compiler-v1 class-name/project definition shape.");
                continue;
            }
            names.Add(payload.RequiredValues[0]);
            // The definition artifact and each provenance artifact must match exactly one input
            // binding by canonical serialization. An artifact that matches none, or more than one,
            // is reported.
            foreach (var artifact in payload.Provenance.Prepend(payload.DefinitionArtifact))
            {
                var bindings = closure.Inputs.Where(value => CanonicalArtifactEquals(value.Artifact, artifact)).ToArray();
                if (bindings.Length != 1)
                    findings.Add(QualifiedRoutingCompilationIssueCode.NetClassConstraintUnsupported, constraint.Id.ToString(),
                        "Every net-class definition/provenance artifact must bind one exact routing input.");
                else sourceInputIds.Add(bindings[0].InputId);
            }
        }
        // HasIssues reflects the shared findings, including those from earlier nets. Once anything
        // has been reported, no further rule profile is built, and Compile rejects in that case
        // anyway.
        if (findings.HasIssues) return null;
        // Several constraints naming the same class are accepted, but two different names are
        // ambiguous. Zero names cannot reach this point, because a run in which every constraint
        // failed the shape check has already returned.
        if (names.Count != 1)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.NetClassConstraintAmbiguous, logicalNet.Id.ToString(),
                "Applicable net-class constraints name different exact classes.");
            return null;
        }

        var className = names.Single();
        // The class name must be non-empty and free of surrounding whitespace. It must agree
        // ordinally with the project assignment for this net's name and with both class names on
        // the board net. A net whose project assignment array was empty has no entry and fails
        // here.
        if (!string.Equals(className, className.Trim(), StringComparison.Ordinal) || className.Length == 0 ||
            !source.Project.Assignments.TryGetValue(logicalNet.Name, out var assignedClass) ||
            !string.Equals(assignedClass, className, StringComparison.Ordinal) ||
            !string.Equals(boardNet.NetClassName, className, StringComparison.Ordinal) ||
            !string.Equals(boardNet.ExactNetClassName, className, StringComparison.Ordinal))
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.NetClassNameInvalid, logicalNet.Name,
                "Constraint, project assignment, and materialized exact class name do not agree ordinally.");
            return null;
        }
        if (boardNet.AdditionalNetClasses.Count != 0)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.NetClassAdditionalMembershipUnsupported, logicalNet.Name,
                "Compiler v1 does not silently collapse composite net-class membership.");
            return null;
        }
        // The project class dictionary is case-insensitive, so the lookup can succeed for a
        // definition with different casing. The ordinal name comparison turns that case into a
        // missing definition.
        if (!source.Project.Classes.TryGetValue(className, out var projectClass) ||
            !string.Equals(projectClass.Name, className, StringComparison.Ordinal))
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.NetClassDefinitionMissing, className,
                "The assigned class has no exact unique project definition.");
            return null;
        }

        // Board construction materializes both stores from one exact project
        // class. Verify the equality instead of setting one authority downward.
        if (!source.Board.NetClasses.TryGetValue(className, out var boardSetupClass) ||
            !source.Board.Setup.NetClasses.TryGetValue(className, out var setupClass))
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.NetClassDefinitionMissing, className,
                "The assigned class is absent from one of the board's two exact rule stores.");
            return null;
        }
        if (!ReferenceEquals(boardSetupClass, setupClass))
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.NetClassStoresDiverge, className,
                "The board and setup net-class stores do not share one authoritative definition.");
            return null;
        }
        // All four materialized values must equal the project definition exactly; a board class
        // loaded with any different value rejects.
        if (boardSetupClass.TrackWidth != projectClass.TrackWidthNm ||
            boardSetupClass.Clearance != projectClass.ClearanceNm ||
            boardSetupClass.ViaDiameter != projectClass.ViaDiameterNm ||
            boardSetupClass.ViaDrill != projectClass.ViaDrillNm)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.NetClassRuleIncomplete, className,
                "The materialized class does not reproduce all four explicit project geometry values.");
            return null;
        }
        // A class value is a per-net effective value, not an independent global
        // ceiling. Combine it with only the project's explicit global physical
        // limits; do not invent background defaults or project the class onto
        // every net.
        var trackWidth = Math.Max(projectClass.TrackWidthNm, source.Project.MinTrackWidthNm);
        var clearance = Math.Max(projectClass.ClearanceNm, source.Project.MinCopperClearanceNm);
        var viaDiameter = Math.Max(projectClass.ViaDiameterNm, source.Project.MinViaDiameterNm);
        var viaDrill = Math.Max(projectClass.ViaDrillNm, source.Project.MinViaDrillNm);
        // Clearance may be zero, but the track width and both via dimensions must be positive.
        if (trackWidth <= 0 || clearance < 0 ||
            viaDiameter <= 0 || viaDrill <= 0)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.NetClassRuleIncomplete, className,
                "Resolved geometry lacks explicit positive track/via dimensions or a non-negative clearance.");
            return null;
        }
        // A through via needs copper around its hole. A diameter of 600000 nm with a drill of
        // 300000 nm passes, while equal values such as 300000 and 300000 fail as Unsatisfiable.
        if (viaDiameter <= viaDrill)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.NetClassRuleInvalid, QualifiedRoutingCompilationIssueDisposition.Unsatisfiable, className,
                "The exact resolved through-via diameter is not greater than its drill.");
            return null;
        }

        // The profile lists every applicable net-class constraint for this net. Compile uses these
        // lists to confirm that every named constraint was compiled. The via type is fixed to
        // through.
        var sourceConstraints = netClassConstraints.Select(static value => value.Id).ToArray();
        return new QualifiedRoutingNetRuleProfile(logicalNet.Id, sourceConstraints, intent.AllowedLayerKeys,
            trackWidth, clearance, "through", viaDiameter, viaDrill,
            0, sourceInputIds.ToArray(), null, null, null, null);
    }

    /// <summary>
    /// Parses the project JSON strictly: no trailing commas, no comments, bounded depth, and no
    /// duplicate property names at any level. It reads exactly one net_settings object, its class
    /// definitions, its explicit assignments and the five board-level minimums. Any deviation from
    /// this fixed shape records a finding and returns null. A JsonException from parsing becomes
    /// ProjectBytesInvalid.
    /// </summary>
    private static ProjectRuleSnapshot? TryReadProjectRules(string projectText, string subject, CompilationFindings findings)
    {
        try
        {
            using var document = JsonDocument.Parse(projectText, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64
            });
            var root = document.RootElement;
            // JsonDocument does not reject repeated property names on its own, so the whole tree
            // is searched for them, and any repeat rejects.
            if (root.ValueKind != JsonValueKind.Object || HasDuplicateProperties(root))
            {
                findings.Add(QualifiedRoutingCompilationIssueCode.ProjectBytesInvalid, subject,
                    "The project must be one duplicate-free strict JSON object.");
                return null;
            }
            var directNetSettings = root.TryGetProperty("net_settings", out var directNetSettingsValue);
            var nestedNetSettings = TryGetNestedNetSettings(root, out var nestedNetSettingsValue);
            // net_settings may sit at the root or under board.design_settings, but not in both
            // places and not in neither. Equal flags mean zero or two locations.
            if (directNetSettings == nestedNetSettings)
            {
                findings.Add(QualifiedRoutingCompilationIssueCode.ProjectNetSettingsAmbiguous, subject,
                    "The project must contain exactly one root or board.design_settings net_settings object.");
                return null;
            }
            var netSettings = directNetSettings ? directNetSettingsValue : nestedNetSettingsValue;
            // The net settings may hold only classes, assignments and patterns. All three must be
            // present with the right JSON kinds, and the pattern array must be empty because
            // pattern-based membership is not supported.
            if (netSettings.ValueKind != JsonValueKind.Object ||
                netSettings.EnumerateObject().Any(value => !SupportedNetSettingsProperties.Contains(value.Name)) ||
                !netSettings.TryGetProperty("classes", out var classes) || classes.ValueKind != JsonValueKind.Array ||
                !netSettings.TryGetProperty("netclass_assignments", out var assignments) || assignments.ValueKind != JsonValueKind.Object ||
                !netSettings.TryGetProperty("netclass_patterns", out var patterns) || patterns.ValueKind != JsonValueKind.Array ||
                patterns.GetArrayLength() != 0)
            {
                findings.Add(QualifiedRoutingCompilationIssueCode.ProjectShapeUnsupported, subject,
                    "Compiler v1 requires only explicit class definitions and assignments, with no patterns.");
                return null;
            }

            // Class names are keyed case-insensitively, so two classes that differ only in case
            // fail TryAdd as duplicates. The snapshot keeps this comparer, which is why
            // CompileNetRule checks the name again ordinally.
            var classes1 = new Dictionary<string, ProjectNetClassRule>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in classes.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object ||
                    item.EnumerateObject().Any(value => !SupportedNetClassProperties.Contains(value.Name)) ||
                    !item.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String)
                {
                    findings.Add(QualifiedRoutingCompilationIssueCode.ProjectShapeUnsupported, subject,
                        "Every net class must use only the five fixed compiler-v1 fields.");
                    return null;
                }
                var name = nameElement.GetString();
                // Each class needs a trimmed, non-blank name and all four geometry values.
                // Clearance may be zero; the other three must be positive.
                if (string.IsNullOrWhiteSpace(name) || !string.Equals(name, name.Trim(), StringComparison.Ordinal) ||
                    !TryReadNm(item, "clearance", allowZero: true, out var clearance) ||
                    !TryReadNm(item, "track_width", allowZero: false, out var trackWidth) ||
                    !TryReadNm(item, "via_diameter", allowZero: false, out var viaDiameter) ||
                    !TryReadNm(item, "via_drill", allowZero: false, out var viaDrill) ||
                    !classes1.TryAdd(name, new ProjectNetClassRule(name, clearance, trackWidth, viaDiameter, viaDrill)))
                {
                    findings.Add(QualifiedRoutingCompilationIssueCode.ProjectShapeUnsupported, subject,
                        "Net-class names and fixed nanometre geometry must be exact, complete, and unique.");
                    return null;
                }
            }

            // Assignments map a net name, compared ordinally, to its single class.
            var assignments1 = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var assignment in assignments.EnumerateObject())
            {
                if (assignment.Value.ValueKind != JsonValueKind.Array || assignment.Value.GetArrayLength() > 1)
                {
                    findings.Add(QualifiedRoutingCompilationIssueCode.ProjectShapeUnsupported, subject,
                        "Each explicit net assignment must be an empty or single-class array.");
                    return null;
                }
                // An empty array leaves the net unassigned, so it has no entry in the snapshot.
                if (assignment.Value.GetArrayLength() == 0) continue;
                var itemElement = assignment.Value[0];
                var className = itemElement.ValueKind == JsonValueKind.String ? itemElement.GetString() : null;
                if (string.IsNullOrWhiteSpace(className) ||
                    !string.Equals(className, className.Trim(), StringComparison.Ordinal) ||
                    !assignments1.TryAdd(assignment.Name, className))
                {
                    findings.Add(QualifiedRoutingCompilationIssueCode.ProjectShapeUnsupported, subject,
                        "Explicit net assignments must use unique exact names and one non-empty class.");
                    return null;
                }
            }

            // A missing edge clearance gets its own issue code; every other problem with the
            // minimums is reported as an unsupported project shape.
            var minimumOutcome = ReadProjectMinimums(root, out var minClearance, out var minTrackWidth, out var minViaDiameter, out var minViaDrill, out var minEdgeClearance);
            if (minimumOutcome != ProjectMinimumReadOutcome.Complete)
            {
                findings.Add(minimumOutcome == ProjectMinimumReadOutcome.EdgeClearanceMissing
                        ? QualifiedRoutingCompilationIssueCode.EdgeClearanceMissing
                        : QualifiedRoutingCompilationIssueCode.ProjectShapeUnsupported, subject,
                    minimumOutcome == ProjectMinimumReadOutcome.EdgeClearanceMissing
                        ? "The project lacks an explicit minimum copper-to-board-edge clearance."
                        : "The project lacks the five explicit board-level routing minimums or has invalid rule fields.");
                return null;
            }
            return new ProjectRuleSnapshot(classes1, assignments1, minClearance, minTrackWidth, minViaDiameter, minViaDrill, minEdgeClearance);
        }
        catch (JsonException)
        {
            findings.Add(QualifiedRoutingCompilationIssueCode.ProjectBytesInvalid, subject, "The exact project bytes are not strict JSON.");
            return null;
        }
    }

    /// <summary>
    /// Looks for net_settings only under board.design_settings and requires both parents to be
    /// objects. When it is absent, the out value is the default element. The caller compares this
    /// result with the root lookup to detect both placements at once.
    /// </summary>
    private static bool TryGetNestedNetSettings(JsonElement root, out JsonElement netSettings)
    {
        netSettings = default;
        return root.TryGetProperty("board", out var board) && board.ValueKind == JsonValueKind.Object &&
               board.TryGetProperty("design_settings", out var designSettings) && designSettings.ValueKind == JsonValueKind.Object &&
               designSettings.TryGetProperty("net_settings", out netSettings);
    }

    /// <summary>
    /// Reads the five board-level minimums from board.design_settings.rules. The rules object may
    /// contain only the supported rule names, and design_settings itself may contain only
    /// net_settings and rules. The edge clearance is checked separately so that its absence can be
    /// reported apart from a malformed value. When the outcome is not Complete, the out values
    /// carry no meaning.
    /// </summary>
    private static ProjectMinimumReadOutcome ReadProjectMinimums(
        JsonElement root,
        out long minClearance,
        out long minTrackWidth,
        out long minViaDiameter,
        out long minViaDrill,
        out long minEdgeClearance)
    {
        minClearance = minTrackWidth = minViaDiameter = minViaDrill = minEdgeClearance = 0;
        if (!root.TryGetProperty("board", out var board) || board.ValueKind != JsonValueKind.Object ||
            !board.TryGetProperty("design_settings", out var designSettings) || designSettings.ValueKind != JsonValueKind.Object ||
            designSettings.EnumerateObject().Any(value => !SupportedDesignSettingsProperties.Contains(value.Name)) ||
            !designSettings.TryGetProperty("rules", out var rules) || rules.ValueKind != JsonValueKind.Object ||
            rules.EnumerateObject().Any(value => !SupportedProjectRuleProperties.Contains(value.Name)) ||
            !TryReadNm(rules, "min_clearance", true, out minClearance) ||
            !TryReadNm(rules, "min_track_width", false, out minTrackWidth) ||
            !TryReadNm(rules, "min_via_diameter", false, out minViaDiameter) ||
            !TryReadNm(rules, "min_via_drill", false, out minViaDrill))
            return ProjectMinimumReadOutcome.ShapeUnsupported;
        // A present but invalid edge clearance, such as a negative value or one with a fractional
        // nanometre, is ShapeUnsupported rather than missing.
        if (!rules.TryGetProperty("min_copper_edge_clearance", out _))
            return ProjectMinimumReadOutcome.EdgeClearanceMissing;
        return TryReadNm(rules, "min_copper_edge_clearance", true, out minEdgeClearance)
            ? ProjectMinimumReadOutcome.Complete
            : ProjectMinimumReadOutcome.ShapeUnsupported;
    }

    /// <summary>
    /// Reads a JSON number as a decimal and scales it by 1,000,000 into an integer nanometre count,
    /// so 0.2 becomes 200000. A missing or non-numeric property is refused. So is a value that
    /// keeps a fraction after scaling (0.0000005 gives 0.5), one outside the long range, a negative
    /// value, or zero when allowZero is false.
    /// </summary>
    private static bool TryReadNm(JsonElement parent, string propertyName, bool allowZero, out long value)
    {
        value = 0;
        if (!parent.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.Number ||
            !property.TryGetDecimal(out var decimalValue)) return false;
        var scaled = decimalValue * 1_000_000m;
        if (scaled != decimal.Truncate(scaled) || scaled > long.MaxValue || scaled < long.MinValue ||
            (allowZero ? scaled < 0m : scaled <= 0m)) return false;
        value = decimal.ToInt64(scaled);
        return true;
    }

    /// <summary>
    /// Walks the whole element tree depth-first. An object fails if two of its property names are
    /// ordinally equal, and the values of objects and the items of arrays are searched recursively;
    /// scalars never fail. For example, {"a":1,"b":{"c":1,"c":2}} is reported through the nested
    /// object.
    /// </summary>
    private static bool HasDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var properties = element.EnumerateObject().ToArray();
            if (properties.Select(static value => value.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length) return true;
            return properties.Any(value => HasDuplicateProperties(value.Value));
        }
        return element.ValueKind == JsonValueKind.Array && element.EnumerateArray().Any(static item => HasDuplicateProperties(item));
    }

    /// <summary>
    /// Converts exact bytes to text with the strict encoding. An invalid sequence is recorded under
    /// the caller's issue code and subject; the out text is then empty and must not be used.
    /// </summary>
    private static bool TryDecodeUtf8(ReadOnlyMemory<byte> bytes, QualifiedRoutingCompilationIssueCode issueCode, string subject,
        CompilationFindings findings, out string text)
    {
        try
        {
            text = StrictUtf8.GetString(bytes.Span);
            return true;
        }
        catch (DecoderFallbackException)
        {
            findings.Add(issueCode, subject, "The exact input payload is not strict UTF-8.");
            text = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// The set of design IDs a constraint touches: its targets, its payload reference ID when
    /// present, and its related IDs. The set is rebuilt on each call, and every applicability and
    /// per-net match in this compiler goes through it.
    /// </summary>
    private static HashSet<StableDesignId> ConstraintCensus(DesignConstraint constraint)
    {
        var census = constraint.Targets.ToHashSet();
        if (constraint.Payload.ReferenceId is { } reference) census.Add(reference);
        census.UnionWith(constraint.Payload.RelatedIds);
        return census;
    }

    /// <summary>
    /// Translates each listed validator code into the matching routing code, one to one. Any code
    /// not listed becomes the generic MaterializationManifestInvalid.
    /// </summary>
    private static QualifiedRoutingCompilationIssueCode MapMaterializationIssue(
        QualifiedBoardMaterializationValidationIssueCode code)
    {
        return code switch
        {
            QualifiedBoardMaterializationValidationIssueCode.PartCensusMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializationPartCensusMismatch,
            QualifiedBoardMaterializationValidationIssueCode.PinCensusMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializationPinCensusMismatch,
            QualifiedBoardMaterializationValidationIssueCode.NetCensusMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializationNetCensusMismatch,
            QualifiedBoardMaterializationValidationIssueCode.ObjectIdentityMissing =>
                QualifiedRoutingCompilationIssueCode.MaterializationObjectIdentityMissing,
            QualifiedBoardMaterializationValidationIssueCode.ObjectIdentityDuplicate =>
                QualifiedRoutingCompilationIssueCode.MaterializationObjectIdentityDuplicate,
            QualifiedBoardMaterializationValidationIssueCode.FootprintMissing =>
                QualifiedRoutingCompilationIssueCode.MaterializedFootprintMissing,
            QualifiedBoardMaterializationValidationIssueCode.FootprintAmbiguous =>
                QualifiedRoutingCompilationIssueCode.MaterializedFootprintAmbiguous,
            QualifiedBoardMaterializationValidationIssueCode.FootprintIdentityMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializedFootprintIdentityMismatch,
            QualifiedBoardMaterializationValidationIssueCode.ReferenceMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializedReferenceMismatch,
            QualifiedBoardMaterializationValidationIssueCode.FootprintLibraryMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializedFootprintLibraryMismatch,
            QualifiedBoardMaterializationValidationIssueCode.FootprintHashMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializedFootprintHashMismatch,
            QualifiedBoardMaterializationValidationIssueCode.PinOwnerMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializedPinOwnerMismatch,
            QualifiedBoardMaterializationValidationIssueCode.PadKeyMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializedPadKeyMismatch,
            QualifiedBoardMaterializationValidationIssueCode.PadSetMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializedPadSetMismatch,
            QualifiedBoardMaterializationValidationIssueCode.PinNetMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializedPinNetMismatch,
            QualifiedBoardMaterializationValidationIssueCode.PadNetMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializedPadNetMismatch,
            QualifiedBoardMaterializationValidationIssueCode.NetMissing =>
                QualifiedRoutingCompilationIssueCode.MaterializedNetMissing,
            QualifiedBoardMaterializationValidationIssueCode.NetMismatch =>
                QualifiedRoutingCompilationIssueCode.MaterializedNetMismatch,
            QualifiedBoardMaterializationValidationIssueCode.ConnectedPadUnmapped =>
                QualifiedRoutingCompilationIssueCode.MaterializedConnectedPadUnmapped,
            _ => QualifiedRoutingCompilationIssueCode.MaterializationManifestInvalid
        };
    }

    /// <summary>
    /// Enumerable.Single throws unless exactly one binding has the role, so callers use this only
    /// after the role closure check has proved each role unique.
    /// </summary>
    private static QualifiedRoutingInputBinding SingleRole(
        IReadOnlyList<QualifiedRoutingInputBinding> inputs,
        string role) =>
        inputs.Single(value => string.Equals(value.Role, role, StringComparison.Ordinal));

    /// <summary>
    /// Two artifact references count as the same artifact exactly when their canonical JSON
    /// serializations are ordinally equal. This key drives the authority lookup, the board-setup
    /// matching and the provenance binding.
    /// </summary>
    private static string ArtifactKey(ArtifactRef artifact) => CanonicalDesignJson.Serialize(artifact);

    /// <summary>
    /// Returns null instead of a stem when the suffix is absent, and callers treat null as a stem
    /// mismatch.
    /// </summary>
    private static string? RemoveArtifactSuffix(string path, string suffix) =>
        path.EndsWith(suffix, StringComparison.Ordinal) ? path[..^suffix.Length] : null;

    private static bool CanonicalArtifactEquals(ArtifactRef left, ArtifactRef right) =>
        string.Equals(ArtifactKey(left), ArtifactKey(right), StringComparison.Ordinal);

    /// <summary>
    /// Role-indexed view over the validated inputs. Both accessors depend on the closure checks in
    /// TryBuildInputClosure and would throw if a role or payload were missing.
    /// </summary>
    private sealed record InputClosure(
        IReadOnlyList<QualifiedRoutingInputBinding> Inputs,
        IReadOnlyDictionary<string, QualifiedRoutingInputContent> ContentById)
    {
        internal QualifiedRoutingInputBinding Binding(string role) => SingleRole(Inputs, role);
        internal QualifiedRoutingInputContent Content(QualifiedRoutingInputBinding binding) => ContentById[binding.InputId];
    }

    /// <summary>
    /// Everything parsed from the exact bytes that the later stages share. By the time this is
    /// built, the project rules have already been loaded into the board.
    /// </summary>
    private sealed record SourceMaterialization(
        Board Board,
        SExprNode Syntax,
        ProjectRuleSnapshot Project,
        QualifiedBoardMaterializationBody Manifest);

    /// <summary>
    /// Values read directly from the project JSON as nanometre counts. They are kept apart from the
    /// board so the board's materialized rules can be compared against them.
    /// </summary>
    private sealed record ProjectRuleSnapshot(
        IReadOnlyDictionary<string, ProjectNetClassRule> Classes,
        IReadOnlyDictionary<string, string> Assignments,
        long MinCopperClearanceNm,
        long MinTrackWidthNm,
        long MinViaDiameterNm,
        long MinViaDrillNm,
        long MinEdgeClearanceNm);

    private sealed record ProjectNetClassRule(
        string Name,
        long ClearanceNm,
        long TrackWidthNm,
        long ViaDiameterNm,
        long ViaDrillNm);

    /// <summary>
    /// The single findings list threaded through all helpers during one Compile call. Checkpoints
    /// test HasIssues, which reflects everything recorded so far, not only the current stage.
    /// Issues recorded without a disposition default to Indeterminate.
    /// </summary>
    private sealed class CompilationFindings
    {
        private readonly List<QualifiedRoutingCompilationIssue> _issues = [];
        internal bool HasIssues => _issues.Count != 0;

        internal void Add(QualifiedRoutingCompilationIssueCode code, string? subject, string diagnostic)
            => Add(code, QualifiedRoutingCompilationIssueDisposition.Indeterminate, subject, diagnostic);

        internal void Add(
            QualifiedRoutingCompilationIssueCode code,
            QualifiedRoutingCompilationIssueDisposition disposition,
            string? subject,
            string diagnostic)
            => _issues.Add(new QualifiedRoutingCompilationIssue(code, disposition, subject, diagnostic));

        /// <summary>
        /// Hands the accumulated issues, in the order they were recorded, to the rejected result.
        /// </summary>
        internal QualifiedRoutingCompilationResult Rejected()
            => QualifiedRoutingCompilationResult.Rejected(_issues);
    }

    /// <summary>
    /// Lets ReadProjectMinimums tell a missing edge clearance apart from any other rule problem, so
    /// the caller can report it under its own issue code.
    /// </summary>
    private enum ProjectMinimumReadOutcome
    {
        Complete,
        ShapeUnsupported,
        EdgeClearanceMissing
    }
}
