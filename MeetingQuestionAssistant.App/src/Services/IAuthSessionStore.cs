using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.App.Services;

/// <summary>Keeps the signed-in session between runs so a restart can resume it.</summary>
public interface IAuthSessionStore
{
    LocalAuthSession? Load();
    void Save(AuthSession session, BetaEntitlementResult entitlement, DateTimeOffset verifiedAtUtc);
    void Clear();
}
