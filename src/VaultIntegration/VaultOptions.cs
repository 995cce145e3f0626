namespace Sellerix.Vault.VaultIntegration;

/// <summary>
/// Vault options
/// </summary>
public class VaultOptions
{
    /// <summary>
    /// The adress of the vault server
    /// </summary>
    public string? Address { get; set; }
    
    /// <summary>
    /// The vault role for authentication
    /// </summary>
    public string? Role { get; set; }

    /// <summary>
    /// The path to the secret in the KV storage
    /// </summary>
    public string? VaultPath { get; set; }

    /// <summary>
    /// The client secret for authentication
    /// </summary>
    public string? Secret { get; set; }
    
    /// <summary>
    /// The path to KV storage
    /// </summary>
    public string? MountPath { get; set; }
    
    /// <summary>
    /// The type of the secret
    /// </summary>
    public string? SecretType { get; set; }
    
    /// <summary>
    /// The flag to reload service configuration if changed in the vault
    /// </summary>
    public bool ReloadOnChange { get; set; }
    
    /// <summary>
    /// Vault reload delay in ms
    /// </summary>
    public int ReloadDelay { get; set; }
}
