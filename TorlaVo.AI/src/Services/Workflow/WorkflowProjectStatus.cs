/*
 * Declares activation and location status enums that share None, Ambiguous and Invalid.
 */
namespace TorlaVo.AI.Services.Workflow;

public enum WorkflowProjectActivationStatus
{
    Activated,
    None,
    Ambiguous,
    Invalid
}

public enum WorkflowProjectLocationStatus
{
    Resolved,
    None,
    Ambiguous,
    Invalid
}
