/*
 * Checks and evaluates the executable conditions on walkthrough paths. Validate checks a flow's
 * declared inputs and each transition's conditions, and ValidateInputs checks the values recorded
 * for one scenario visit against that flow. Evaluate runs both checks and confirms the path leaves
 * the visited step. EvaluateValidated then compares each condition with the visit's values and
 * folds the per-condition states into one guard result. It relies on the checks having passed,
 * since it uses Single and reads flow.Inputs without a null fallback.
 */
namespace TorlaVo.Specification {
    using System;
    using System.Linq;

    public static class SpecificationFlowConditions {
        /// <summary>
        /// Both ends are inclusive, so 1000000000000 passes and 1000000000000.01 fails, for
        /// thresholds and for entered values alike.
        /// </summary>
        public const decimal MaximumMagnitude = 1000000000000m;

        public static void Validate(SpecificationFlow flow) {
            // A null Inputs counts as empty. Null elements give null ids, which Keys rejects, so
            // the loop below never dereferences a null input.
            var inputs = flow.Inputs?.ToArray() ?? Array.Empty<SpecificationFlowInput>();
            Keys(inputs.Select(input => input?.Id), 32);
            // Only a "behavior" flow may declare inputs or carry path conditions; any other kind
            // must have neither.
            if (flow.Kind != "behavior" && (inputs.Length > 0 || flow.Transitions.Any(path => (path.Conditions?.Count ?? 0) > 0)))
                throw new ArgumentException("Executable conditions belong to behavior walkthroughs.");
            foreach (var input in inputs) {
                // A number input accepts any unit up to 40 characters, including "". A switch must
                // have exactly "" and an elapsed input exactly "s".
                if (string.IsNullOrWhiteSpace(input.Title) || input.Title.Length > 240 || input.Unit == null ||
                    input.Unit.Length > 40 || (input.Kind != "number" && input.Kind != "switch" && input.Kind != "elapsed") ||
                    (input.Kind == "switch" && input.Unit != "") ||
                    (input.Kind == "elapsed" && input.Unit != "s"))
                    throw new ArgumentException("Name each input and choose number, yes/no or visit time; visit time uses seconds and yes/no has no unit.");
            }
            foreach (var path in flow.Transitions.Select(path => path.Conditions)) {
                // A path holds at most 16 conditions with ids unique within that path; the same id
                // may recur on another path.
                Keys((path ?? Array.Empty<SpecificationPathCondition>()).Select(condition => condition?.Id), 16);
                foreach (var condition in path ?? Array.Empty<SpecificationPathCondition>()) {
                    // Input ids were already made unique, so SingleOrDefault finds at most one
                    // match and throws nothing of its own here.
                    var input = inputs.SingleOrDefault(value => value.Id == condition.InputId) ??
                        throw new ArgumentException("Every path condition must refer to an input in its walkthrough.");
                    // A switch takes yes or no with no threshold. Number and elapsed inputs take
                    // one of six comparisons with a non-null threshold inside the magnitude bound.
                    // For example, "gt" on a switch is rejected.
                    if (input.Kind == "switch" ? (condition.Operator != "yes" && condition.Operator != "no") || condition.Value is not null :
                        (condition.Operator != "lt" && condition.Operator != "le" && condition.Operator != "eq" && condition.Operator != "ne" &&
                         condition.Operator != "ge" && condition.Operator != "gt") ||
                         condition.Value is not { } comparisonValue || comparisonValue < -MaximumMagnitude || comparisonValue > MaximumMagnitude)
                        throw new ArgumentException("Choose a compatible comparison and a bounded numeric threshold, or yes/no for a switch.");
                }
            }
        }

        internal static void ValidateInputs(SpecificationFlow flow, SpecificationScenarioVisit visit) {
            // A visit lists at most 32 values, each naming an input at most once.
            var values = visit.Inputs ?? Array.Empty<SpecificationScenarioInputValue>();
            Keys(values.Select(value => value?.InputId), 32);
            foreach (var value in values) {
                var input = (flow.Inputs ?? Array.Empty<SpecificationFlowInput>())
                    .SingleOrDefault(input => input.Id == value.InputId) ??
                    throw new ArgumentException("Use inputs from the retained walkthrough for each visit.");
                // Elapsed inputs cannot be entered, because EvaluateValidated reads them from
                // DwellSeconds. A null value is allowed and later yields Unknown. A switch value
                // must be 0 or 1.
                if (input.Kind == "elapsed" ||
                    (value.Value is { } decimalValue && (decimalValue < -MaximumMagnitude || decimalValue > MaximumMagnitude ||
                    (input.Kind == "switch" && decimalValue != 0m && decimalValue != 1m))))
                    throw new ArgumentException("Scenario inputs need bounded numbers or yes/no; visit time comes from the duration field.");
            }
        }

