/*
 * Account data passed between the sign-in, entitlement and feedback services. A session pairs a
 * user with a refresh token, and each operation result carries a failure kind or status together
 * with a message for the user.
 */
namespace MeetingQuestionAssistant.Core.Models;

public sealed record AuthUser(string Id, string Email);

public sealed record AuthSession(AuthUser User, string RefreshToken);

public enum AuthenticationFailureKind
{
    None,
    InvalidCredentials,
    AccountAlreadyExists,
    NetworkFailure,
    ServiceUnavailable
}

public sealed record AuthenticationOperationResult(
    AuthSession? Session,
    AuthenticationFailureKind FailureKind,
    string UserMessage,
    bool RequiresEmailConfirmation = false);

/// <summary>The numeric values are stored in the local session file, so they must not change.</summary>
public enum BetaEntitlementStatus
{
    NotVerified = 0,
    ApprovedPending = 1,
    Active = 2,
    Expired = 3,
    NotApproved = 4
}

public sealed record BetaEntitlementResult(BetaEntitlementStatus Status, DateTimeOffset? ExpirationDateUtc, string UserMessage);

public enum FeedbackType
{
    BugReport,
    FeatureRequest,
    GeneralFeedback
}

public sealed record FeedbackSubmission(FeedbackType Type, string Title, string Description);

public sealed record FeedbackSubmissionResult(bool Succeeded, string UserMessage);
