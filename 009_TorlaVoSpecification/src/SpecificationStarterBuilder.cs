/*
 * Collects a starter specification in memory and turns it into a draft revision snapshot. The
 * constructor stores the intake statement, and any legacy export, as input files. It also creates
 * the root product module and seeds one market requirement and four open questions. Callers then
 * add blocks, requirements, questions and interfaces, and finally call Build. Each element gets an
 * id derived from the package and a creation key, and each derivation is also recorded as an
 * identity binding, so the registry in the built root covers every derived id.
 */
namespace TorlaVo.Specification;internal sealed class SpecificationStarterBuilder{private static readonly string[]Markets=["EU/EEA","US"];private readonly TorlaVo.Core.Design.Contracts.PackageId _packageId;private readonly TorlaVo.Core.Design.Contracts.IdentityCreationScope _scope;private readonly TorlaVo.Core.Design.Contracts.IdentityScope _identityScope;private readonly SpecificationStarter _starter;private readonly TorlaVo.Core.Design.Artifacts.ArtifactRef _source;private readonly TorlaVo.Core.Design.Contracts.DesignModuleId _product;private readonly List<TorlaVo.Core.Design.Contracts.IdentityBinding>_bindings=[];private readonly List<TorlaVo.Core.Design.Contracts.AuthoritativeDesignInput>_inputs=[];private readonly Dictionary<string,byte[]>_files=new(StringComparer.Ordinal);private readonly List<TorlaVo.Core.Design.Logical.LogicalModule>_modules=[];private readonly List<TorlaVo.Core.Design.Logical.LogicalInterface>_interfaces=[];private readonly List<TorlaVo.Core.Design.Contracts.DesignRequirement>_requirements=[];private readonly List<TorlaVo.Core.Design.Contracts.DesignAssumption>_questions=[];private readonly List<TorlaVo.Core.Design.Traceability.DesignTraceEdge>_edges=[];
/// <summary>
/// When a legacy export is given, it is added before the intake, so it comes first among the
/// inputs. The intake artifact becomes _source, which every requirement and question cites, so it
/// must exist before Require and Question run below. Require derives the requirement id with the
/// identity scope but binds it under the creation scope. It then adds a requirement-to-design edge
/// keyed "trace-" plus the key. For example, "markets" gives the edge key "trace-markets", which
/// points at the product module.
/// </summary>
internal SpecificationStarterBuilder(SpecificationStarter starter,TorlaVo.Core.Design.Contracts.PackageId packageId,string userIntent,LegacySpecificationSource?legacySource){_starter=starter;_packageId=packageId;_scope=TorlaVo.Core.Design.Contracts.IdentityCreationScope.ForPackage(packageId);_identityScope=TorlaVo.Core.Design.Contracts.IdentityScope.ForPackage(packageId);if(legacySource is not null)Input("legacy-source","inputs/legacy-specification.json",legacySource.ExportBytes(),"imported-design");_source=Input("product-intake","inputs/"+starter.Id+"-intake.json",System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new{kind="user-intake",product=starter.Name,statement=userIntent,markets=Markets,note="TorlaVo starter v1 proposes functional blocks and review questions; these are not agreed implementation choices."}),"user-asset");_product=Module("product",starter.Name,"functional");Require("markets","Develop EU/EEA and US market variants from the start; establish applicable standards before component selection.",_product);Question("commercial","Preferred vendors, production volume, cost versus quality, availability, product lifetime and room for expansion need agreement.");Question("environment","Operating and storage temperature, vibration, shock, humidity, condensation, water ingress and dust exposure need quantitative targets and verification methods.");Question("compliance","EU/EEA and US product classification, applicable safety/radio/EMC/security standards, editions, test evidence and variant differences need documented review.");Question("mechanical","Board count, outline, mounting, enclosure, antenna clearance, stackup and assembly constraints are undecided; placeholders are not fabrication inputs.");}internal TorlaVo.Core.Design.Contracts.DesignModuleId Block(string key,string name,string kind)=>Module(key,name,kind,_product);internal void Require(string key,string statement,TorlaVo.Core.Design.Contracts.DesignModuleId module){var id=TorlaVo.Core.Design.Contracts.DesignRequirementId.Derive(_packageId,_identityScope,new TorlaVo.Core.Design.Contracts.CreationKey(key));_bindings.Add(TorlaVo.Core.Design.Contracts.IdentityBinding.CreateDerived(id.Value,_scope,new TorlaVo.Core.Design.Contracts.CreationKey(key)));_requirements.Add(new(id,"functional",statement,"user",_source.RelativePath,Status:"draft",Traceability:[_source]));var edge=TorlaVo.Core.Design.Contracts.DesignTraceEdgeId.Derive(_packageId,_scope,new TorlaVo.Core.Design.Contracts.CreationKey("trace-"+key));_bindings.Add(TorlaVo.Core.Design.Contracts.IdentityBinding.CreateDerived(edge.Value,_scope,new TorlaVo.Core.Design.Contracts.CreationKey("trace-"+key)));_edges.Add(new(edge,"requirement-to-design",id.Value,module.Value));}
/// <summary>
/// The question is derived in the same identity scope as requirements, starts with status "open"
/// and cites the intake artifact.
/// </summary>
internal void Question(string key,string statement){var id=TorlaVo.Core.Design.Contracts.DesignAssumptionId.Derive(_packageId,_identityScope,new TorlaVo.Core.Design.Contracts.CreationKey(key));_bindings.Add(TorlaVo.Core.Design.Contracts.IdentityBinding.CreateDerived(id.Value,_scope,new TorlaVo.Core.Design.Contracts.CreationKey(key)));_questions.Add(new(id,"open-question",statement,"Resolve with the user before component selection; record the decision and supporting evidence.",true,Status:"open",Traceability:[_source]));}
/// <summary>
/// The interface id is derived and bound in a scope under its owning module, not the package scope.
/// </summary>
internal void Interface(string key,string name,TorlaVo.Core.Design.Contracts.DesignModuleId owner,string direction,string signalType){var scope=TorlaVo.Core.Design.Contracts.IdentityCreationScope.ForParent(owner.Value);var id=TorlaVo.Core.Design.Contracts.DesignInterfaceId.Derive(_packageId,scope,new TorlaVo.Core.Design.Contracts.CreationKey(key));_bindings.Add(TorlaVo.Core.Design.Contracts.IdentityBinding.CreateDerived(id.Value,scope,new TorlaVo.Core.Design.Contracts.CreationKey(key)));_interfaces.Add(new(id,owner,name,new(direction,signalType,"undecided")));}
/// <summary>
/// Build is single use. It adds placeholder files at fixed paths, and Dictionary.Add throws on a
/// duplicate key, so a second call throws before any root is assembled.
/// </summary>
internal SpecificationSnapshot Build(){
// The undecided outline and stackup are stored as JSON artifacts with null geometry and layers, so
// the physical plan can still reference them.
var outline=Input("outline-undecided","inputs/outline-undecided.json",System.Text.Encoding.UTF8.GetBytes("{\"status\":\"undecided\",\"geometry\":null}"),"physical-definition");
var stackup=Input("stackup-undecided","inputs/stackup-undecided.json",System.Text.Encoding.UTF8.GetBytes("{\"status\":\"undecided\",\"layers\":null}"),"physical-definition");
// The board plan id comes from the fixed key "board-intent" and is registered like the other ids.
var boardIntent=TorlaVo.Core.Design.Contracts.DesignBoardPlanId.Derive(_packageId,_scope,new TorlaVo.Core.Design.Contracts.CreationKey("board-intent"));_bindings.Add(TorlaVo.Core.Design.Contracts.IdentityBinding.CreateDerived(boardIntent.Value,_scope,new TorlaVo.Core.Design.Contracts.CreationKey("board-intent")));
// The root holds the collected lists directly in its sections, with all inputs passed last. An
// element added after this point would not be covered by the hash computed next.
var root=new TorlaVo.Core.Design.Contracts.DesignRevisionRoot("torlavo.design.revision-root","v1",_packageId,1,null,null,
new("torlavo.design.contract","v1",_starter.Id,_starter.Name,"draft","Proposed functional decomposition for discussion. Resolve principal choices before components, schematics or layout.",Requirements:_requirements,OpenQuestions:_questions),
new("torlavo.design.identity-registry","v1",_packageId,_bindings),
new("torlavo.design.logical-graph","v1",_modules,_interfaces),
new("torlavo.design.constraint-set","v1"),
new("torlavo.design.physical-plan","v1",new(boardIntent,outline,stackup)),
new("torlavo.design.trace-graph","v1",Traceability:_edges),_inputs);
// The snapshot receives the root, its computed hash and the raw bytes of every file that Input
// stored.
return SpecificationSnapshot.MaterializeDraft(root,TorlaVo.Core.Design.Serialization.DesignRevisionHasher.Compute(root),_files);}
/// <summary>
/// A module without a parent is scoped to the package, while a child, such as one from Block, is
/// scoped under its parent's id. The parent is stored on the module so the logical graph keeps the
/// hierarchy.
/// </summary>
private TorlaVo.Core.Design.Contracts.DesignModuleId Module(string key,string name,string kind,TorlaVo.Core.Design.Contracts.DesignModuleId? parent=null){var scope=parent is null?_scope:TorlaVo.Core.Design.Contracts.IdentityCreationScope.ForParent(parent.Value.Value);var id=TorlaVo.Core.Design.Contracts.DesignModuleId.Derive(_packageId,scope,new TorlaVo.Core.Design.Contracts.CreationKey(key));_bindings.Add(TorlaVo.Core.Design.Contracts.IdentityBinding.CreateDerived(id.Value,scope,new TorlaVo.Core.Design.Contracts.CreationKey(key)));_modules.Add(new(id,name,kind,parent));return id;}
/// <summary>
/// The bytes are keyed by path with ordinal comparison, so paths that differ only in case are
/// distinct and a repeated path throws. The artifact reference is built from the same path and
/// bytes and is returned, so the constructor can cite the intake as _source.
/// </summary>
private TorlaVo.Core.Design.Artifacts.ArtifactRef Input(string key,string path,byte[] bytes,string kind){_files.Add(path,bytes);var artifact=SpecificationSnapshot.Artifact(path,bytes);var id=TorlaVo.Core.Design.Contracts.DesignAuthoritativeInputId.Derive(_packageId,_scope,new TorlaVo.Core.Design.Contracts.CreationKey(key));_bindings.Add(TorlaVo.Core.Design.Contracts.IdentityBinding.CreateDerived(id.Value,_scope,new TorlaVo.Core.Design.Contracts.CreationKey(key)));_inputs.Add(new(id,kind,"independent-input",artifact));return artifact;}}
