namespace TorlaVo.Core.Design.Contracts;

/// <summary>Why a design contract operation was refused.</summary>
public enum DesignContractError
{
    /// <summary>The input breaks a rule of the contract.</summary>
    Invalid,

    /// <summary>The input disagrees with the current design state.</summary>
    Conflict,

    /// <summary>A referenced object does not exist.</summary>
    NotFound
}

/// <summary>Refusal of a design contract operation, carrying its <see cref="DesignContractError"/>.</summary>
public sealed class DesignContractException : Exception
{
    public DesignContractException(DesignContractError error, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Error = error;
    }

    public DesignContractError Error { get; }
}
