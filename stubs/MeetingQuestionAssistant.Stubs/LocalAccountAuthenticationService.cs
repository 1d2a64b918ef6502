/*
 * Reads every account from a JSON file in the stub data folder on each call, with calls serialized
 * by a semaphore. Sign-up appends an account and rewrites the whole file; sign-in only compares
 * PBKDF2 hashes. Each success returns a new random token that is never stored.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Stubs;

/// <summary>
/// STAND-IN for the hosted account service (email and password sign-up and sign-in), which can't be
/// had here. Accounts live in a local JSON file with a salted PBKDF2 hash of each password; every
/// successful call issues a fresh random refresh token.
/// </summary>
public sealed class LocalAccountAuthenticationService : IAuthenticationService
{
    private const string InvalidCredentialsMessage = "Invalid email or password.";
    private const int Iterations = 100_000;
    private readonly string _accountsPath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalAccountAuthenticationService(string? rootPath = null)
    {
        _accountsPath = Path.Combine(StubDataFolder.Resolve(rootPath), "stub-accounts.json");
    }

    public Task<AuthenticationOperationResult> SignInAsync(string email, string password, CancellationToken cancellationToken = default) =>
        WithAccountsAsync(accounts =>
        {
            var account = accounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
            return account is not null && CryptographicOperations.FixedTimeEquals(
                    Hash(password, Convert.FromBase64String(account.Salt)), Convert.FromBase64String(account.PasswordHash))
                ? Success(account)
                : new AuthenticationOperationResult(null, AuthenticationFailureKind.InvalidCredentials, InvalidCredentialsMessage);
        }, cancellationToken);

    public Task<AuthenticationOperationResult> SignUpAsync(string email, string password, CancellationToken cancellationToken = default) =>
        WithAccountsAsync(accounts =>
        {
            if (accounts.Any(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return new AuthenticationOperationResult(null, AuthenticationFailureKind.AccountAlreadyExists, "An account with this email already exists.");
            }

            var salt = RandomNumberGenerator.GetBytes(16);
            var account = new StoredAccount(Guid.NewGuid().ToString("N"), email.Trim(), Convert.ToBase64String(salt), Convert.ToBase64String(Hash(password, salt)));
            accounts.Add(account);
            Directory.CreateDirectory(Path.GetDirectoryName(_accountsPath)!);
            File.WriteAllText(_accountsPath, JsonSerializer.Serialize(accounts));
            return Success(account);
        }, cancellationToken);

    private async Task<AuthenticationOperationResult> WithAccountsAsync(
        Func<List<StoredAccount>, AuthenticationOperationResult> operation,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var accounts = File.Exists(_accountsPath)
                ? JsonSerializer.Deserialize<List<StoredAccount>>(await File.ReadAllTextAsync(_accountsPath, cancellationToken)) ?? []
                : [];
            return operation(accounts);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static AuthenticationOperationResult Success(StoredAccount account) =>
        new(new AuthSession(new AuthUser(account.Id, account.Email), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))),
            AuthenticationFailureKind.None,
            string.Empty);

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);

    private sealed record StoredAccount(string Id, string Email, string Salt, string PasswordHash);
}
