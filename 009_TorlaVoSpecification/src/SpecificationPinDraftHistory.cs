/*
 * Presents one retained draft use for reading: the draft and its explored documents, a title
 * counting the used pins with provider and model, and the selected physical pin numbers.
 */
namespace TorlaVo.Specification;

public sealed class SpecificationPinDraftHistory
{
	private SpecificationPinDraftUse _use;

	public SpecificationPinDraftHistory(SpecificationPinDraftUse use) {
		_use = use;
		Draft = _use.Draft;
		Documents = _use.Draft.Documents;
	}
	public SpecificationPinCapabilityDraft Draft { get; }
	public SpecificationDocumentExploration Documents { get; }

	public string Title => _use.Pins.Count + " pin suggestion(s) used · "
		+ Draft.Response.Provider + " / " + Draft.Response.Model;
	public string SelectedPins => "Selected physical pins: " + string.Join(", ",
		_use.Pins.Select(id => Draft.Input.Pins.Single(pin => pin.PinId == id).Number));
	public string Status => "Original AI interpretation for " + Draft.Input.Device
		+ ". The saved table may include later user edits; this record does not qualify the device.";
}
