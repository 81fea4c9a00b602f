/*
 * Supports editing an energy budget proposal against a specification snapshot, and lists
 * field-by-field differences between two engineering proposals. The editor wraps a design view
 * editor that is seeded from the snapshot's basis with the proposal's budget. It watches that
 * editor for real input changes, clears review approval when they happen, and builds a validated
 * proposal only after review. The comparison walks rail and analog-path fields and records a
 * labelled before/after pair for each value that differs.
 */
using TorlaVo.Core;
using System.Globalization;
using System.Linq;
using System.Text.Json;
namespace TorlaVo.Specification;

public sealed class SpecificationEnergyProposalEditor:SpecificationViewForm
{
	/// <summary>
	/// _prior is the proposal's budget as validated against the snapshot, and _lastInputs holds the
	/// serialized inputs used to detect real edits.
	/// </summary>
	readonly SpecificationSnapshot _snapshot;readonly SpecificationEnergyBudget _prior;string _lastInputs;bool _reviewed;
	/// <summary>
	/// The handler compares a fresh serialization with the last one, so notifications that leave
	/// the inputs unchanged keep the review. Any real change clears Reviewed and refreshes
	/// RemovedLoads and Estimate.
	/// </summary>
	public SpecificationEnergyProposalEditor(SpecificationSnapshot snapshot,SpecificationEnergyProposal proposal)
	{_snapshot=snapshot;_prior=proposal.Validate(snapshot);Views=new(snapshot,SpecificationEnergyProposal.Basis(snapshot) with{Energy=proposal.Budget});_lastInputs=ReadInputs();Views.PropertyChanged+=(_,_)=>{var current=ReadInputs();if(current==_lastInputs)return;_lastInputs=current;Reviewed=false;Changed(nameof(RemovedLoads));Changed(nameof(Estimate));};}
	public SpecificationDesignViewEditor Views{get;}
	/// <summary>
	/// Empty once the views are already persisted.
	/// </summary>
	public string StartingViewsNote=>Views.IsPersisted?"":"This first budget also saves the starter walkthroughs as draft intent for later review: "+string.Join(", ",Views.Flows.Select(flow=>flow.Title))+".";
	public string Previous=>$"{_prior.Loads.Count} load modes. {_prior.SourceAssumptions}";
	/// <summary>
	/// A prior load counts as removed when no current load's Original.Id matches its Id. For
	/// example, prior loads A and B with only A remaining yield one line naming B's title.
	/// </summary>
	public IEnumerable<string> RemovedLoads=>_prior.Loads.Where(load=>Views.Loads.All(current=>current.Original.Id!=load.Id)).Select(load=>"Remove load: "+load.Title);
	public string Estimate=>Views.Estimate;
	public bool Reviewed{get=>_reviewed;set=>Set(ref _reviewed,value);}
	public void InvalidateReview()=>Reviewed=false;
	/// <summary>
	/// These fields define what counts as an input, so a field left out here could change without
	/// clearing the review. Load order is part of the string, so reordering loads also counts as a
	/// change.
	/// </summary>
	string ReadInputs()=>JsonSerializer.Serialize(new{Views.WindowHours,Views.SourceEnergyMwh,Views.SourceAssumptions,Loads=Views.Loads.Select(load=>new{load.Original.Id,load.Title,load.PowerMw,load.ActiveHours,load.Assumptions,load.ExclusiveModeGroup,Links=load.Links.Build()}).ToArray()});
	/// <summary>
	/// Removed Ids are the prior Ids minus the built Ids, compared ordinally. The result is
	/// validated against the snapshot before it is returned.
	/// </summary>
	public SpecificationEnergyProposal Build()
	{if(!Reviewed)throw new InvalidOperationException("Review the source arrangement, loads, timing, mode groups and removals before accepting the budget.");var built=Views.Build().Energy;var proposal=new SpecificationEnergyProposal(built,_prior.Loads.Select(load=>load.Id).Except(built.Loads.Select(load=>load.Id),StringComparer.Ordinal).ToArray());proposal.Validate(_snapshot);return proposal;}
}

