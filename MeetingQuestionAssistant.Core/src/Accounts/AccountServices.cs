/*
 * Service contracts for signing in or signing up with email and password, checking a session's
 * beta entitlement, and submitting feedback. Entitlement checks and feedback both require an
 * existing AuthSession.
 */
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Abstractions;

/// <summary>Email and password accounts; service and network failures come back as a FailureKind.</summary>
public interface IAuthenticationService
{
    Task<AuthenticationOperationResult> SignInAsync(string email, string password, CancellationToken cancellationToken = default);

    Task<AuthenticationOperationResult> SignUpAsync(string email, string password, CancellationToken cancellationToken = default);
}

public interface IBetaEntitlementService
{
    Task<BetaEntitlementResult> CheckAsync(AuthSession session, CancellationToken cancellationToken = default);
}

public interface IFeedbackSubmissionService
{
    Task<FeedbackSubmissionResult> SubmitAsync(AuthSession session, FeedbackSubmission submission, CancellationToken cancellationToken = default);
}
