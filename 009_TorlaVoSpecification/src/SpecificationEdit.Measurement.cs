/*
 * Rebuilds a design requirement from an edited statement, an acceptance method and an optional
 * numeric measurement. It writes each derived source artifact into the caller's files map and
 * registers that artifact as an authoritative input with an identity binding. ApplyMeasurement
 * first checks the prior payload schema and the CAD-check arguments. It then serializes the anchor
 * text, the schema rule and any CAD measurement source, placing each under a path built from its
 * content hash, and finally assembles provenance and the v1 or v2 schema id. The bindings, inputs
 * and files collections are changed in place, so edits to several requirements can share them.
 */
using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Requirements;
using TorlaVo.Core.Design.Serialization;

using System.Text.Json;
namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
	private static DesignRequirement ApplyMeasurement(
	    PackageId packageId, DesignRequirement prior, SpecificationMeasurementInput? input,
	    string? statement, string? acceptanceMethod, SpecificationCadMeasurementChange? cadCheck,
	    List<IdentityBinding> bindings, List<AuthoritativeDesignInput> inputs,
	    Dictionary<string, byte[]> files, bool requireChange)
	{
		// Only an untyped requirement or one already holding a v1 or v2 measurement may be
		// rewritten. A payload with no schema id is refused too, because replacing it would
		// discard its data.
		if (prior.PayloadSchemaId is not (null or "torlavo.specification.measurement.v1" or "torlavo.specification.measurement.v2") ||
		    (prior.PayloadSchemaId is null && prior.Payload is not null))
			throw new InvalidOperationException("This requirement has another typed payload. Its source data must be preserved.");
		var previous = SpecificationMeasurement.Read(prior);
		// A CAD metric needs a numeric input to measure against. A cadCheck with a null metric and
		// no input passes, and has no effect, because CAD handling sits inside the input branch.
		if (input is null && cadCheck?.Metric is not null)
			throw new ArgumentException("Record a numeric limit before choosing its CAD measurement.", nameof(cadCheck));
		if (cadCheck is not null && cadCheck.Metric is null && !string.IsNullOrEmpty(cadCheck.Rationale))
			throw new ArgumentException("A removed CAD measurement cannot retain a rationale.", nameof(cadCheck));
		string requirementStatement = statement ?? prior.Statement;
		string? method = acceptanceMethod ?? prior.AcceptanceMethod;
		// Whitespace-only methods become null, so they compare equal to an absent method in the
		// change check below.
		if (string.IsNullOrWhiteSpace(method)) method = null;
		SpecificationIntake.RequireText(requirementStatement, 8_000, nameof(statement));
		if (method?.Length > 4_000) throw new ArgumentException("Acceptance methods are limited to 4000 characters.", nameof(acceptanceMethod));
		SpecificationMeasurement? measurement = null;
		if (input is not null)
		{
			RequirementCandidate candidate = input.Candidate(prior.Id);
			RequirementSchemaRule rule = RequirementSchemaCatalog.GetRequired(input.RuleId);
			// The anchor text is hashed, and the path keeps only the digest after the "sha256:"
			// prefix. Identical candidate text therefore maps to the same path and bytes.
			byte[] ids = Encoding.UTF8.GetBytes(RequirementAnchorFormatter.Format(rule.AnchorKey, candidate));
			var idHash = ArtifactHash.Compute(ids);
			var source = new ArtifactRef($"requirements/numeric-input.sha256-{idHash.ToString()["sha256:".Length..]}.txt", idHash, "text/plain",
			    "torlavo.specification.numeric-input", "v1");
			byte[] catalog = CanonicalDesignJson.SerializeToUtf8Bytes(rule);
			var catalogHash = ArtifactHash.Compute(catalog);
			var ruleSource = new ArtifactRef(
			    $"requirements/numeric-rule.sha256-{catalogHash.ToString()["sha256:".Length..]}.json", catalogHash,
			    "application/json", "torlavo.requirement-schema-catalog", "v1");
			var reviewed = new SpecificationReviewedRequirement(prior.Kind, requirementStatement, method);
			// With no cadCheck argument the earlier CAD measurement carries over, while a non-null
			// cadCheck replaces or clears it.
			SpecificationCadMeasurement? cad = previous?.CadCheck;
			if (cadCheck is not null)
			{
				cad = null;
				string? metric = cadCheck.Metric;
				if (metric is not null)
				{
					// Only the length-limit rule accepts a CAD metric, and the metric must be a
					// key of the Metrics table.
					if (input.RuleId != "torlavo.requirement.length-limit.v1" ||
					    !SpecificationCadMeasurement.Metrics.ContainsKey(metric))
						throw new ArgumentException("Choose a supported CAD measurement for a length limit.", nameof(cadCheck));
					SpecificationIntake.RequireText(cadCheck.Rationale, 4_000, nameof(cadCheck));
					var basis = SpecificationCadMeasurement.Basis(reviewed, input);
					byte[] cadBytes = CanonicalDesignJson.SerializeToUtf8Bytes(
					    new SpecificationCadMeasurementSource("torlavo.specification.cad-measurement-input.v1", metric,
					        cadCheck.Rationale, basis));
					var cadHash = ArtifactHash.Compute(cadBytes);
					var cadSource = new ArtifactRef(
					    $"requirements/cad-measurement.sha256-{cadHash.ToString()["sha256:".Length..]}.json",
					    cadHash, "application/json", "torlavo.specification.cad-measurement-input.v1", "v1");
					cad = new SpecificationCadMeasurement(metric, cadCheck.Rationale, basis, cadSource);
					files[cadSource.RelativePath] = cadBytes;
					inputs.Add(Input(
					    new CreationKey("specification-cad-measurement-" + prior.Id.ToString().Replace(':', '-')), cadSource));
				}
				else if (!string.IsNullOrEmpty(cadCheck.Rationale))
					throw new ArgumentException("A removed CAD measurement cannot retain a rationale.", nameof(cadCheck));
			}
			// "v2" marks a measurement that carries a CAD check, including one carried over from
			// the previous payload.
			measurement = new SpecificationMeasurement(cad is null ? "v1" : "v2", input, reviewed, source, ruleSource, cad);
			files[source.RelativePath] = ids;
			files[ruleSource.RelativePath] = catalog;
			inputs.Add(Input(new CreationKey("specification-numeric-source-" + prior.Id.ToString().Replace(':', '-')), source));
			inputs.Add(Input(new CreationKey("specification-numeric-rule-" + rule.SchemaId), ruleSource));
		}
		// When a change is required and the text fields match, old and new measurements are
		// compared as canonical JSON. For example, resubmitting the same input without a cadCheck
		// serializes identically and throws.
		if (requireChange && requirementStatement == prior.Statement && method == prior.AcceptanceMethod)
		{
			bool same = (previous is null && measurement is null) ||
			            (previous is not null && measurement is not null &&
			             CanonicalDesignJson.Serialize(previous) == CanonicalDesignJson.Serialize(measurement));
			if (same) throw new ArgumentException("The numeric intent has not changed.", nameof(input));
		}
		// References under the fixed numeric file names are dropped. The hash-named sources for
		// the new measurement are appended after them.
		var preserved = prior.Provenance.Where(reference => reference.RelativePath is not
		    ("requirements/numeric-rule-assessment.json" or
		      "requirements/numeric-input.json" or "requirements/numeric-rule.json")).ToArray();
		ArtifactRef[] provenance = preserved.Concat(measurement is null
		    ? Array.Empty<ArtifactRef>()
		    : new[] { measurement.Source, measurement.RuleSource })
		    .Concat(measurement?.CadCheck is null
		        ? Array.Empty<ArtifactRef>()
		        : new[] { measurement.CadCheck.Source }).Distinct().ToArray();
		// The schema id stays null when no measurement was given, which clears the typed payload.
		string? schemaId = measurement is not null
		    ? "torlavo.specification.measurement.v1"
		    : null;
		if (measurement?.CadCheck is not null) schemaId = "torlavo.specification.measurement.v2";
		// The author becomes "user" whatever it was before. The payload is the canonical JSON of
		// the measurement parsed back into a JsonElement.
		return new DesignRequirement(prior.Id, prior.Kind, requirementStatement, "user", prior.SourceReference,
		    prior.Priority, method, prior.LifecycleStatus, schemaId,
		    measurement is null ? null : JsonSerializer.Deserialize<JsonElement>(CanonicalDesignJson.Serialize(measurement)),
		    provenance, prior.ExtensionData);

		// A numeric source is retained as a provenance input whose id derives from the package and
		// its key; a rule shared by several requirements replaces its earlier entry.
		AuthoritativeDesignInput Input(CreationKey key, ArtifactRef artifact)
		{
			var scope = IdentityCreationScope.ForPackage(packageId);
			var id = DesignAuthoritativeInputId.Derive(packageId, scope, key);
			// The derived id depends only on package, scope and key. Earlier inputs and bindings
			// with that id are removed before one binding is added, so a re-edited requirement
			// leaves a single entry per key.
			inputs.RemoveAll(existing => existing.Id == id);
			bindings.RemoveAll(existing => existing.Id == id.Value);
			bindings.Add(IdentityBinding.CreateDerived(id.Value, scope, key));
			return new AuthoritativeDesignInput(id, "provenance", "independent-input", artifact);
		}
	}
}
