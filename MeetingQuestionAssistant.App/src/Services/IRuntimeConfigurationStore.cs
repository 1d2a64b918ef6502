/*
 * Keeps the app's runtime settings as one JSON file and each named secret as its own file under a
 * shared root folder. The Windows store writes settings as plain JSON and encrypts secrets with
 * Windows DPAPI for the current user. The volatile store offers the same contract held only in
 * memory. Callers Load the whole record, change it and Save it back, while secrets go through the
 * separate credential methods and stay out of the settings file.
 */
namespace MeetingQuestionAssistant.App.Services;

/// <summary>Per-user settings plus named secrets kept apart from them.</summary>
public interface IRuntimeConfigurationStore
{
    RuntimeConfiguration Load();
    void Save(RuntimeConfiguration configuration);
    bool HasCredential(string name);
    string? LoadCredential(string name);
    void SaveCredential(string name, string value);
    void RemoveCredential(string name);
}

public sealed record RuntimeConfiguration(
    string SpeechRegion,
    string SpeechEndpoint,
    string SpeechLanguage,
    string OpenAiModel,
    string? MeetingAudioEndpointId,
    bool MeetingAudioUsesSystemDefault,
    string? MicrophoneEndpointId,
    bool MicrophoneUsesSystemDefault,
    SessionWindowPreferences? SessionWindowPreferences = null,
    string? QuestionAnalysisModel = null,
    bool LiveSessionPrivacyEnabled = true,
    bool ShowDeveloperDiagnostics = false,
    bool SaveMeetingHistory = true,
    string? LastSelectedInterviewProfileId = null,
    bool MeaningBasedPreparedAnswerMatchingEnabled = true);

public sealed record SessionWindowPreferences(
    double? Width,
    double? Height,
    double? Left,
    double? Top,
    double Opacity,
    double AnswerTextSize,
    bool AlwaysOnTop);

public sealed class WindowsRuntimeConfigurationStore : IRuntimeConfigurationStore
{
    /// <summary>
    /// Extra entropy passed to every Protect and Unprotect call; changing it would leave existing
    /// credential files undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("HelperBot.Phase13.RuntimeConfiguration.v1");
    private readonly string _settingsPath;
    private readonly string _credentialDirectory;

    /// <summary>
    /// With no root given, files go under LocalApplicationData in a "Helper Bot" folder:
    /// runtime-settings.json plus a credentials subfolder, created only when something is saved.
    /// </summary>
    public WindowsRuntimeConfigurationStore(string? rootPath = null)
    {
        var root = rootPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Helper Bot");
        _settingsPath = Path.Combine(root, "runtime-settings.json");
        _credentialDirectory = Path.Combine(root, "credentials");
    }

    /// <summary>
    /// Falls back to Defaults() when the file is missing, holds the JSON literal null, or is not
    /// valid JSON; other I/O errors, such as a locked file, still throw.
    /// </summary>
    public RuntimeConfiguration Load()
    {
        try
        {
            if (!File.Exists(_settingsPath)) return Defaults();
            return System.Text.Json.JsonSerializer.Deserialize<RuntimeConfiguration>(File.ReadAllText(_settingsPath)) ?? Defaults();
        }
        catch (System.Text.Json.JsonException)
        {
            return Defaults();
        }
    }

    /// <summary>
    /// Creates the folder first because WriteAllText fails when it is missing, then replaces the
    /// whole file with the serialized record.
    /// </summary>
    public void Save(RuntimeConfiguration configuration)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        File.WriteAllText(_settingsPath, System.Text.Json.JsonSerializer.Serialize(configuration));
    }

    public bool HasCredential(string name) => File.Exists(CredentialPath(name));

    /// <summary>
    /// Returns null when no file exists; otherwise decrypts with the same entropy and user scope as
    /// SaveCredential, so a file written by another Windows user or altered on disk makes Unprotect
    /// throw.
    /// </summary>
    public string? LoadCredential(string name)
    {
        var path = CredentialPath(name);
        if (!File.Exists(path)) return null;
        var encrypted = File.ReadAllBytes(path);
        var plain = System.Security.Cryptography.ProtectedData.Unprotect(
            encrypted,
            Entropy,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return System.Text.Encoding.UTF8.GetString(plain);
    }

    public void SaveCredential(string name, string value)
    {
        // Blank values are refused and surrounding whitespace is trimmed, so a pasted key ending
        // in a newline is stored without it.
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A credential value is required.", nameof(value));
        Directory.CreateDirectory(_credentialDirectory);
        var plain = System.Text.Encoding.UTF8.GetBytes(value.Trim());
        var encrypted = System.Security.Cryptography.ProtectedData.Protect(
            plain,
            Entropy,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllBytes(CredentialPath(name), encrypted);
    }

    public void RemoveCredential(string name)
    {
        var path = CredentialPath(name);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Each secret is one file named after it, e.g. saved-login-credentials becomes
    /// credentials/saved-login-credentials.bin.
    /// </summary>
    private string CredentialPath(string name) => Path.Combine(_credentialDirectory, name + ".bin");

    private static RuntimeConfiguration Defaults() => new(
        SpeechRegion: "",
        SpeechEndpoint: "",
        SpeechLanguage: "en-US",
        OpenAiModel: "gpt-4.1-mini",
        MeetingAudioEndpointId: null,
        MeetingAudioUsesSystemDefault: true,
        MicrophoneEndpointId: null,
        MicrophoneUsesSystemDefault: true);
}

/// <summary>
/// Keeps settings and secrets in fields only, so they last only as long as the instance; it starts
/// from the same values as Defaults() and stores secrets as given, without trimming or the blank
/// check.
/// </summary>
internal sealed class VolatileRuntimeConfigurationStore : IRuntimeConfigurationStore
{
    private RuntimeConfiguration _configuration = new(
        SpeechRegion: "",
        SpeechEndpoint: "",
        SpeechLanguage: "en-US",
        OpenAiModel: "gpt-4.1-mini",
        MeetingAudioEndpointId: null,
        MeetingAudioUsesSystemDefault: true,
        MicrophoneEndpointId: null,
        MicrophoneUsesSystemDefault: true);
    private readonly Dictionary<string, string> _credentials = [];

    public RuntimeConfiguration Load() => _configuration;
    public void Save(RuntimeConfiguration configuration) => _configuration = configuration;
    public bool HasCredential(string name) => _credentials.ContainsKey(name);
    public string? LoadCredential(string name) => _credentials.TryGetValue(name, out var value) ? value : null;
    public void SaveCredential(string name, string value) => _credentials[name] = value;
    public void RemoveCredential(string name) => _credentials.Remove(name);
}
