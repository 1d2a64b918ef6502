namespace MeetingQuestionAssistant.App.Services;

/// <summary>The login the user chose to remember, for prefilling the sign-in form.</summary>
public interface ISavedLoginCredentialStore
{
    SavedLoginCredentials? Load();
    void Save(string email, string password);
}
