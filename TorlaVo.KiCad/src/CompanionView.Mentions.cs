using Avalonia.Controls;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

/// <summary>The "@" mention picker under the prompt and its button in the composer actions.</summary>
public sealed partial class CompanionView
{
    /// <summary>
    /// The picker suggests the selected task's mention catalog; a chosen item joins that task's
    /// draft mentions, sent with the next message.
    /// </summary>
    private Control BuildMentionComposer()
    {
        _mentionPicker = new CompanionMentionPicker(_prompt,
            token => _mentions.GetCatalogAsync(SelectedId(), token),
            item =>
            {
                if (_selected is not { } id || item.TaskId != id) return;
                if (!_mentionDrafts.TryGetValue(id, out var draft)) _mentionDrafts[id] = draft = [];
                if (!draft.Contains(item)) draft.Add(item);
            });
        return _mentionPicker;
    }

    /// <summary>Opens the mention picker for the selected task.</summary>
    private Button BuildMentionButton()
    {
        _mentionButton = UiIcons.Button("Mention a design item", UiIcon.Search, false);
        _mentionButton.Name = "MentionButton";
        _mentionButton.IsEnabled = _selected is not null;
        _mentionButton.Click += (_, _) => _mentionPicker?.Open();
        return _mentionButton;
    }
}
