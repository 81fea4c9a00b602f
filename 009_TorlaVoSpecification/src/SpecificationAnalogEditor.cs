/*
 * Edits an analog signal chain as one ordered point list that always has the source first, the ADC
 * last and amplifier stages in between. Each edit to the title, the assumptions, the stage order
 * or a point's content runs Updated, which rebuilds the chain, recomputes the estimate into
 * per-point summaries and Result, and raises "Content". Build reads the same list, so the list
 * order is the stage order in the built chain.
 */
namespace TorlaVo.Specification;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

public sealed class SpecificationAnalogEditor : SpecificationViewForm {
 private readonly SpecificationAnalogChain _original;
 private readonly ObservableCollection<SpecificationAnalogPointEditor> _points;
 private SpecificationAnalogPointEditor _selected;
 private string _title, _assumptions, _result = "";
public SpecificationAnalogEditor(SpecificationAnalogChain original,
  IReadOnlyList<SpecificationNode> objects) {
  _original = original; _title = original.Title; _assumptions = original.Assumptions;
  var p = new List<SpecificationAnalogPointEditor> {
   SpecificationAnalogPointEditor.Source(original.Source) };
  p.AddRange(original.Stages.Select(SpecificationAnalogPointEditor.Stage));
  p.Add(SpecificationAnalogPointEditor.Adc(original.Adc));
  // Selection starts on the source point, which can never be removed or moved.
  _points = new(p); Points = new(_points); _selected = _points[0];
  foreach (var y in _points) y.PropertyChanged += PointChanged;
  // Link edits raise "Content" but do not trigger a new estimate.
  Links = new(original.RelatedObjectIds, objects);
  Links.PropertyChanged += (_, _) => Changed("Content"); Refresh();
 }
 public string Id => _original.Id;
 public ReadOnlyObservableCollection<SpecificationAnalogPointEditor> Points { get; }
 public SpecificationObjectLinksEditor Links { get; }
 public string Title { get => _title; set { Set(ref _title, value, nameof(Title)); Updated(); } }
 public string Assumptions { get => _assumptions; set { Set(ref _assumptions, value, nameof(Assumptions)); Updated(); } }
 public SpecificationAnalogPointEditor Selected { get => _selected;
  // Values that are not in the list are ignored, so the selection always points at a live entry.
  set { if (value is null || !_points.Contains(value)) return;
   Set(ref _selected, value, nameof(Selected)); foreach (var y in _points) y.IsSelected = y == value;
   Changed(nameof(CanRemoveStage)); Changed(nameof(CanMoveEarlier)); Changed(nameof(CanMoveLater)); } }
 public bool CanRemoveStage => Selected.IsStage;
 public bool CanMoveEarlier => Selected.IsStage && _points.IndexOf(Selected) > 1;
 /// <summary>
 /// Count - 2 is the last stage index, so a stage never moves past the ADC, just as index &gt; 1
 /// keeps it after the source.
 /// </summary>
 public bool CanMoveLater => Selected.IsStage && _points.IndexOf(Selected) < _points.Count - 2;
 public string Result => _result;
 public object Content => new { Id, Title, Assumptions, Points = Points.Select(point => point.Content), RelatedObjectIds = Links.Build() };

 public SpecificationAnalogChain Build() {
  // The `with` copy keeps every other field of the original, and Adc and Stages are then replaced
  // from the list's last point and its stage points in order.
  var value = _original with { Title = Title, Assumptions = Assumptions, RelatedObjectIds = Links.Build(), Source = _points[0].BuildSource() };
  value.Adc = _points[^1].BuildAdc();
  value.Stages = _points.Where(point => point.IsStage).Select(point => point.BuildStage()).ToArray();
  return value;
 }

 public void AddStage() {
  // The list holds at most 34 points: the source, 32 stages and the ADC.
  if (_points.Count >= 34) throw new InvalidOperationException("A signal chain supports up to 32 amplifier stages.");
  var x = SpecificationAnalogPointEditor.Stage(new($"stage-{Guid.NewGuid():N}", "New amplifier", "Voltage gain (V/V)", null, null, null, null, null));
  // Inserting at Count - 1 places the new stage just before the ADC.
  x.PropertyChanged += PointChanged; _points.Insert(_points.Count - 1, x); Selected = x; Updated();
 }

 public void RemoveStage() {
  if (!CanRemoveStage) throw new InvalidOperationException("Select an amplifier stage to remove.");
  // The point before the stage is selected before it is removed; it always exists, because index 0
  // is the source.
  var x = Selected; Selected = _points[_points.IndexOf(x) - 1]; _points.Remove(x); x.PropertyChanged -= PointChanged; Updated();
 }

 public void MoveStage(int direction) {
  if (direction is not (-1 or 1) || !(direction == -1 ? CanMoveEarlier : CanMoveLater)) throw new InvalidOperationException("Keep amplifiers between the source and ADC.");
  // Reassigning the same selection resends the CanMove* notices, since the stage's index has
  // changed.
  var index = _points.IndexOf(Selected); _points.Move(index, index + direction); Selected = _selected; Updated();
 }

 public void DoubleGain() {
  const int factor=2;
  if (!Selected.IsStage) throw new InvalidOperationException("Select an amplifier stage to explore its gain.");
  var gain = Selected.Fields.Single(field => field.Key == "Gain");
  var value = SpecificationDesignViewEditor.Parse(gain.Value);
  if (value is null) throw new InvalidOperationException("Enter a signed gain first.");
  // Values are limited to ±500,000 so the result stays within ±1,000,000; for example 300,000
  // becomes 600,000, while 600,000 is rejected.
  if (value is < -500_000 or > 500_000) throw new InvalidOperationException("Doubling gain would exceed the supported range.");
  gain.Value = SpecificationDesignViewEditor.Format(value * factor);
 }
 private void PointChanged(object? sender, PropertyChangedEventArgs args) { if (args.PropertyName == "Content") Updated(); }
 private void Updated() { Refresh(); Changed("Content"); }
 private void Refresh() {
  // The source summary leaves out headroom. Each estimate point is matched to its editor by Id.
  try { var estimate = SpecificationAnalogEstimate.Calculate(Build()); foreach (var point in estimate.Points) _points.Single(value => value.Id == point.Id).Summary = $"{Show(point.Minimum)} to {Show(point.Maximum)} {point.Unit} · {Show(point.NoiseRms)} {point.Unit} RMS noise{(point.Id == "source" ? "" : $". Lower / upper headroom: {Show(point.LowerMarginMv)} / {Show(point.UpperMarginMv)} mV.")}{(point.Issue is null ? "" : " " + point.Issue)}";
   _result = $"Ideal ADC step: {Show(estimate.LsbMv)} mV. Uniform quantization model: {Show(estimate.IdealQuantizationNoiseRmsMv)} mV RMS over the Nyquist band. {estimate.SamplingNote}"; }
  catch (Exception error) when (error is ArgumentException or FormatException) { foreach (var point in _points) point.Summary = "Estimate unavailable while inputs need correction."; _result = error.Message; }
  // Reassigning the selection reapplies the IsSelected flags and the CanX notices after the
  // summaries change.
  Changed("Result"); Selected = _selected;
 }
 /// <summary>
 /// Null shows "unknown", and nonzero values below 0.001 use scientific form, so 0.0004 becomes
 /// "4E-4" while 1.23456 becomes "1.235".
 /// </summary>
 private static string Show(decimal? value) => value is not { } number ? "unknown" : number.ToString(number != 0 && Math.Abs(number) < .001m ? "0.###E+0" : "0.###", CultureInfo.InvariantCulture);
}
