using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

// The builders' pieces read their state under more than one name; each name below reads the one
// field its declaring piece holds.
public sealed partial class SpecificationEdit
{
    private sealed partial class ElectricalEditBuilder
    {
        private SpecificationSnapshot iow { get => snapshot; init => snapshot = value; }
        private SpecificationCircuitRecord iox { get => record; init => record = value; }
        private SpecificationElectricalIntent ioy { get => intent; init => intent = value; }
        private SpecificationCircuitAssets ioz { get => assets; init => assets = value; }
        private string ipa { get => changeKey; init => changeKey = value; }
    }

    private sealed partial class IntakeEditBuilder
    {
        private SpecificationSnapshot iph => _snapshot;
        private SpecificationIntakeReview ipi => _review;
        private IEnumerable<StableDesignId> _intakeInitialKeys => _snapshot.Root.IdentityRegistry.ActiveBindings.Select(binding => binding.Id);
        private IEnumerable<DesignAuthoritativeInputId> _inputKeys => _inputs.Select(input => input.Id);
    }

    private sealed partial class PartReplacementBuilder
    {
        private SpecificationSnapshot Snapshot => _snapshot;
        private SpecificationSnapshot ipj => _snapshot;
        private SpecificationPartReplacement Plan => _request;
        private SpecificationCircuitAssets Assets => _assets;
        private string Request => _editKey;
        private string ipm => _editKey;
    }
}
