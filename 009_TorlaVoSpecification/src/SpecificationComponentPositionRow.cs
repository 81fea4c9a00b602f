/*
 * Holds one part's placement as editable text and turns it into a checked position record. The
 * constructor fills the fields from a saved position, or uses blank X and Y, rotation "0", side
 * "top" and an empty purpose when there is none, and marks the row fixed only when a saved
 * position exists. Every property setter goes through Update into the base Set. Build parses and
 * range-checks through TryCoordinates before constructing and validating the record.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace TorlaVo.Specification;

public sealed class SpecificationComponentPositionRow : SpecificationViewForm
{
    public static IReadOnlyList<string> Sides { get; } = new ReadOnlyCollection<string>(["top", "bottom"]);
    private string _x;
    private string _y;
    private string _rotation;
    private string _side;
    private string _purpose;
    private bool _fixed;
public SpecificationComponentPositionRow(SpecificationPartDefinition definition,SpecificationComponentPosition? saved){Definition=definition;Saved=saved;_fixed=saved is not null;_x=saved is null?"":SpecificationComponentPositionEditor.Format(saved.X);_y=saved is null?"":SpecificationComponentPositionEditor.Format(saved.Y);_rotation=saved is null?"0":SpecificationComponentPositionEditor.Format(saved.Rotation);_side=saved?.Side??"top";_purpose=saved?.Purpose??"";}
    public SpecificationPartDefinition Definition{get;}
    public SpecificationComponentPosition? Saved{get;}
    public string Reference=> Definition.Identity.Reference;
    public string Title=> Reference + " · " + Definition.Identity.Value;
    public string Footprint=> Definition.Identity.Footprint;
    /// <summary>
    /// The warning is chosen only when a saved position exists and Matches rejects it against the
    /// current definition.
    /// </summary>
    public string SourceStatus => Saved is null || SpecificationComponentPositions.Matches(Saved,Definition)
        ? "Position refers to the selected footprint's origin, not its centre or pin 1."
        : "The component or footprint definition changed. Review the footprint datum before keeping this position.";
public bool IsFixed{get=>_fixed;set => Update(ref _fixed,value);}
    public string X{get=>_x;set => Update(ref _x,value);}
    public string Y{get => _y; set => Update(ref _y, value);}
    public string Rotation{get => _rotation; set => Update(ref _rotation, value);}
    public string Side{get => _side; set => Update(ref _side, value);}
    public string Purpose{get => _purpose; set => Update(ref _purpose, value);}
/// <summary>
/// The single &amp; makes all three TryParse calls run, so every out value is assigned before the
/// &amp;&amp; range checks. Thousands separators and exponents are not allowed, so "1,000" fails to
/// parse. For example, X "12.5", Y "-3" and rotation "400" all parse, but the result is false
/// because 400 is above 360.
/// </summary>
public bool TryCoordinates(out decimal x,out decimal y,out decimal rotation)=>decimal.TryParse(X,System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out x)&decimal.TryParse(Y,System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out y)&decimal.TryParse(Rotation,System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out rotation)&&x is>= -10000m and <=10000m&&y is>= -10000m and <=10000m&&rotation is>= -360m and <=360m;
/// <summary>
/// Throws ArgumentException with the reference when parsing or the ranges fail; only then does the
/// record's own Validate run.
/// </summary>
public SpecificationComponentPosition Build(){if(!TryCoordinates(out var x,out var y,out var rotation))throw new ArgumentException(Reference+": enter X and Y in millimetres and a rotation in degrees, using a decimal point.");var position=new SpecificationComponentPosition(Definition.Identity.PartId,Reference,Footprint,Definition.DefinitionHash,Definition.FootprintArtifact,x,y,rotation,Side,Purpose);position.Validate();return position;}
/// <summary>
/// CallerMemberName passes the calling property's name, such as "X" from the X setter.
/// </summary>
private void Update<T>(ref T field,T value,[CallerMemberName] string? name=null)=>Set(ref field,value,name);
    public override string ToString()=>Title;}
