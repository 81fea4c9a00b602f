/*
 * Drives the review of one suggested specification change. The constructor reads the snapshot to
 * fill the Target and Before display text and attaches an editor for each proposal payload the
 * suggestion carries. Edits in any editor clear the CAD review flag and refresh the derived
 * properties. CreateBatch builds the whole list and keeps one card expanded at a time. Include and
 * Reject are exclusive choices. Build and BuildRejection turn the choice into a result.
 * Requirement suggestions can also be redirected to another draft requirement, which must be
 * applied and reviewed before Build succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
namespace TorlaVo.Specification; public sealed class SpecificationSuggestionReview : SpecificationViewForm { private string _text; private bool _include; private bool _reject; private string _rejectionReason; private bool _cadSourcesReviewed; private bool _resolveQuestion, _isExpanded; private int _reviewCount; private SpecificationSnapshot? _destinationSource; private SpecificationIntakeSuggestion? _destinationProposal; private SpecificationRequirementDestination? _requirementDestination; private SpecificationRequirementDestinationOption? _selectedDestination; private SpecificationRequirementDestinationOption[] _destinationOptions = []; private string _destinationFilter = "", _destinationReason = "", _destinationActivity = ""; private string _originalTarget = "", _originalBefore = ""; private bool _destinationReviewed;
    /// <summary>
    /// _reviewCount defaults to index+1, and CreateBatch overwrites it with the batch size. The
    /// block lookup matches on the ObjectId string and gives null when no node matches. For
    /// answer-question, Single needs exactly one assumption whose Id equals TargetId, or it throws.
    /// </summary>
    public SpecificationSuggestionReview(SpecificationSnapshot snapshot, SpecificationIntakeSuggestion suggestion, int index) {
        Index=index; _reviewCount=index+1; Kind=suggestion.Kind; var selectedBlock=new SpecificationNavigation(snapshot).Nodes.FirstOrDefault(node=>node.Selection.ObjectId.ToString()==suggestion.TargetId);
        Target=(suggestion.Kind is "add-block" or "add-interface") ? $"Inside {selectedBlock?.Label}" : selectedBlock?.Label ?? "New principal question";
        Before=suggestion.Kind switch{"revise-requirement" or "rename-block" or "revise-interface"=>selectedBlock?.Label??"","answer-question"=>snapshot.Root.DesignContract.Assumptions.Single(question=>question.Id.ToString()==suggestion.TargetId).Resolution??"No agreed answer",_=>"New item"};
        // Preview is derived from Text, so every Text change must also announce Preview.
        Text=suggestion.Text; PropertyChanged+=(_,change)=>{if(change.PropertyName==nameof(Text))Changed(nameof(Preview));};
        // The payload blocks run in a fixed order, and each may overwrite Target and Before. If a
        // suggestion carried both Energy and Engineering, the engineering labels would win.
        if(suggestion.Energy is not null){EnergyEditor=new(snapshot,suggestion.Energy);Target="Mission energy budget";Before=EnergyEditor.Previous;EnergyEditor.PropertyChanged+=(_,_)=>CadSourcesReviewed=false;}
        if(suggestion.Engineering is not null){EngineeringEditor=new(snapshot,suggestion);Target="Behavior and energy";Before=EngineeringEditor.Previous;EngineeringEditor.PropertyChanged+=(_,_)=>{CadSourcesReviewed=false;Changed(nameof(Text));};}
        if(suggestion.Component is {} componentChange){ComponentEditor=new(snapshot,componentChange.PartId);ComponentEditor.Explore(componentChange);Target=ComponentEditor.Title;Before=$"{ComponentEditor.Module} · {ComponentEditor.Previous}";
            ComponentEditor.PropertyChanged+=(_,_)=>{CadSourcesReviewed=false;Changed(nameof(Text));Changed(nameof(ComponentSummary));};}
        if(suggestion.Flow is not null){FlowEditor=new(snapshot,suggestion);Target="Behavior and energy";Before=FlowEditor.Previous;FlowEditor.PropertyChanged+=(_,_)=>{CadSourcesReviewed=false;Changed(nameof(Text));};}
        if(suggestion.Scenario is not null){ScenarioEditor=new(snapshot,suggestion);Target="Behavior and energy";Before=ScenarioEditor.Previous;ScenarioEditor.PropertyChanged+=(_,_)=>{CadSourcesReviewed=false;Changed(nameof(Text));};}
        if(suggestion.Requirement is not null){RequirementEditor=new(snapshot,suggestion);RequirementEditor.PropertyChanged+=(_,_)=>{CadSourcesReviewed=false;Changed(nameof(CanApplyDestination));};}
        // This must run after Target and Before are final, because the destination logic saves
        // them as the originals to restore. Only explore-decision changes Target later, and that
        // kind never reaches the destination logic.
        Rationale=suggestion.Rationale; InitializeRequirementDestination(snapshot,suggestion); KnowledgeReferences=suggestion.KnowledgeIds is {Count:>0}?$"Guidance: {string.Join(", ",suggestion.KnowledgeIds)}":"No project-guidance records cited for this suggestion.";
        // Every observation key must match exactly one inspected record, or Single throws. When
        // the CAD document can't be read, the record list is empty, so any key throws.
        if(suggestion.CadObservationKeys is {Count:>0} keys){ var records=SpecificationCadDocument.Read(snapshot)?.Inspect(snapshot.ExportFiles())??[]; CadSources=keys.Select(key=>new SpecificationCadSuggestionSource(records.Single(record=>record.Key==key))).ToArray(); foreach(var source in CadSources)source.PropertyChanged+=(_,_)=>CadSourcesReviewed=false;}
        if(suggestion.Interface is not null){InterfaceEditor=new(suggestion.Text,suggestion.Interface);InterfaceEditor.PropertyChanged+=(_,_)=>{CadSourcesReviewed=false;Changed(nameof(Text));};}
        // A suggestion carrying an InterfaceRevision replaces any editor built from Interface on
        // the line above. Build then routes it through BuildChange for revise-interface.
        if(suggestion.InterfaceRevision is not null){InterfaceEditor=new(snapshot,suggestion.InterfaceRevision.Id);InterfaceEditor.Explore(suggestion.InterfaceRevision);InterfaceEditor.PropertyChanged+=(_,_)=>{CadSourcesReviewed=false;Changed(nameof(Text));};}
        if(suggestion.Connection is not null){ConnectionEditor=new(snapshot,suggestion.TargetId,suggestion.Text,suggestion.Connection);ConnectionEditor.PropertyChanged+=(_,_)=>{CadSourcesReviewed=false;Changed(nameof(Text));};}
        if(suggestion.Kind=="explore-decision"){var card=SpecificationDecisionProposal.Validate(snapshot,suggestion);Target=card.Title;Before=$"{card.Selection} · {card.Status}";DecisionEditor=new(snapshot,card.Id,false);DecisionEditor.Explore(suggestion.Decision!,suggestion.Text,suggestion.Rationale);DecisionEditor.PropertyChanged+=(_,_)=>{CadSourcesReviewed=false;Changed(nameof(Text));Changed(nameof(DecisionSummary));};}
    }
    public int Index{get;}
    public string StepLabel=>$"Suggestion {Index+1} of {_reviewCount}";
    public string DisclosureLabel=>$"Review suggestion {Index+1}: {ActionLabel}";
    public string SelectionStatus=>Include?"Chosen to accept":Reject?"Chosen to reject":"Not selected";
    public bool IsExpanded{get=>_isExpanded;set=>Set(ref _isExpanded,value);}
    /// <summary>
    /// Runs of whitespace collapse to single spaces. Longer text is cut to 157 characters plus an
    /// ellipsis, or to 156 when index 156 is a high surrogate, so a surrogate pair is never split.
    /// For example, a 200-character text becomes its first 157 characters and "…".
    /// </summary>
    public string Preview{get{var collapsed=string.Join(' ',Text.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries));return collapsed.Length<=160?collapsed:collapsed[..(char.IsHighSurrogate(collapsed[156])?156:157)]+"…";}}
    /// <summary>
    /// The initializer sets the true batch size and expands only the first card. The handler reacts
    /// only when a card becomes expanded, so collapsing the others doesn't trigger further
    /// collapses.
    /// </summary>
    public static IReadOnlyList<SpecificationSuggestionReview> CreateBatch(SpecificationSnapshot snapshot,IReadOnlyList<SpecificationIntakeSuggestion> suggestions){var reviews=suggestions.Select((suggestion,index)=>new SpecificationSuggestionReview(snapshot,suggestion,index){_reviewCount=suggestions.Count,_isExpanded=index==0}).ToArray();foreach(var review in reviews)review.PropertyChanged+=(_,change)=>{if(change.PropertyName==nameof(IsExpanded)&&review.IsExpanded)foreach(var other in reviews.Where(item=>item!=review))other.IsExpanded=false;};return reviews;}
    public string Kind{get;}
    public bool IsAnswer=>Kind=="answer-question";
    public bool ResolveQuestion{get=>_resolveQuestion;set=>Set(ref _resolveQuestion,value);}
    /// <summary>
    /// Once an applied destination points at an existing requirement, the label reads as a
    /// refinement whatever the original kind. Unknown kinds show their raw string.
    /// </summary>
    public string ActionLabel=>HasChangedRequirementDestination&&_requirementDestination?.RequirementId is not null?"Refine a product requirement":Kind switch{
        "answer-question"=>"Record an answer",
        "add-question"=>"Explore an open question",
        "add-requirement"=>"Add a product requirement",
        "revise-requirement"=>"Refine a product requirement",
        "add-block"=>"Add a functional block",
        "rename-block"=>"Rename this block",
        "add-interface"=>"Define an interface and its signals",
        "revise-interface"=>"Refine this interface and its signals",
        "revise-component"=>"Refine this component and its block",
        "connect-ports"=>"Connect signal ports",
        "explore-decision"=>"Compare a design choice",
        "add-flow"=>"Build a visual walkthrough",
        "revise-flow"=>"Refine this walkthrough",
        "add-scenario"=>"Try an operating scenario",
        "revise-scenario"=>"Refine this scenario",
        "revise-energy-budget"=>"Explore a source energy budget",
        "add-power-rail"=>"Explore a power rail",
        "revise-power-rail"=>"Refine this power rail",
        "add-analog-chain"=>"Explore a sensor signal path",
        "revise-analog-chain"=>"Refine this signal path",
        var other=>other};
    public string Target{get; private set;}
    public string Before{get; private set;}
    public string Rationale{get;}
    public string KnowledgeReferences{get;}
    public IReadOnlyList<SpecificationCadSuggestionSource> CadSources{get;}=[];
    public bool HasCadSources=>CadSources.Count>0;
    public bool CadSourcesReviewed{get=>_cadSourcesReviewed;set=>Set(ref _cadSourcesReviewed,value);}
    public SpecificationDecisionEditor? DecisionEditor{get;}
    public SpecificationInterfaceEditor? InterfaceEditor{get;}
    public SpecificationConnectionEditor? ConnectionEditor{get;}
    public SpecificationRequirementCriteriaEditor? RequirementEditor{get; private set;}
    public SpecificationFlowProposalEditor? FlowEditor{get;}
    public SpecificationScenarioProposalEditor? ScenarioEditor{get;}
    public SpecificationEnergyProposalEditor? EnergyEditor{get;}
    public SpecificationEngineeringProposalEditor? EngineeringEditor{get;}
    public SpecificationPartEditor? ComponentEditor{get;}
    public bool IsComponent=>ComponentEditor is not null;
    public bool IsWordingEditable=>!IsDecision&&!IsComponent;
    public string ComponentSummary=>ComponentEditor is null?"":(ComponentEditor.Role+" · "+ComponentEditor.Selection+"\n"+(ComponentEditor.IsMoving?ComponentEditor.BlockRoute:ComponentEditor.Module)+"\n"+(ComponentEditor.CanSave?"Reviewed for acceptance":"Review the component choices before accepting"));
    public bool IsDecision=>DecisionEditor is not null;
    public string DecisionSummary=>DecisionEditor is null?"":$"{DecisionEditor.Selection} · {DecisionEditor.Status} · {(DecisionEditor.CanSave?"Reviewed for acceptance":"Review the alternatives before accepting")}";
    /// <summary>
    /// The getter takes the first editor present, in a fixed priority, and the setter writes to
    /// that same editor. So for a decision, Text is the decision rationale. Any real change clears
    /// the resolve, CAD and destination review flags and invalidates the requirement and energy
    /// reviews, forcing a fresh review before Build.
    /// </summary>
    public string Text{get=>EngineeringEditor?.Title??ComponentEditor?.Role??ScenarioEditor?.Title??FlowEditor?.Title??InterfaceEditor?.Name??ConnectionEditor?.Name??DecisionEditor?.Rationale??_text;set{if(Text!=value){ResolveQuestion=false;CadSourcesReviewed=false;DestinationReviewed=false;RequirementEditor?.InvalidateReview();EnergyEditor?.InvalidateReview();}if(EngineeringEditor is not null)EngineeringEditor.Title=value;else if(ComponentEditor is not null)ComponentEditor.Role=value;else if(ScenarioEditor is not null)ScenarioEditor.Title=value;else if(FlowEditor is not null)FlowEditor.Title=value;else if(InterfaceEditor is not null)InterfaceEditor.Name=value;else if(ConnectionEditor is not null)ConnectionEditor.Name=value;else if(DecisionEditor is not null)DecisionEditor.Rationale=value;else Set(ref _text,value);}}
    /// <summary>
    /// Setting true clears Reject. Setting false leaves Reject alone, which stops the two setters
    /// from calling each other without end.
    /// </summary>
    public bool Include{get=>_include;set{Set(ref _include,value);if(value)Reject=false;Changed(nameof(SelectionStatus));}}
    public bool Reject{get=>_reject;set{Set(ref _reject,value);if(value)Include=false;Changed(nameof(SelectionStatus));}}
    public string RejectionReason{get=>_rejectionReason;set=>Set(ref _rejectionReason,value);}
    /// <summary>
    /// The reason is checked through SpecificationIntake.RequireText with a 2000-character limit
    /// before the rejection is built.
    /// </summary>
    public SpecificationRejectedSuggestion BuildRejection(){SpecificationIntake.RequireText(RejectionReason,2000,nameof(RejectionReason));return new(Index,RejectionReason);}
    /// <summary>
    /// The CAD review flag matters only when at least one source is still included. Unticking all
    /// sources lets Build pass without review.
    /// </summary>
    public SpecificationReviewedSuggestion Build(){if(CadSources.Any(source=>source.Include)&&!CadSourcesReviewed)throw new InvalidOperationException("Review the proposed intent and its CAD source links before accepting.");
        // For revise-interface the interface output goes into the change slot through BuildChange
        // instead of Build. This assumes such suggestions carry an InterfaceRevision.
        // ResolveQuestion is sent only for answers and is null otherwise.
        return new(Index,Text,DecisionEditor?.Build(),Kind is "revise-interface" ? null : InterfaceEditor?.Build(),ConnectionEditor?.Build(),Kind is "revise-interface" ? InterfaceEditor!.BuildChange() : null,HasCadSources?CadSources.Where(source=>source.Include).Select(source=>source.Key).ToArray():null,RequirementEditor?.Build(),FlowEditor?.Build(),ComponentEditor?.Build(),ScenarioEditor?.Build(),EnergyEditor?.Build(),IsAnswer?ResolveQuestion:null,EngineeringEditor?.Build(),RequirementEditor?.TargetAssistance,BuildRequirementDestination());}
    /// <summary>
    /// _destinationProposal is set only for add-requirement and revise-requirement, so only those
    /// kinds allow redirection.
    /// </summary>
    public bool CanChooseRequirementDestination=>_destinationProposal is not null; public bool HasChangedRequirementDestination=>_requirementDestination is not null;
    public string DestinationFilter{get=>_destinationFilter;set{Set(ref _destinationFilter,value);RefreshDestinationOptions();}} public IReadOnlyList<SpecificationRequirementDestinationOption> DestinationOptions{get; private set;}=[];
    public SpecificationRequirementDestinationOption? SelectedDestination{get=>_selectedDestination;set{Set(ref _selectedDestination,value);Changed(nameof(DestinationDetails));Changed(nameof(CanApplyDestination));}}
    public string DestinationReason{get=>_destinationReason;set{Set(ref _destinationReason,value);DestinationReviewed=false;Changed(nameof(CanApplyDestination));}} public string DestinationActivity{get=>_destinationActivity;private set=>Set(ref _destinationActivity,value);} public bool DestinationReviewed{get=>_destinationReviewed;set=>Set(ref _destinationReviewed,value);}
    /// <summary>
    /// Applying needs a selection that differs from the applied one and a reason of 1 to 2000
    /// characters. The empty-Id keep option equals the default "" while nothing is applied, so it
    /// can't be applied first. After applying destination A, choosing keep differs from A and can
    /// be applied to return to the original.
    /// </summary>
    public bool CanApplyDestination=>CanChooseRequirementDestination&&RequirementEditor?.IsDraftingTargets!=true&&SelectedDestination is not null&&SelectedDestination.Id!=(_requirementDestination?.RequirementId??"")&&!string.IsNullOrWhiteSpace(DestinationReason)&&DestinationReason.Length<=2000;
    /// <summary>
    /// Numbers are formatted with the invariant culture, and missing nominal, minimum or maximum
    /// values read "unknown".
    /// </summary>
    public string DestinationDetails { get { var selected=SelectedRequirement(); if(selected is null)return "Keep the original destination: "+_originalTarget; var measurement=SpecificationMeasurement.Read(selected); var limit=measurement is null?"No numeric limit recorded.":$"{measurement.Input.Subject}: nominal {measurement.Input.Value?.ToString(CultureInfo.InvariantCulture)??"unknown"}, range {measurement.Input.Minimum?.ToString(CultureInfo.InvariantCulture)??"unknown"} to {measurement.Input.Maximum?.ToString(CultureInfo.InvariantCulture)??"unknown"} {measurement.Input.Unit}; {measurement.Input.Condition}"; return $"Current wording: {selected.Statement}\nAcceptance: {selected.AcceptanceMethod??"Not recorded"}\nNumeric intent: {limit}\nExisting object: {selected.Id}";}}
    /// <summary>
    /// The first option has an empty Id and means keeping the proposal's own target. The rest are
    /// draft requirements other than the suggestion's target, labelled by statement or by Id when
    /// there is no statement. That first option starts selected.
    /// </summary>
    private void InitializeRequirementDestination(SpecificationSnapshot snapshot,SpecificationIntakeSuggestion suggestion){if(suggestion.Kind is not ("add-requirement"or"revise-requirement"))return;_destinationSource=snapshot;_destinationProposal=suggestion;_originalTarget=Target;_originalBefore=Before;_destinationOptions=[new("",suggestion.Kind=="add-requirement"?"Add a new requirement in the proposed block":"Keep the AI's proposed requirement"),.. snapshot.Root.DesignContract.Requirements.Where(item=>item.LifecycleStatus=="draft"&&item.Id.ToString()!=suggestion.TargetId).Select(item=>new SpecificationRequirementDestinationOption(item.Id.ToString(),item.Statement??item.Id.ToString()))];_selectedDestination=_destinationOptions[0];RefreshDestinationOptions();}
    /// <summary>
    /// Apply does nothing unless CanApplyDestination holds. The selected requirement's canonical
    /// JSON hash is stored with its Id, and both are null for the keep option. Validate gives the
    /// proposal to edit, and empty criteria are filled in so an editor can always be built.
    /// </summary>
    public void ApplyRequirementDestination(){if(!CanApplyDestination)return;try{var selected=SelectedRequirement();var destination=new SpecificationRequirementDestination(selected?.Id.ToString(),selected is null?null:new StateHash(CanonicalDesignJson.ComputeHash(selected)),DestinationReason);var proposal=destination.Validate(_destinationSource!,_destinationProposal!);proposal=proposal with{Requirement=proposal.Requirement??new SpecificationRequirementCriteria((string?)null,(SpecificationMeasurementChange?)null)};
            // An existing editor is rebased onto the new proposal; otherwise a fresh one is
            // created.
            var editor=RequirementEditor?.Rebase(_destinationSource!,proposal)??new SpecificationRequirementCriteriaEditor(_destinationSource!,proposal);
            RequirementEditor=editor;editor.PropertyChanged+=(_,_)=>{CadSourcesReviewed=false;DestinationReviewed=false;Changed(nameof(CanApplyDestination));};
            // Any new application needs a fresh review. Choosing the keep option restores the
            // saved original Target and Before.
            _requirementDestination=destination;DestinationReviewed=false;CadSourcesReviewed=false;Target=selected?.Statement??_originalTarget;Before=selected?.Statement??_originalBefore;
            DestinationActivity="Destination placed in review. Your wording and edited criteria stay here. Review the replacement and inherited criteria before accepting.";
            Changed(nameof(RequirementEditor));Changed(nameof(Target));Changed(nameof(Before));Changed(nameof(ActionLabel));Changed(nameof(DisclosureLabel));Changed(nameof(HasChangedRequirementDestination));Changed(nameof(CanApplyDestination));}
        catch(Exception exception) when(exception is ArgumentException or InvalidOperationException or InvalidDataException) {DestinationActivity=exception.Message;}}
    /// <summary>
    /// The empty Id stands for the keep option and gives null. Any other Id must match exactly one
    /// requirement in the stored snapshot.
    /// </summary>
    private DesignRequirement? SelectedRequirement()=>SelectedDestination is {Id.Length:>0}selected?_destinationSource!.Root.DesignContract.Requirements.Single(item=>item.Id.ToString()==selected.Id):null;
    /// <summary>
    /// A selection that differs from the applied one, such as picking B after applying A, throws.
    /// No applied destination gives null. Otherwise DestinationReviewed must be true, the latest
    /// reason is copied in, and the destination is validated again against the snapshot.
    /// </summary>
    private SpecificationRequirementDestination? BuildRequirementDestination(){if(CanChooseRequirementDestination&&SelectedDestination?.Id!=(_requirementDestination?.RequirementId??""))throw new InvalidOperationException("Place the selected destination in review or return to the current destination before accepting.");if(_requirementDestination is null)return null;if(!DestinationReviewed)throw new InvalidOperationException("Review the selected requirement and proposed replacement before accepting.");var destination=_requirementDestination with{Reason=DestinationReason};destination.Validate(_destinationSource!,_destinationProposal!);return destination;}
    /// <summary>
    /// The keep option and the current selection always stay listed, even when the filter excludes
    /// them. An empty filter matches every label.
    /// </summary>
    private void RefreshDestinationOptions() {DestinationOptions=_destinationOptions.Where(item=>item.Id.Length==0||item==SelectedDestination||item.Label.Contains(DestinationFilter,StringComparison.OrdinalIgnoreCase)).ToArray();Changed(nameof(DestinationOptions));}
}
