using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Stubs;

/// <summary>
/// STAND-IN for the hosted beta-access (licence) check, which can't be had here. It refuses every
/// account: no key, setting or date makes it grant access.
/// </summary>
public sealed class RefusingBetaEntitlementService : IBetaEntitlementService
{
    public Task<BetaEntitlementResult> CheckAsync(AuthSession session, CancellationToken cancellationToken = default) =>
        Task.FromResult(new BetaEntitlementResult(
            BetaEntitlementStatus.NotApproved,
            null,
            "Beta access is not currently available."));
}
