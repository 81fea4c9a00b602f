/*
 * Builds a drop-down of per-layer checkboxes that show and toggle PCB layer visibility on a
 * DesignReviewControl. Toggles normally apply at once. On heavy boards they are buffered while the
 * flyout is open and applied in one batch when it closes, but only if the viewer still shows the
 * snapshot it had when the flyout opened. Each time the flyout opens, every checkbox is reloaded
 * from the viewer.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Layers;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

// A PCB-only layer control with no schematic state.
public sealed class PcbLayerSelector : UserControl
{
	private readonly Flyout _flyout;
	/// <summary>
	/// Captured on open and compared by reference on close, so buffered changes are dropped if the
	/// viewer's snapshot was replaced while the flyout was open.
	/// </summary>
	private DesignSnapshot? _editingSnapshot;
	private bool _deferChanges;
	/// <summary>
	/// True while checkboxes are being set from the viewer, so the change handler does not send
	/// those values back.
	/// </summary>
	private bool _synchronizing;
	/// <summary>
	/// Buffered visibility per layer for heavy boards; toggling one layer several times keeps only
	/// its last value.
	/// </summary>
	private readonly Dictionary<LayerId, bool> _pending = [];

	public PcbLayerSelector(DesignReviewControl viewer)
	{
		Name = "PcbLayerSelector";
		var layers = new StackPanel { Spacing = 2 };
		// Copper layers come first (false sorts before true), then layers are ordered by enum
		// value, with BCu ranked as 64 so it follows copper layers whose values are lower.
		foreach (var layer in Enum.GetValues<LayerId>().OrderBy(l => !l.IsCopperLayer()).ThenBy(l => l is LayerId.BCu ? 64 : (int)l))
		{
			var name = LayerNameMap.GetLayerName(layer) ?? layer.ToString();
			var visible = new CheckBox { Name = "Layer" + layer, Content = name, Tag = layer, IsChecked = viewer.IsLayerVisible(layer), HorizontalAlignment = HorizontalAlignment.Stretch };
			AutomationProperties.SetName(visible, name);
			visible.IsCheckedChanged += delegate
			{
				if (_synchronizing) return;
				if (_deferChanges)
				{ _pending[layer] = visible.IsChecked == true; return; }
				viewer.SetLayerVisible(layer, visible.IsChecked == true);
			};
			layers.Children.Add(visible);
		}

		_flyout = new Flyout { Content = new ScrollViewer { Content = layers, Width = 210, MaxHeight = 320, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled } };
		_flyout.Opened += delegate
		{
			_pending.Clear();
			_editingSnapshot = viewer.Snapshot;
			_deferChanges = viewer.IsHeavyBoard;
			_synchronizing = true;
			// Sets checkboxes for layers whose visibility changed outside the flyout, with handler
			// echoes suppressed by the flag above.
			try { foreach (var c in layers.Children.Cast<CheckBox>()) c.IsChecked = viewer.IsLayerVisible((LayerId)c.Tag!); }
			finally { _synchronizing = false; }
		};
		_flyout.Closed += delegate
		{
			// A reference mismatch means another snapshot was loaded, so pending changes are
			// discarded instead of being applied to it.
			if (ReferenceEquals(_editingSnapshot, viewer.Snapshot)) viewer.SetLayersVisible(_pending);
			_pending.Clear(); _deferChanges = false; _editingSnapshot = null;
		};

		Content = new DropDownButton
		{
			Name = "PcbLayersButton",
			Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { UiIcons.Icon(UiIcon.Layers), new TextBlock { Text = "Layers", VerticalAlignment = VerticalAlignment.Center } } },
			Flyout = _flyout,
			MinHeight = 34,
			Margin = new Thickness(4, 0),
			[AutomationProperties.NameProperty] = "Visible PCB layers",
			[ToolTip.TipProperty] = "Visible PCB layers"
		};
	}

	public void SetBoardMode(bool board)
	{
		// Leaving board mode hides any open flyout before the control itself is hidden.
		if (!board) _flyout.Hide();
		IsVisible = board;
	}
}
