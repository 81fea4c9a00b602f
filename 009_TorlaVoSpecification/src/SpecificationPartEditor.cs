/*
 * Lets a user revise one part's role, binding policy, part number or generic policy, and
 * optionally move it to another functional block. The constructor copies the part's values from
 * the snapshot into editable fields. Each setter routed through Update clears any stored save
 * problem and withdraws the review. Choice turns the current fields into a SpecificationPartChange
 * that HasChanges, Problem and Build all compare or validate. Saving needs Reviewed to be set
 * after the last edit, and Build throws until CanSave holds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>Edits the real role/policy/MPN and functional block without changing the part's definition.</summary>
public sealed class SpecificationPartEditor:SpecificationViewForm
{
 /// <summary>
 /// _original keeps the values read at open, and HasChanges compares against it; the editable part
 /// number and generic fields hold "" where the part had null.
 /// </summary>
 readonly SpecificationPartChange _original; readonly DesignModuleId _originalModule; SpecificationPartBlockChoice _destination; bool _clearInterfaces; string _role; string _policy; string _mpn; string _generic; string? _saveProblem; bool _reviewed; string _moveRationale="";
 public SpecificationPartEditor(SpecificationSnapshot snapshot,DesignPartId id)
 {
  // Both lookups use Single, so an id missing from either the graph or the electrical view, or
  // present twice, throws here.
  Snapshot=snapshot; var p=snapshot.Root.LogicalDesignGraph.Parts.Single(x=>x.Id==id); var c=SpecificationElectricalPartView.Read(snapshot).Single(x=>x.Id==id);
  _originalModule=p.ModuleId;
  // Each block is labelled with its full parent path and sorted ordinally, so a module "Power"
  // under "Board" appears as "Board / Power".
  Blocks=snapshot.Root.LogicalDesignGraph.Modules.Select(module=>new SpecificationPartBlockChoice(module.Id,Route(module.Id))).OrderBy(module=>module.Label,System.StringComparer.Ordinal).ToArray();
  // Only pins that have a port count as interface assignments; these are the ones a move may
  // clear.
  _destination=Blocks.Single(block=>block.Id==p.ModuleId); InterfaceAssignments=c.Pins.Where(pin=>pin.HasPort).ToArray();
  Reference=c.Reference; Title=c.Title; Module=c.Module; Symbol=c.Symbol; Footprint=c.Footprint; Physical=c.Pins.Count+" retained pins · "+c.Module;
  _original=new(id,p.Role,p.BindingPolicy,p.ManufacturerPartNumber,p.GenericPolicy);_role=p.Role;_policy=p.BindingPolicy;_mpn=p.ManufacturerPartNumber??"";_generic=p.GenericPolicy??"";Previous=c.Policy;
  // Recurses through ParentModuleId until it reaches a module with no parent, so the label starts
  // at the top-level block.
  string Route(DesignModuleId moduleId){var m=snapshot.Root.LogicalDesignGraph.Modules.Single(value=>value.Id==moduleId);return m.ParentModuleId is {} parent?Route(parent)+" / "+m.Name:m.Name;}
 }
 public SpecificationSnapshot Snapshot{get;} public string Reference{get;} public string Title{get;} public string Module{get;} public string Symbol{get;} public string Footprint{get;} public string Physical{get;} public string Previous{get;}
 public string ConversationPrompt=>$"Help me refine {Title} in {Module}. Review its role, component choice and functional block. Explain the tradeoffs and any affected interface mappings. Keep the current physical definition and connections; ask about missing intent before proposing changes.";
 public IReadOnlyList<SpecificationPartBlockChoice> Blocks{get;}
 public IReadOnlyList<SpecificationElectricalPinView> InterfaceAssignments{get;}
 public SpecificationPartBlockChoice Destination
 {
  get=>_destination;
  // Values outside Blocks, and the current block, are ignored. Choosing a new block resets
  // ClearInterfaces, so a clear request never carries over from another destination.
  set{if(!Blocks.Contains(value)||value==_destination)return;Update(ref _destination,value);ClearInterfaces=false;Changed("IsMoving");Changed("HasAffectedInterfaces");Changed("BlockRoute");Changed("MoveImpact");}
 }
 public bool IsMoving=>Destination.Id!=_originalModule; public bool HasAffectedInterfaces=>IsMoving&&InterfaceAssignments.Count>0; public string BlockRoute=>Module+" → "+Destination.Label;
 public string MoveImpact=>!HasAffectedInterfaces?"Component identity, symbol, footprint, pins and signal connections stay in place.":InterfaceAssignments.Count+" interface assignment(s) will be cleared. Their logical ports and physical signal connections stay in place. Review the interface mappings again after the move.";
 public string MoveRationale{get=>_moveRationale;set=>Update(ref _moveRationale,value);}
 public bool ClearInterfaces{get=>_clearInterfaces;set=>Update(ref _clearInterfaces,value);}
 public string Selection=>IsExact?"Exact part: "+ManufacturerPartNumber:"Generic: "+GenericPolicy;
 public string Role{get=>_role;set=>Update(ref _role,value);} public string BindingPolicy{get=>_policy;set=>Update(ref _policy,value);} public string ManufacturerPartNumber{get=>_mpn;set=>Update(ref _mpn,value);} public string GenericPolicy{get=>_generic;set=>Update(ref _generic,value);}
 public static IReadOnlyList<string> Policies=>SpecificationElectricalPartEditor.Policies; public static IReadOnlyList<string> GenericPolicies=>SpecificationElectricalPartEditor.GenericPolicies;
 public bool IsExact=>BindingPolicy=="exact"; public bool IsGeneric=>BindingPolicy=="generic";
 /// <summary>
 /// This uses Set rather than Update, so setting Reviewed does not reset itself or clear the stored
 /// problem.
 /// </summary>
 public bool Reviewed{get=>_reviewed;set{Set(ref _reviewed,value);Changed("CanSave");}}
 /// <summary>
 /// CanSave needs a review, a real difference from the opened values and no problem.
 /// </summary>
 public bool HasChanges=>Choice()!=_original; public bool CanSave=>Reviewed&&HasChanges&&Problem is null;
 /// <summary>
 /// A problem stored by ReportProblem wins until the next edit. Otherwise the message of any
 /// ArgumentException raised by the choice or move validation becomes the problem, and null means
 /// valid.
 /// </summary>
 public string? Problem{get{if(_saveProblem is not null)return _saveProblem;try{var c=Choice();c.Validate();c.Module?.Validate(Snapshot,_original.PartId);return null;}catch(System.ArgumentException e){return e.Message;}}}
 public SpecificationPartChange Build(){if(!CanSave)throw new System.InvalidOperationException("Complete and review the changed component choices before saving.");return Choice();}
 /// <summary>
 /// The proposal is validated before any field is set, so a rejected proposal leaves the editor
 /// unchanged. A proposal without Module returns the part to its original block. Reviewed is set
 /// last so that it stays false.
 /// </summary>
 public void Explore(SpecificationPartChange proposal){SpecificationComponentProposal.Validate(Snapshot,new("revise-component",_original.PartId.ToString(),proposal.Role,"Review the proposed component choices.",null,null,null,null,null,null,null,null,proposal,null,null,null));Role=proposal.Role;BindingPolicy=proposal.BindingPolicy;ManufacturerPartNumber=proposal.ManufacturerPartNumber??"";GenericPolicy=proposal.GenericPolicy??"";Destination=Blocks.Single(block=>block.Id==(proposal.Module?.ModuleId??_originalModule));MoveRationale=proposal.Module?.Rationale??"";ClearInterfaces=false;Reviewed=false;}
 /// <summary>
 /// The message stays until any Update-routed edit clears it.
 /// </summary>
 public void ReportProblem(string message){_saveProblem=message;Reviewed=false;Changed("Problem");}
 /// <summary>
 /// The part number is sent only under "exact" and the generic policy only under "generic". Module
 /// is set only when moving, and it lists the ported pins only if ClearInterfaces is on.
 /// </summary>
 SpecificationPartChange Choice()=>new(_original.PartId,Role,BindingPolicy,IsExact?ManufacturerPartNumber:null,IsGeneric?GenericPolicy:null){Module=IsMoving?new(Destination.Id,MoveRationale,ClearInterfaces?InterfaceAssignments.Select(pin=>pin.Id).ToArray():System.Array.Empty<DesignPinId>()):null};
 /// <summary>
 /// An unchanged value returns early, so re-setting a field neither withdraws the review nor drops
 /// a reported problem.
 /// </summary>
 void Update<T>(ref T field,T value,[CallerMemberName] string? name=null){if(System.Collections.Generic.EqualityComparer<T>.Default.Equals(field,value))return;Set(ref field,value,name!);_saveProblem=null;Reviewed=false;Changed("IsExact");Changed("IsGeneric");Changed("Selection");Changed("Problem");Changed("HasChanges");}
}
