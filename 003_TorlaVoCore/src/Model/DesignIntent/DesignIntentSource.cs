namespace TorlaVo.Core.Model.DesignIntent;

/// <summary>
/// Which layer of the analysis produced this proposal.
/// </summary>
public enum DesignIntentSource { Heuristic, Llm, HeuristicAndLlm, HumanConfirmed }
