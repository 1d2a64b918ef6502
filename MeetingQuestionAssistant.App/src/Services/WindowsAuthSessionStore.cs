/*
 * Keeps a signed-in session between runs by splitting it in two. The refresh token goes to the
 * runtime configuration store as a named credential. User ID, email, verification time and cached
 * entitlement go to a JSON file under local application data. Load needs both parts and returns
 * null otherwise. VolatileAuthSessionStore offers the same contract in memory only.
 */
using MeetingQuestionAssistant.Core.Models;
using System.Text.Json;

namespace MeetingQuestionAssistant.App.Services;

public sealed class WindowsAuthSessionStore : IAuthSessionStore
{
    /// <summary>
    /// Key of the credential entry; Load, Save and Clear all use it.
    /// </summary>
    private const string RefreshTokenName = "supabase-refresh-token";
    private readonly IRuntimeConfigurationStore _runtimeConfigurationStore;
    private readonly string _metadataPath;

    public WindowsAuthSessionStore(IRuntimeConfigurationStore runtimeConfigurationStore, string? rootPath = null)
    {
        _runtimeConfigurationStore = runtimeConfigurationStore;
        // Without a rootPath, the per-user local application data folder is used.
        var root = rootPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Helper Bot");
        _metadataPath = Path.Combine(root, "auth-session.json");
    }

    public LocalAuthSession? Load()
    {
        try
        {
            if (!File.Exists(_metadataPath))
            {
                return null;
            }

            var metadata = JsonSerializer.Deserialize<AuthSessionMetadata>(File.ReadAllText(_metadataPath));
            var refreshToken = _runtimeConfigurationStore.LoadCredential(RefreshTokenName);
            // Metadata without a stored token, or a file that deserializes to null, counts as no
            // session.
            return metadata is null || string.IsNullOrWhiteSpace(refreshToken)
                ? null
                : new LocalAuthSession(
                    metadata.UserId,
                    metadata.Email,
                    refreshToken,
                    metadata.LastVerifiedAtUtc,
                    metadata.CachedEntitlementStatus,
                    metadata.CachedEntitlementExpirationUtc);
        }
        catch (Exception)
        {
            // Any read, parse or credential failure is reported as no saved session instead of
            // reaching the caller.
            return null;
        }
    }

    public void Save(AuthSession session, BetaEntitlementResult entitlement, DateTimeOffset verifiedAtUtc)
    {
        // Checked before any write, so an unusable session leaves the stored one untouched.
        if (string.IsNullOrWhiteSpace(session.RefreshToken))
        {
            throw new InvalidOperationException("A refresh token is required for session persistence.");
        }

        _runtimeConfigurationStore.SaveCredential(RefreshTokenName, session.RefreshToken);
        var metadata = new AuthSessionMetadata(
            session.User.Id,
            session.User.Email,
            verifiedAtUtc,
            entitlement.Status,
            entitlement.ExpirationDateUtc);
        // Creates the folder on first save and does nothing when it already exists; the file is
        // then overwritten whole.
        Directory.CreateDirectory(Path.GetDirectoryName(_metadataPath)!);
        File.WriteAllText(_metadataPath, JsonSerializer.Serialize(metadata));
    }

    public void Clear()
    {
        // Removing the credential alone would already make Load return null; the file is deleted
        // as well.
        _runtimeConfigurationStore.RemoveCredential(RefreshTokenName);
        if (File.Exists(_metadataPath))
        {
            File.Delete(_metadataPath);
        }
    }

    /// <summary>
    /// Has no token field, so the JSON file never holds the refresh token.
    /// </summary>
    private sealed record AuthSessionMetadata(
        string UserId,
        string Email,
        DateTimeOffset LastVerifiedAtUtc,
        BetaEntitlementStatus CachedEntitlementStatus,
        DateTimeOffset? CachedEntitlementExpirationUtc);
}

/// <summary>
/// Same contract kept only in process memory. It also accepts a session without a refresh token,
/// and its data is lost with the instance.
/// </summary>
internal sealed class VolatileAuthSessionStore : IAuthSessionStore
{
    private LocalAuthSession? _session;

    public LocalAuthSession? Load() => _session;

    public void Save(AuthSession session, BetaEntitlementResult entitlement, DateTimeOffset verifiedAtUtc)
    {
        _session = new LocalAuthSession(
            session.User.Id,
            session.User.Email,
            session.RefreshToken,
            verifiedAtUtc,
            entitlement.Status,
            entitlement.ExpirationDateUtc);
    }

    public void Clear() => _session = null;
}
