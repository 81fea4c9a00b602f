/*
 * Two editable view models keep working copies of a flow input or a path condition and report each
 * edit through the base form's Set and Changed. Build returns a copy of the original made with a
 * with-expression. The condition editor reads its input list from a flow editor and finds the
 * chosen input by Id, so its operator choices, numeric mode and unit follow that input's kind.
 * Value text is formatted from the original value at construction and parsed back by Build only
 * when the input is numeric.
 */
using System.Collections.Generic;
using System.Linq;
using TorlaVo.Core;

namespace TorlaVo.Specification;
public sealed class SpecificationFlowInputEditor : SpecificationViewForm
{
  SpecificationFlowInput _original;
  string _title, _kind, _unit;
  public SpecificationFlowInputEditor(SpecificationFlowInput original) { _original = original; _title = _original.Title; _kind = _original.Kind; _unit = _original.Unit; Kinds = new SpecificationConditionChoice[] { new("switch", "Yes / no"), new("number", "Number"), new("elapsed", "Time in this visit") }; }
  public string Id => _original.Id;
  public string Title { get => _title; set => Set(ref _title, value); }
  public IReadOnlyList<SpecificationConditionChoice> Kinds { get; }
  /// <summary>
  /// A null selection is ignored, so the current kind stays.
  /// </summary>
  public SpecificationConditionChoice SelectedKind { get => Kinds.SingleOrDefault(choice => choice.Key == Kind)!; set { if (value is not null) Kind = value.Key; } }
  /// <summary>
  /// A switch clears the unit, elapsed forces "s", and number keeps whatever unit was set. IsNumber
  /// is derived from Kind, so it is announced here.
  /// </summary>
  public string Kind { get => _kind; set { Set(ref _kind, value); if (value == "switch") Unit = ""; else if (value == "elapsed") Unit = "s"; Changed(nameof(IsNumber)); } }
  public string Unit { get => _unit; set => Set(ref _unit, value); }
  public bool IsNumber => Kind == "number";
  public SpecificationFlowInput Build() => _original with { Title = Title, Kind = Kind, Unit = Unit };
}

public sealed class SpecificationConditionEditor : SpecificationViewForm
{
  private readonly SpecificationPathCondition _original;
  private readonly SpecificationFlowEditor _flow;
  private string _inputId, _operator, _value;
  internal SpecificationConditionEditor(SpecificationPathCondition original, SpecificationFlowEditor flow)
  {
    _original = original;
    _flow = flow;
    _inputId = original.InputId;
    _operator = original.Operator;
    _value = SpecificationDesignViewEditor.Format(original.Value);
  }
  public IReadOnlyList<SpecificationFlowInputEditor> Inputs => _flow.Inputs;
  public string Id => _original.Id;
  public string InputId => _inputId;
  public SpecificationFlowInputEditor? SelectedInput
  {
    get => Inputs.SingleOrDefault(input => input.Id == _inputId);
    set
    {
      // Re-selecting the current input returns early, so the operator and value the user typed are
      // not reset.
      if (value is null || !Inputs.Contains(value) || value.Id == _inputId) return;
      _inputId = value.Id;
      // A number input starts as "ge" with "0" (at least 0), and a switch starts as "yes" with an
      // empty value.
      Operator = value.Kind == "switch" ? "yes" : "ge";
      Value = value.Kind == "switch" ? "" : "0";
      // _inputId is assigned directly, not through Set, so every dependent property is announced
      // here.
      RefreshInput();
    }
  }
  public IReadOnlyList<SpecificationConditionChoice> Operators => SelectedInput?.Kind == "switch"
    ? new SpecificationConditionChoice[] { new("yes", "Is yes"), new("no", "Is no") }
    : new SpecificationConditionChoice[] { new("lt", "Less than (<)"), new("le", "At most (≤)"), new("eq", "Equal to (=)"), new("ne", "Different from (≠)"), new("ge", "At least (≥)"), new("gt", "Greater than (>)") };
  public SpecificationConditionChoice? SelectedOperator { get => Operators.SingleOrDefault(choice => choice.Key == Operator); set { if (value is not null) Operator = value.Key; } }
  public bool IsNumeric => SelectedInput?.Kind != "switch";
  public string Unit => SelectedInput?.Unit ?? "";
  public string Operator { get => _operator; set => Set(ref _operator, value); }
  public string Value { get => _value; set => Set(ref _value, value); }
  public object FormContent => new { _original.Id, InputId, Operator, Value };
  internal void RefreshInput() { Changed(nameof(SelectedInput)); Changed(nameof(Operators)); Changed(nameof(SelectedOperator)); Changed(nameof(IsNumeric)); Changed(nameof(Unit)); }
  /// <summary>
  /// Switch conditions always store a null Value.
  /// </summary>
  public SpecificationPathCondition Build() => (_original with { InputId = InputId, Operator = Operator }) with { Value = IsNumeric ? SpecificationDesignViewEditor.Parse(Value) : null };
}
