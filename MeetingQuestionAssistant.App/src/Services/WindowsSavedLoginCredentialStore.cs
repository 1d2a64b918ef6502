/*
 * Saves one email and password pair as a JSON string under a single fixed credential name in the
 * runtime store, which encrypts it on disk, and reads it back as a record. The volatile class
 * keeps the pair in a field instead.
 */
using System.Text.Json;

namespace MeetingQuestionAssistant.App.Services;

/// <summary>
/// Saved account login credentials.
/// </summary>
public sealed record SavedLoginCredentials(string Email, string Password);

/// <summary>Saved-login store backed by the runtime credential store.</summary>
public sealed class WindowsSavedLoginCredentialStore : ISavedLoginCredentialStore
{
    private const string CredentialName = "saved-login-credentials";
    private readonly IRuntimeConfigurationStore _runtimeConfigurationStore;

    public WindowsSavedLoginCredentialStore(IRuntimeConfigurationStore runtimeConfigurationStore)
    {
        _runtimeConfigurationStore = runtimeConfigurationStore;
    }

    public SavedLoginCredentials? Load()
    {
        // Any failure, including a missing, malformed or undecryptable credential, or an empty
        // email or password, yields null, so callers treat all of these as no saved login.
        try
        {
            var json = _runtimeConfigurationStore.LoadCredential(CredentialName);
            if (string.IsNullOrWhiteSpace(json)) return null;
            var credentials = JsonSerializer.Deserialize<SavedLoginCredentials>(json);
            return credentials is { Email.Length: > 0, Password.Length: > 0 } ? credentials : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Save(string email, string password)
    {
        // The email is trimmed but the password is kept exactly as typed; whitespace-only values
        // of either are refused.
        if (string.IsNullOrWhiteSpace(email)) throw new ArgumentException("An email is required.", nameof(email));
        if (string.IsNullOrWhiteSpace(password)) throw new ArgumentException("A password is required.", nameof(password));
        var json = JsonSerializer.Serialize(new SavedLoginCredentials(email.Trim(), password));
        _runtimeConfigurationStore.SaveCredential(CredentialName, json);
    }
}

/// <summary>In-memory saved-login store.</summary>
internal sealed class VolatileSavedLoginCredentialStore : ISavedLoginCredentialStore
{
    private SavedLoginCredentials? _credentials;

    public SavedLoginCredentials? Load() => _credentials;

    /// <summary>
    /// Stores the values without checks or trimming.
    /// </summary>
    public void Save(string email, string password) => _credentials = new SavedLoginCredentials(email, password);
}
