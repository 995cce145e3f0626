/*
 * Names the environment variables that hold the Vault address, role, path, secret, mount path,
 * secret type, reload flag and delay; EnvironmentVariables reads each one by these names.
 */
namespace Sellerix.Vault;

/// <summary>
/// Environment variables names
/// </summary>
public static class Constants
{
    public const string Address = "VAULT_ADRESS";
    
    public const string Role = "VAULT_ROLE";

    public const string Path = "VAULT_PATH";

    public const string Secret = "VAULT_SECRET";
    
    public const string MountPath = "VAULT_MOUNTPATH";
    
    public const string SecretType = "VAULT_TYPE";
    
    public const string ReloadOnChange = "VAULT_RELOAD";
    
    public const string ReloadDelay = "VAULT_DELAY";
}