        public static SpecificationGuardResult Evaluate(
            SpecificationFlow flow, SpecificationFlowTransition path, SpecificationScenarioVisit visit) {
            Validate(flow);
            ValidateInputs(flow, visit);
            // A null DwellSeconds matches neither bound, so it passes here and elapsed conditions
            // then evaluate as Unknown.
            if (!flow.Transitions.Contains(path) || path.From != visit.StepId ||
                visit.DwellSeconds is < 0m or > 3600000000m)
                throw new ArgumentException("Evaluate an outgoing path with a valid duration from this visit.");
            return EvaluateValidated(flow, path, visit);
        }

        internal static SpecificationGuardResult EvaluateValidated(
            SpecificationFlow flow, SpecificationFlowTransition path, SpecificationScenarioVisit visit) {
            var results = (path.Conditions ?? Array.Empty<SpecificationPathCondition>()).Select(condition => {
                var input = flow.Inputs.Single(candidate => candidate.Id == condition.InputId);
                var value = input.Kind == "elapsed" ? visit.DwellSeconds : visit.Inputs?.SingleOrDefault(entry => entry.InputId == input.Id)?.Value;
                var action = condition.Operator switch {
                    "yes" => "is yes",
                    "no" => "is no",
                    _ => OperatorLabel(condition.Operator) + " " + SpecificationDesignViewEditor.Format(condition.Value) + " " + input.Unit
                };
                var text = input.Title + " " + action.TrimEnd();
                // A missing value makes this condition Unknown instead of failing the evaluation.
                if (value is null) return new SpecificationConditionResult(
                    SpecificationConditionState.Unknown, text + " · value unknown");
                var met = condition.Operator switch {
                    "yes" => value == 1, "no" => value == 0,
                    "lt" => value < condition.Value, "le" => value <= condition.Value,
                    "eq" => value == condition.Value, "ne" => value != condition.Value,
                    "ge" => value >= condition.Value, "gt" => value > condition.Value,
                    _ => throw new ArgumentException("Unsupported comparison.")
                };
                // This is used only for switches, where 1 shows as yes and 0 as no.
                var entered = value == 1m ? "yes" : "no";
                var observed = input.Kind == "switch" ? entered : SpecificationDesignViewEditor.Format(value) + " " + input.Unit;
                return new SpecificationConditionResult(
                    met ? SpecificationConditionState.Met : SpecificationConditionState.Blocked,
                    text + " · entered " + observed.TrimEnd());
            }).ToArray();
            // No conditions give Manual, and any Blocked outranks Unknown. For example, Met with
            // Unknown gives Unknown, Unknown with Blocked gives Blocked, and Met alone stays Met.
            var state = SpecificationConditionState.Met;
            if (results.Length == 0) state = SpecificationConditionState.Manual;
            else if (results.Any(result => result.State == SpecificationConditionState.Blocked))
                state = SpecificationConditionState.Blocked;
            else if (results.Any(result => result.State == SpecificationConditionState.Unknown))
                state = SpecificationConditionState.Unknown;
            return new SpecificationGuardResult(state, results);
        }

        /// <summary>
        /// An unrecognised operator is returned unchanged as its own label.
        /// </summary>
        public static string OperatorLabel(string value) => value switch {
            "lt" => "<", "le" => "≤", "eq" => "=", "ne" => "≠", "ge" => "≥", "gt" => ">", "yes" => "is yes", "no" => "is no", _ => value
        };

        /// <summary>
        /// Ids are compared ordinally, so "A" and "a" count as distinct. Each id must be 1 to 100
        /// ASCII letters, digits or hyphens: "step-1" passes and "step_1" fails.
        /// </summary>
        static void Keys(System.Collections.Generic.IEnumerable<string> source, int maximum) {
            var keys = source.ToArray();
            if (keys.Length > maximum || keys.Distinct(StringComparer.Ordinal).Count() != keys.Length ||
                keys.Any(key => string.IsNullOrEmpty(key) || key.Length > 100 || key.Any(character =>
                    !char.IsAsciiLetterOrDigit(character) && character != '-')))
                throw new ArgumentException("Condition and input identities must be distinct, bounded letters, digits or hyphens.");
        }
    }
}
