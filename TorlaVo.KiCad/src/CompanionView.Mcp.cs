using Avalonia.Controls;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>
    /// Starts or stops the companion's MCP server and saves the choice. A new server gets a new
    /// token; stopping it revokes the token. The switch always ends showing whether a server runs.
    /// </summary>
    private async Task SetMcpEnabledAsync(bool enabled)
    {
        _mcpTransition = true;
        try
        {
            if (enabled && _mcp is null) _mcp = await CompanionMcpHost.StartAsync(_tools, _closing.Token);
            else if (!enabled && _mcp is { } running) { _mcp = null; await running.DisposeAsync(); }
            _settings().McpEnabled = enabled;
            _saveSettings();
        }
        finally
        {
            _mcpEnabled.IsChecked = _mcp is not null;
            if (_copyMcp is not null) _copyMcp.IsEnabled = _mcp is not null;
            _mcpStatus.Text = _mcp is null ? "MCP is off." : "MCP is on at " + _mcp.Endpoint + ". Copy the connection details for your client.";
            _mcpTransition = false;
        }
    }
}