internal static class SpecificationEngineeringComparison
{
	/// <summary>
	/// Each section is compared only when both proposals have it, so a missing rail or analog path
	/// on either side adds no changes for that section.
	/// </summary>
	internal static IReadOnlyList<SpecificationEngineeringChange> Compare(SpecificationEngineeringProposal previous,SpecificationEngineeringProposal current){var changes=new List<SpecificationEngineeringChange>();
	if(previous.Rail is{} oldRail&&current.Rail is{} newRail){Add("Rail name",oldRail.Title,newRail.Title);Add("Topology",oldRail.Topology,newRail.Topology);Add("Input voltage (V)",oldRail.InputVoltageV,newRail.InputVoltageV);Add("Output voltage (V)",oldRail.OutputVoltageV,newRail.OutputVoltageV);Add("Efficiency, all losses (%)",oldRail.EfficiencyPercent,newRail.EfficiencyPercent);Add("Ground current (mA)",oldRail.GroundCurrentMa,newRail.GroundCurrentMa);Add("Source allocation (mA)",oldRail.SourceLimitMa,newRail.SourceLimitMa);Add("Output limit (mA)",oldRail.OutputLimitMa,newRail.OutputLimitMa);Add("Active load (mA)",oldRail.ActiveCurrentMa,newRail.ActiveCurrentMa);Add("Sleep load (mA)",oldRail.SleepCurrentMa,newRail.SleepCurrentMa);Add("Startup load (mA)",oldRail.StartupCurrentMa,newRail.StartupCurrentMa);Add("Output capacitance (µF)",oldRail.CapacitanceUf,newRail.CapacitanceUf);Add("Full ramp time (ms)",oldRail.RiseTimeMs,newRail.RiseTimeMs);Add("Rail assumptions",oldRail.Assumptions,newRail.Assumptions);Added(oldRail.RelatedObjectIds,newRail.RelatedObjectIds);}
	// Each side picks its unit from its own Kind, and anything other than "Current (µA)" is shown
	// in mV.
	if(previous.Analog is{} old&&current.Analog is{} next){Add("Signal path name",old.Title,next.Title);Add("Source name",old.Source.Title,next.Source.Title);Add("Source units",old.Source.Kind,next.Source.Kind);var newUnit=next.Source.Kind=="Current (µA)"?"µA":"mV";var oldUnit=old.Source.Kind=="Current (µA)"?"µA":"mV";Add("Source minimum",Fmt(old.Source.Minimum,oldUnit),Fmt(next.Source.Minimum,newUnit));Add("Source maximum",Fmt(old.Source.Maximum,oldUnit),Fmt(next.Source.Maximum,newUnit));Add("Source noise",Fmt(old.Source.NoiseRms,oldUnit+" RMS"),Fmt(next.Source.NoiseRms,newUnit+" RMS"));Add("Amplifier order",string.Join(" → ",old.Stages.Select(stage=>stage.Title)),string.Join(" → ",next.Stages.Select(stage=>stage.Title)));
	// Stages are matched by Id, and a duplicate Id in the new list makes SingleOrDefault throw.
	// Labels use the old stage title as their prefix.
	foreach(var stage in old.Stages){var match=next.Stages.SingleOrDefault(candidate=>candidate.Id==stage.Id);if(match is null)Add("Removed amplifier",stage.Title,"Removed");else{var prefix=stage.Title+" · ";Add(prefix+"name",stage.Title,match.Title);Add(prefix+"conversion",stage.Kind,match.Kind);Add(prefix+"signed gain",Fmt(stage.Gain,stage.Kind=="Transimpedance (kΩ)"?"kΩ":"V/V"),Fmt(match.Gain,match.Kind=="Transimpedance (kΩ)"?"kΩ":"V/V"));Add(prefix+"offset (mV)",stage.OffsetMv,match.OffsetMv);Add(prefix+"added noise (mV RMS)",stage.AddedNoiseRmsMv,match.AddedNoiseRmsMv);Add(prefix+"linear minimum (mV)",stage.LinearMinimumMv,match.LinearMinimumMv);Add(prefix+"linear maximum (mV)",stage.LinearMaximumMv,match.LinearMaximumMv);}}
	// New stages whose Id is absent from the old list are reported as added.
	foreach(var stage in next.Stages.Where(stage=>old.Stages.All(candidate=>candidate.Id!=stage.Id)))Add("Added amplifier","Absent",stage.Title);
	Add("ADC name",old.Adc.Title,next.Adc.Title);Add("ADC minimum (mV)",old.Adc.MinimumMv,next.Adc.MinimumMv);Add("ADC maximum (mV)",old.Adc.MaximumMv,next.Adc.MaximumMv);Add("ADC bits",old.Adc.Bits,next.Adc.Bits);Add("Signal bandwidth (Hz)",old.Adc.SignalBandwidthHz,next.Adc.SignalBandwidthHz);Add("Sample rate (samples/s)",old.Adc.SampleRateHz,next.Adc.SampleRateHz);Add("Path assumptions",old.Assumptions,next.Assumptions);Added(old.RelatedObjectIds,next.RelatedObjectIds);}
	// Add compares with object Equals, so boxed decimals such as 1.0 and 1.00 count as equal.
	// Linked ids are sorted ordinally, so a change in order alone is not reported.
	return changes;void Add(string label,object before,object after){if(!Equals(before,after))changes.Add(new(label,Fmt(before),Fmt(after)));}void Added(IReadOnlyList<string> before,IReadOnlyList<string> after)=>Add("Linked intent",string.Join(", ",before.Order(StringComparer.Ordinal)),string.Join(", ",after.Order(StringComparer.Ordinal)));}
	/// <summary>
	/// A null value becomes "Unknown". The decimal overload drops trailing zeros, so 1.500 with
	/// unit "mV" gives "1.5 mV".
	/// </summary>
	internal static string Fmt(object value)=>Convert.ToString(value??"Unknown",CultureInfo.InvariantCulture)??"";internal static string Fmt(decimal? value,string unit)=>value is{}number?number.ToString("0.############################",CultureInfo.InvariantCulture)+" "+unit:"Unknown";
}
