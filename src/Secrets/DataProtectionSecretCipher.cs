/*
 * Encrypts and decrypts secret strings through one data protector whose fixed purpose string keeps
 * these payloads apart from other protectors of the same provider.
 */
using BrinoRex.WelroTor.Application;
using Microsoft.AspNetCore.DataProtection;

namespace BrinoRex.WelroTor.Engine.Secrets;

/// <summary><see cref="ISecretCipher"/> over ASP.NET Core data protection.</summary>
public sealed class DataProtectionSecretCipher : ISecretCipher
{
    private readonly IDataProtector _protector;

    public DataProtectionSecretCipher(IDataProtectionProvider provider)
        => _protector = provider.CreateProtector("BrinoRex.WelroTor.Secrets");

    public string Protect(string plaintext) => _protector.Protect(plaintext);

    /// <summary>
    /// Throws when the payload was protected under another purpose or key.
    /// </summary>
    public string Unprotect(string cipherText) => _protector.Unprotect(cipherText);
}
