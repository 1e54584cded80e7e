using System.Text.Json;
using BrinoRex.WelroTor.Application;
using BrinoRex.WelroTor.Application.StoreConnectors;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.StoreConnectors;

/// <summary>
/// Decrypts a store account's credentials through <see cref="ISecretCipher"/>. An App Store Connect
/// account keeps <c>{"issuerId","keyId","privateKeyPem"}</c>; a Google Play account keeps its service
/// account JSON as it is.
/// </summary>
public sealed class StoreCredentialsProvider : IStoreCredentialsProvider
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IStoreAccountRepository _accounts;
    private readonly ISecretCipher _cipher;

    public StoreCredentialsProvider(IStoreAccountRepository accounts, ISecretCipher cipher)
    {
        _accounts = accounts;
        _cipher = cipher;
    }

    public async Task<StoreCredentials?> GetAsync(Guid storeAccountId, CancellationToken ct = default)
    {
        var account = await _accounts.GetByIdAsync(storeAccountId, ct);
        if (account is null) return null;
        if (string.IsNullOrEmpty(account.CredentialsCipher)) return new StoreCredentials(null, null);

        var credentials = _cipher.Unprotect(account.CredentialsCipher);
        return account.Platform == StorePlatform.Ios
            ? new StoreCredentials(JsonSerializer.Deserialize<AppleStoreCredentials>(credentials, JsonOptions), null)
            : new StoreCredentials(null, new GoogleStoreCredentials(credentials));
    }
}
