namespace TorlaVo.AI.Models.Workflow
{
    /// <summary>
    /// The pins the allocator handed out (pin name to "component (function)", or a reservation)
    /// and the requests it could not satisfy.
    /// </summary>
    public class PinAllocationResult
    {
        public Dictionary<string, string> Allocations { get; set; } = new();
        public List<string> UnresolvedConflicts { get; set; } = new();
    }
}
