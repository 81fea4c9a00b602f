/*
 * Loads a stored attachment and opens it in its own window, or checks that a reference names one
 * single root-sheet symbol. Attachments with image bytes show as a scaled image, and any others
 * show as read-only wrapped text. Both helpers await loads bound to the view's closing token.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TorlaVo.AI;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorlaVo.Core;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Engineering;
using Avalonia.Controls.ApplicationLifetimes;
using System.IO.Compression;
using System.Text.Json;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView : UserControl, IAsyncDisposable {
    private async Task AttachInspectAsync(CompanionAttachment attachment) {
        CompanionAttachmentContent content = await _attachments.LoadAsync(attachment.TaskId, attachment.Id, _closing.Token);
        // The load may finish while the view is closing, so no window is created then.
        if (_closing.IsCancellationRequested) return;
        Bitmap? bitmap = null;
        // Image bytes win over text, and the text box is used only when no bitmap was built.
        if (content.ImageBytes != null) {
            using var stream = new MemoryStream(content.ImageBytes);
            bitmap = new Bitmap(stream);
        }
        Window window = new() {
            Title = attachment.Name,
            Width = 760,
            Height = 620,
            MinWidth = 340,
            MinHeight = 260,
            Content = bitmap == null ? new TextBox {
                Text = content.Text,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12)
            } : new Image {
                Source = bitmap,
                Stretch = Avalonia.Media.Stretch.Uniform,
                Margin = new Thickness(12)
            }
        };
        // The window owns the bitmap and frees it on close, and the null check covers text-only
        // attachments.
        window.Closed += (_, _) => bitmap?.Dispose();
        if (TopLevel.GetTopLevel(this) is Window owner) {
            window.Show(owner);
        } else {
            window.Show();
        }
    }

    private async Task ValidateTargetAsync(string reference, Guid taskId) {
        CompanionTaskRecord task = await _tasks.GetAsync(taskId, _closing.Token);
        DesignNavigationIndex navigation = await GetNavigationAsync(task, true);
        // The root sheet has no parent key, and if none exists, symbols stays null and the check
        // below throws.
        DesignSheet? root = navigation.Sheets.FirstOrDefault(sheet => sheet.ParentKey == null);
        DesignComponent[] components = navigation.FindComponents(reference)
            .Where(component => component.SheetKey == root?.Key)
            .ToArray();
        TorlaVo.Core.Model.Schematic.SchSymbol[]? symbols = root?.Snapshot?.Schematic?.Symbols
            .Where(symbol => string.Equals(symbol.DisplayFieldValue(TorlaVo.Core.Model.Schematic.SchSymbol.ReferenceField, ""), reference, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Example: "r1" matching two root components, or one component whose item id differs from
        // the symbol's id, fails, since both lookups must agree on a single item.
        if (components.Length != 1 || symbols?.Length != 1 || components[0].ItemId != symbols[0].Id) {
            throw new PluginException("The reference must identify the same single root symbol in its saved field and sheet annotation. Use KiCad for per-instance or multi-unit field changes.");
        }
    }
}
