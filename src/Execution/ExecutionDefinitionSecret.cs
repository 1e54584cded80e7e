using System.Security.Cryptography;
using System.Text;
using BrinoRex.WelroTor.Domain;

namespace BrinoRex.WelroTor.Engine.Execution;

/// <summary>A secret's name and the hash of its stored cipher-text; never its value.</summary>
public sealed record ExecutionDefinitionSecret(string Name, string CipherTextHash)
{
    public static ExecutionDefinitionSecret From(EnvironmentSecret secret) => new(secret.Name, Hash(secret.CipherText));

    /// <summary>Lower-case hex SHA-256 of the cipher-text's UTF-8 bytes.</summary>
    public static string Hash(string cipherText)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(cipherText)));
}
