/*
 * Holds one pin row of a net form: fixed id, label, current text and edit flag, plus a Selected
 * flag whose changes go through the base form's Set.
 */
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;
public sealed class SpecificationNetPin:SpecificationViewForm
{
    private bool _selected;
    public SpecificationNetPin(DesignPinId id,string label,string current,bool selected,bool editable)
    {
        _selected=selected;
        Id=id;
        Label=label;
        Current=current;
        CanEdit=editable;
    }
    public DesignPinId Id{get;}
    public string Label{get;}
    public string Current{get;}
    public bool CanEdit{get;}
    public bool Selected{get=>_selected;set=>Set(ref _selected,value);}
}
