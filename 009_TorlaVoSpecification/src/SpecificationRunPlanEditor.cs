/*
 * Holds the editable plan for a design run that starts from a frozen specification baseline, and
 * turns it into a run plan record once the plan has been reviewed. A new editor takes its name
 * from the baseline's product name. An editor built from a saved view loads that plan's values and
 * then ignores all further edits. Each text edit clears the review flag, so Build succeeds only
 * after the latest edits have been reviewed again. Labels, next-step guidance and stages are
 * recomputed from the preparation report and board setup on every read.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text.Json;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public sealed class SpecificationRunPlanEditor : SpecificationViewForm
{
    string _name;
    readonly string _initialName;
    bool _reviewed;
    string _requestedThrough="board";
    string _notes="";

    public SpecificationRunPlanEditor(string workflowId,SpecificationBaselineView baseline)
    {
        // Falls back to "New design run" when the contract has no product name.
        WorkflowId=workflowId;Baseline=baseline;_name=baseline.Snapshot.Root.DesignContract.ProductName??"New design run";
        // The starting name is kept so HasChanges can tell whether the name was edited.
        _initialName=_name;Preparation=SpecificationPreparation.Inspect(baseline.Snapshot);Mechanics=SpecificationBoardSetup.Read(baseline.Snapshot);
    }

    public SpecificationRunPlanEditor(SpecificationRunPlanView saved)
        : this(saved.Plan.WorkflowId, saved.Baseline)
    {
        // The chained constructor has already set the defaults, and these saved values replace
        // them. Because Saved is now set, every setter becomes a no-op.
        Saved=saved;_name=saved.Plan.Name;_requestedThrough=saved.Plan.RequestedThrough;
        _notes=saved.Plan.Notes;
    }

    public string WorkflowId { get; }
    public SpecificationBaselineView Baseline { get; }
    public SpecificationPreparationReport Preparation { get; }
    public SpecificationBoardSetup Mechanics { get; }
    public SpecificationBoardSketch? Sketch=>Mechanics is null?null:SpecificationBoardSketch.Create(Mechanics.Outline);
    public string BoardLabel=>Sketch?.Dimensions ?? "Outline still to be agreed";
   public SpecificationRunPlanView? Saved { get; }
    public bool IsSaved=>Saved is not null;
    /// <summary>
    /// A saved plan never reports changes. Otherwise any departure from the starting values counts
    /// as a change, including Reviewed being set to true.
    /// </summary>
    public bool HasChanges=>!IsSaved && (_name!=_initialName || _requestedThrough!="board"
        || _notes.Length!=0 || _reviewed);

    public string Name { get=>_name;set=>Edit(ref _name,value,nameof(Name)); }
    public string RequestedThrough
    {
        get=>_requestedThrough;
        // Stages and NextStep depend on the requested stage, so they are also announced as
        // changed.
        set { Edit(ref _requestedThrough,value,nameof(RequestedThrough));Changed(nameof(Stages));Changed(nameof(NextStep)); }
    }
    public string Notes { get=>_notes;set=>Edit(ref _notes,value,nameof(Notes)); }
    /// <summary>
    /// Unlike the text properties, toggling Reviewed does not clear any other state.
    /// </summary>
    public bool Reviewed { get=>_reviewed;set { if (!IsSaved) { Set(ref _reviewed,value,nameof(Reviewed)); Changed(nameof(HasChanges)); } } }
  public string PlanLabel=>IsSaved?"Saved plan · source and destination retained":"Plan your next design run";
    public string ResetLabel=>IsSaved?"Plan another run":"Discard plan edits";
    public string IdentityDetails=>$"Source annotation: {Baseline.Identity.TagObjectId}\n"+
      $"Specification: {Baseline.Snapshot.RevisionHash}"+(Saved is null?"":
      $"\nRun: {Saved.Identity.RunId}\nPlan commit: {Saved.Identity.CommitId}");
    /// <summary>
    /// Uses only the last '/' segment of the tag name, so "a/b/c" shows as "c".
    /// </summary>
    public string SourceLabel=>$"{Baseline.Identity.TagName.Split('/')[^1]} · revision {Baseline.Snapshot.Root.Revision}";
    /// <summary>
    /// True when fabrication is requested and the physical stack is missing or has review items. It
    /// is also true when Mechanics is null, because the null-conditional chain then yields null.
    /// </summary>
    public bool NeedsPhysicalStack=>RequestedThrough=="fabrication" && (Mechanics?.Stackup.Physical is not {} physical
        || physical.ReviewItems(Mechanics.Stackup.CopperLayerCount,Mechanics.Stackup.ThicknessMm).Count>0);
    string FabricationStatus=>RequestedThrough!="fabrication"?"Outside this plan":NeedsPhysicalStack?
        "Needs the physical stack":"Requested stage";
    /// <summary>
    /// Only the first matching case is shown. Placement gaps come first unless the plan stops at
    /// schematics, then a missing physical stack, then the blocking summary if there are blocking
    /// gaps.
    /// </summary>
    public string NextStep=>RequestedThrough!="schematic" && Preparation.HasBoardPlacementGaps?
        "Before board generation: "+Preparation.ComponentPositions.Status+" Freeze a new baseline after review.":NeedsPhysicalStack?
        "Before fabrication files: record every physical layer with its evidence under Shape and fit, " +
    "then freeze a new baseline. Placement and routing can run without it.":!Preparation.HasBlockingGaps?
        "Prepare and verify the component and connection plan before schematic generation.":
        $"Before generating CAD: {Preparation.BlockingSummary}. Resolve these in a new baseline.";
  /// <summary>
  /// A new array is built on each read, so stage statuses follow the current RequestedThrough.
  /// </summary>
  public IReadOnlyList<SpecificationRunPlanStage> Stages=>new SpecificationRunPlanStage[]
    {
        new("01","Frozen idea",SourceLabel,"Retained source"),
        new("02","Design choices",
    $"{Preparation.DecisionsLabel} · {Preparation.ChoicesLabel}",
    "Review source"),
        new("03","Parts & connections",
    "Select verified parts and establish the connection plan.",
    "Preparation needed"),
        new("04","Schematics","Turn the agreed circuit into readable schematic sheets.","Requested stage"),
        new("05","Board & layout","Place and route within the agreed outline and stackup.",
            RequestedThrough=="schematic"?"Outside this plan":"Requested stage"),
        new("06","Fabrication","Evaluate the design and prepare manufacturing outputs.",FabricationStatus)
    };

    /// <summary>
    /// Does nothing for a saved plan or an unchanged value. Any real change clears the review flag.
    /// </summary>
    void Edit(ref string field,string value,string property) { if (!IsSaved && field!=value) { field=value;_reviewed=false;Changed(property);Changed(nameof(Reviewed));Changed(nameof(HasChanges)); } }

    /// <summary>
    /// The record carries the trimmed name and a hash of the baseline record, which ties the plan
    /// to that exact baseline content.
    /// </summary>
    public SpecificationRunPlan Build(Guid runId)=>IsSaved || !Reviewed?throw new InvalidOperationException(
        "Review the selected source and requested design stage before saving this run plan."):new(
        "torlavo.specification.run-plan.v1",runId,
        WorkflowId,Name.Trim(),
        RequestedThrough,Notes,Baseline.Identity,Baseline.Snapshot.RevisionHash,
        CanonicalDesignJson.ComputeHash(Baseline.Record));
}
