/*
 * Registers one instance of each circuit block in a dictionary keyed by its Id. The dictionary is
 * built once, when the class is first used, and is shared by every caller.
 */
namespace TorlaVo.AI.Ir.Blocks;

public static class CircuitBlockLibrary
{
    private static readonly Dictionary<string, ICircuitBlock> _blocks = CreateAll();

    public static IReadOnlyDictionary<string, ICircuitBlock> All => _blocks;

    /// <summary>
    /// Throws KeyNotFoundException for an unknown id, and keys compare case-sensitively.
    /// </summary>
    public static ICircuitBlock Get(string id) => _blocks[id];

    private static Dictionary<string, ICircuitBlock> CreateAll()
    {
        ICircuitBlock[] blocks =
        {
            new LedGpioBlock(),
            new ButtonGpioBlock(),
            new I2cHeaderWithPullupsBlock(),
            new BuzzerDriverBlock(),
            new RelayDriverBlock(),
            new Rs485Block(),
            new Ldo3V3From5VBlock(),
            new PowerTestPointsBlock(),
            new UsbCConnectorBlock(),
            new I2cSensorBlock(),
            new Stm32F103McuBlock(),
        };
        var map = new Dictionary<string, ICircuitBlock>();
        // If two blocks had the same Id, the later one in the array would replace the earlier one.
        foreach (var b in blocks) map[b.Id] = b;
        return map;
    }
}
