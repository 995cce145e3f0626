using System.Net;
using VaultSharp;
using VaultSharp.Core;
using VaultSharp.V1.Commons;

namespace Sellerix.Vault.VaultIntegration;

/// <summary>
/// Wrapping extension methods for <see cref="IVaultClient"/>
/// </summary>
public static class VaultClientExtensions
{
    /// <summary>
    /// Extension metod for <see cref="IVaultClient"/>
    /// </summary>
    public static async Task<SecretData?> ReadSecretAsync(this IVaultClient vaultClient, string path, int? version = null, string? mountPoint = null, string? wrapTimeToLive = null)
    {
        // Reads from the KV version 2 engine and unwraps the response envelope, returning only the
        // secret data with its metadata, or null when Vault does not hold the secret.
        try
        {
            var secret = await vaultClient.V1.Secrets.KeyValue.V2.ReadSecretAsync(path, version, mountPoint, wrapTimeToLive);
            return secret.Data;
        }
        catch (VaultApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Extension metod for <see cref="IVaultClient"/>
    /// </summary>
    public static async Task<SecretData<T>?> ReadSecretAsync<T>(this IVaultClient vaultClient, string path, int? version = null, string? mountPoint = null, string? wrapTimeToLive = null)
    {
        // Same as the untyped overload, but deserializes the secret's data into T.
        try
        {
            var secret = await vaultClient.V1.Secrets.KeyValue.V2.ReadSecretAsync<T>(path, version, mountPoint, wrapTimeToLive);
            return secret.Data;
        }
        catch (VaultApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Extension metod for <see cref="IVaultClient"/>
    /// </summary>
    public static async Task<int> GetCurrentSecretVersion(this IVaultClient vaultClient, string path, string? mountPoint = null, string? wrapTimeToLive = null)
    {
        // Reads only the metadata, so the version check does not fetch the secret values.
        var secretMetadata = await vaultClient.V1.Secrets.KeyValue.V2.ReadSecretMetadataAsync(path, mountPoint, wrapTimeToLive);
        return secretMetadata.Data.CurrentVersion;
    }
}
