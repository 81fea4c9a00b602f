namespace TorlaVo.Core.Model.Layers;

/// <summary>
/// A row of the board's layers table: KiCad ordinal, canonical layer, user name and type
/// ("signal", "power", "mixed", "jumper", "user").
/// </summary>
public sealed class LayerDescriptor
{
    public LayerId Id { get; }
    public string Name { get; set; }
    public int Ordinal { get; set; }
    public string LayerType { get; set; } = "user";
    public bool IsEnabled { get; set; } = true;
    public bool IsVisible { get; set; } = true;

    public LayerDescriptor(LayerId id, string name)
    {
        Id = id;
        Name = name;
    }
}
