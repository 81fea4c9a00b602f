/*
 * Builds the companion panel's MCP clipboard export, its settings-save hook and the review-changes
 * toggle, and declares the private records it uses for approvals, review fixes and task rows.
 * TaskActivity ties a running task to the owner's activity map until it is disposed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using TorlaVo.KiCad.AI;
using Avalonia.Markup.Xaml.Styling;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using System.Text.Json;
using System.Collections.Concurrent;
namespace TorlaVo.KiCad
{
    public sealed partial class CompanionView : UserControl, IAsyncDisposable
    {
        private async System.Threading.Tasks.Task CopyMcpConnectionAsync()
        {
            // Both guards throw PluginException, so nothing reaches the clipboard unless an
            // endpoint and a clipboard both exist.
            if (_mcp?.Endpoint is null)
                throw new PluginException("Enable MCP first.");
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
                throw new PluginException("Clipboard unavailable.");
            // Serializes an indented object shaped as {"url": endpoint, "headers":
            // {"Authorization": "Bearer " + token}}.
            await clipboard.SetTextAsync(System.Text.Json.JsonSerializer.Serialize(new
            {
                url = _mcp.Endpoint,
                headers = new { Authorization = $"Bearer {_mcp.AccessToken}" }
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented=true }));
            _status("MCP connection details copied. This token grants access to local companion tasks; keep it private.");
        }
        private void SaveSetting()
        {
            _saveSettings?.Invoke();
        }
        private void ChangesButtonClick(object? _, RoutedEventArgs __)
        {
            // If the changes view is open, a click closes it, re-lays out the workspace and
            // redraws checklist graphics for the selected id, passing null as the second argument;
            // otherwise it opens the view.
            if (_reviewChangesOpen) { _reviewChangesOpen = false; _refreshWorkspaceLayout?.Invoke(); if (_selected is { } id) SafeAsync(() => RefreshChecklistGraphicsAsync(id, null)); }
            else ShowChangesView();
        }
        private sealed record PendingChangeApproval(CompanionProposal Proposal, int Connection, long Sequence)
        {
            /// <summary>
            /// Record equality compares every instance field, so setting Reviewed changes whether
            /// two approvals compare equal.
            /// </summary>
            public bool Reviewed { get; set; }
        }
        private sealed record ExpiredChangeApproval(
            Guid TaskId, Guid ProposalId, string Explanation, int Connection, long AccessRevision);
        private sealed record PreparedReviewFix(
            string Message, string Title, CompanionTaskRecord Review,
            ChecklistDefinition Definition, ChecklistRunReport Report);
        private sealed record TaskRow(CompanionTaskRecord Task, TextBlock Activity, ProgressBar Progress, Button Remove);
        private sealed class TaskActivity(CompanionView owner, Guid taskId, string description, bool isAi) : IDisposable
        {
            public string Description { get; set; } = description;
            public bool IsAi { get; } = isAi;
            /// <summary>
            /// Captured once in UTC when the activity is constructed.
            /// </summary>
            public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;
            public void Dispose()
            {
                if (owner._activities.TryGetValue(taskId, out var activities))
                {
                    activities.Remove(this);
                    // Drops the task's entry once its last activity is gone, so the map keeps no
                    // empty lists.
                    if (activities.Count == 0) owner._activities.Remove(taskId);
                }
                owner.RefreshTaskActivities();
            }
        }
    }
}
