/*
 * Holds the result of choosing components: each part's reference, symbol and footprint library,
 * value and assigned pins, plus the board family, outline dimensions text and notes. Every string
 * and list starts empty rather than null.
 */
namespace TorlaVo.AI.Models.Workflow;

public class ComponentSelectionResult
{
    public List<SelectedComponent> Components { get; set; } = [];
    public string BoardFamily { get; set; } = string.Empty;
    public string OutlineDimensions { get; set; } = string.Empty;
    public List<string> Notes { get; set; } = [];
}

public class SelectedComponent
{
    public string Reference { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SymbolLib { get; set; } = string.Empty;
    public string FootprintLib { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public List<string> AssignedPins { get; set; } = [];
}
