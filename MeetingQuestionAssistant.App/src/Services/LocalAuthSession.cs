/*
 * Holds a user's identity, refresh token, last verification time and cached entitlement status
 * with an optional expiry as one immutable value.
 */
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.App.Services;

public sealed record LocalAuthSession(
    string UserId,
    string Email,
    string RefreshToken,
    DateTimeOffset LastVerifiedAtUtc,
    BetaEntitlementStatus CachedEntitlementStatus,
    DateTimeOffset? CachedEntitlementExpirationUtc);
