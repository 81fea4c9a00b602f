namespace TorlaVo.AI.Services;

/// <summary>A progress message the routing hub pushes to the clients that joined a job.</summary>
public sealed class RoutingJobProgressClientDto
{
    public Guid JobId { get; set; }
    public string Status { get; set; } = string.Empty;
    public double Progress { get; set; }
    public string? Message { get; set; }
}
