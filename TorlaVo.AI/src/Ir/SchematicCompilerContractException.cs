namespace TorlaVo.AI.Ir;

/// <summary>
/// The schematic engine refused a design or a plan it cannot draw faithfully (a symbol that did
/// not load, a pin that is not on its symbol, a net a sheet cannot carry); the message is the
/// engine's reason.
/// </summary>
public sealed class SchematicCompilerContractException : InvalidOperationException
{
    public SchematicCompilerContractException(string message)
        : base(message)
    {
    }

    public SchematicCompilerContractException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
