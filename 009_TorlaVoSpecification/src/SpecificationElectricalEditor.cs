/*
 * Collects the electrical choices for a connection review: one part editor per reviewed part and
 * one net editor per distinct net name. Together they form a single intent that is checked against
 * the snapshot and the review. Any change in a part or net editor runs ContentChanged, which
 * clears the reviewed flag and any reported acceptance problem, so accepting always needs a fresh
 * review. Problem and Status rebuild and validate the whole intent on every read. Build repeats
 * that check and refuses to run until Reviewed is set.
 */
using System.ComponentModel;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

public sealed class SpecificationElectricalEditor : SpecificationViewForm
{
    SpecificationElectricalPartEditor _selectedPart;
    bool _reviewed;
    /// <summary>
    /// Set only by ReportAcceptanceProblem; Problem returns it ahead of validation until the next
    /// content change clears it.
    /// </summary>
    string _acceptanceProblem;

    public SpecificationElectricalEditor(SpecificationSnapshot snapshot, SpecificationConnectionReview review)
    {
        Snapshot = snapshot;
        Review = review;
        // The review's structure is checked before any editor is built from its parts and
        // connections.
        review.ValidateStructure();
        var sources = SpecificationPinVoltageEditor.ResolveSources(snapshot);
        Parts = review.Parts.Select(part => new SpecificationElectricalPartEditor(
            part, snapshot.Root.LogicalDesignGraph.Modules, review, snapshot, sources)).ToArray();
        // An empty review is rejected here, so SelectedPart can always start at Parts[0].
        if (Parts.Count == 0) throw new ArgumentException("Prepare at least one part first.");
        var existingSignals = SpecificationNetView.Read(snapshot);
        // Nets are keyed by ordinal net name, and each net editor gets its endpoints as
        // Reference.Number strings, so pin 3 of U2 becomes "U2.3".
        Nets = review.Connections.Select(pin => pin.Net).Distinct(StringComparer.Ordinal).Select(name =>
            new SpecificationElectricalNetEditor(name, existingSignals,
                review.Connections.Where(pin => pin.Net == name).Select(pin => pin.Reference + "." + pin.Number).ToArray()))
            .ToArray();
        _selectedPart = Parts[0];
        // Subscribing to every part and net editor is what routes any edit, including pin edits
        // re-raised as Pins changes, into ContentChanged.
        foreach (SpecificationViewForm form in Parts.Cast<SpecificationViewForm>().Concat(Nets)) form.PropertyChanged += ContentChanged;
    }
    public SpecificationSnapshot Snapshot { get; }
    public SpecificationConnectionReview Review { get; }
    public IReadOnlyList<SpecificationElectricalPartEditor> Parts { get; }
    public string ExistingReferences => string.Join(", ", SpecificationElectricalReader.Read(Snapshot)
        .SelectMany(receipt => receipt.Parts).Select(part => part.Reference).Order(StringComparer.Ordinal));
    public string ReferenceStatus
    {
        get
        {
            try
            {
                SpecificationCircuitReferenceAssignment.Validate(Snapshot,
                    Parts.Select(part => part.Build()).ToArray());
                return "Each new part has its own board reference. Original proposal names stay with their source.";
            }
            catch (ArgumentException exception) { return exception.Message; }
        }
    }
    public IReadOnlyList<SpecificationElectricalNetEditor> Nets { get; }
    public SpecificationElectricalPartEditor SelectedPart
    {
        get => _selectedPart;
        // Values not in Parts, including null, are ignored and leave the selection unchanged.
        set { if (Parts.Contains(value)) Set(ref _selectedPart, value); }
    }
    public bool Reviewed
    {
        get => _reviewed;
        set { Set(ref _reviewed, value); Changed(nameof(CanAccept)); }
    }
    public bool CanAccept => Reviewed && Problem == null;
    public string Status => Problem ?? "Every proposed part, pin and declared net has explicit choices. Review them before acceptance.";
    public string Problem
    {
        get
        {
            if (_acceptanceProblem != null) return _acceptanceProblem;
            // Validation runs against a freshly built intent on each read, so Status and CanAccept
            // reflect the current edits.
            try { Definition().Validate(Snapshot, Review); return null; }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or InvalidDataException)
            { return exception.Message; }
        }
    }

    public SpecificationElectricalIntent Build()
    {
        if (!Reviewed) throw new InvalidOperationException("Review the part policies and electrical choices before accepting them.");
        var intent = Definition(); intent.Validate(Snapshot, Review); return intent;
    }

    public void ReportAcceptanceProblem(string problem)
    { _acceptanceProblem = problem; _reviewed = false; Changed(nameof(Reviewed)); Changed(nameof(Status)); Changed(nameof(CanAccept)); }

    public void SuggestUnusedReferences()
    {
        // Preserve existing references exactly when they are free. Only an occupied
        // reference receives the next clean reference for its circuit family.
        var existing = SpecificationElectricalReader.Read(Snapshot)
            .SelectMany(receipt => receipt.Parts).Select(part => part.Reference)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var occupied = existing.Concat(Parts.Select(part => part.BoardReference))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var changed = new List<(SpecificationElectricalPartEditor Part, string Reference)>();
        foreach (var part in Parts)
        {
            var reference = part.BoardReference;
            // A reference is replaced if it already exists in the snapshot or if an earlier part
            // already claimed it. For example, two parts both on U1 with no U1 in the snapshot:
            // the first keeps U1 and the second is given a new reference.
            if (existing.Contains(reference) || !reserved.Add(reference))
            {
                // occupied holds the snapshot references plus every part's current board
                // reference, so the suggestion avoids both. Adding the result keeps later
                // suggestions from reusing it.
                reference = SpecificationCircuitReferenceAssignment.Next(reference, occupied);
                occupied.Add(reference);
                reserved.Add(reference);
                changed.Add((part, reference));
            }
        }
        // New references are written only after all of them are chosen, so the loop reads each
        // part's board reference as it was before this call.
        foreach (var (part, reference) in changed)
        {
            part.BoardReference = reference;
            // A rationale the user has already typed is kept; a default is filled in only when it
            // is blank.
            if (string.IsNullOrWhiteSpace(part.ReferenceRationale))
                part.ReferenceRationale = "Use an unused board reference while retaining the original circuit proposal.";
        }
    }

    public void ApplyNet(SpecificationElectricalNetEditor net)
    {
        if (!Nets.Contains(net)) throw new ArgumentException("Select a declared net.");
        // Kinds that are not listed pass through unchanged, while "mixed" maps to an empty type,
        // which the check below always rejects.
        string type = net.Kind switch
        {
            "signal" or "bus-member" => "digital",
            "differential-member" => "differential",
            "mixed" => "",
            _ => net.Kind
        };
        if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(net.ElectricalDomain))
            throw new ArgumentException("Choose a net kind and domain before applying it to connected pins.");
        foreach (var endpoint in Review.Connections.Where(pin => pin.Net == net.Name))
        {
            // Endpoints are matched on each part's source Reference, not its BoardReference, and
            // Single throws if no editor or more than one editor matches.
            var pin = Parts.Single(part => part.Reference == endpoint.Reference).Pins.Single(pin => pin.Number == endpoint.Number);
            // A pin whose input tie is held keeps its signal type, but it still takes the net's
            // domain.
            if (!pin.InputTie.IsHeld) pin.SignalType = type;
            pin.ElectricalDomain = net.ElectricalDomain;
        }
    }

    SpecificationElectricalIntent Definition() => new(Parts.Select(part => part.Build()).ToArray(), Nets.Select(net => net.Build()).ToArray());

    void ContentChanged(object sender, PropertyChangedEventArgs args)
    {
        // Any correction makes the prior acceptance inert. The next review and
        // accept action validates the exact electrical content being written.
        _acceptanceProblem = null;
        _reviewed = false;
        Changed(nameof(Reviewed)); Changed(nameof(Status)); Changed(nameof(CanAccept));
        // ReferenceStatus is raised as well because a part edit may change the board references it
        // validates.
        Changed(nameof(ReferenceStatus));
    }
}
