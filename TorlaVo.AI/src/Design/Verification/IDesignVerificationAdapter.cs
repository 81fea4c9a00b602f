/*
 * Contract for a checker, identified by id and version, that turns an input and a policy into a
 * report.
 */
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.AI.Design.Verification;

public interface IDesignVerificationAdapter
{
    string CheckerId { get; }

    string CheckerVersion { get; }

    ValueTask<VerificationReport> VerifyAsync(
        DesignVerificationInput input,
        VerificationPolicyDefinition policy,
        CancellationToken cancellationToken);
}
