namespace MeetingQuestionAssistant.Core.Models;

public sealed record MeetingProfile(
    string Id,
    string Name,
    string Description,
    bool IsActive,
    string Company,
    string Role,
    string JobDescription,
    string SubmittedResumeFileName,
    string SubmittedResumeSourceDescription,
    string AnswerLengthPreference,
    bool IsGuidedProfile)
{
    // The same label the store's SQL builds for notes: "Company — Role", or the name when either is blank.
    public string DisplayName => string.IsNullOrWhiteSpace(Company) || string.IsNullOrWhiteSpace(Role)
        ? Name
        : $"{Company} \u2014 {Role}";
}

public sealed record MeetingProfileUpsert(
    string Id,
    string Company,
    string Role,
    string JobDescription,
    string SubmittedResumeFileName,
    string SubmittedResumeSourceDescription,
    string AnswerLengthPreference,
    bool IsGuidedProfile,
    string Description,
    bool IsActive)
{
    // Callers never pass a name; the stored name is the profile's label, so it follows company and role.
    public string Name => $"{Company.Trim()} \u2014 {Role.Trim()}";
}
