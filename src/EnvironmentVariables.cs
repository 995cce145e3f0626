/*
 * Exposes the Vault settings as typed values read through the shared configuration helper's
 * GetVariable, using the variable names from Vault.Constants. Each property reads its variable
 * again on every access, so a changed variable shows on the next read. The string properties
 * return an empty string when the helper gives null.
 */
using ConfigurationConstants = Sellerix.Configuration.Constants.Constants;

namespace Sellerix.Vault;

/// <summary>
/// Environment variables storage class
/// </summary>
public static class EnvironmentVariables
{
    public static string Address => ConfigurationConstants.GetVariable<string>(Vault.Constants.Address) ?? string.Empty;
    public static string Role => ConfigurationConstants.GetVariable<string>(Vault.Constants.Role) ?? string.Empty;
    public static string Path => ConfigurationConstants.GetVariable<string>(Vault.Constants.Path) ?? string.Empty;
    public static string Secret => ConfigurationConstants.GetVariable<string>(Vault.Constants.Secret) ?? string.Empty;
    public static string MountPath => ConfigurationConstants.GetVariable<string>(Vault.Constants.MountPath) ?? string.Empty;
    public static string SecretType => ConfigurationConstants.GetVariable<string>(Vault.Constants.SecretType) ?? string.Empty;
    /// <summary>
    /// The flag and the delay have no fallback, so their value when unset is whatever GetVariable
    /// returns for a missing bool or int.
    /// </summary>
    public static bool ReloadOnChange => ConfigurationConstants.GetVariable<bool>(Vault.Constants.ReloadOnChange);
    public static int ReloadDelay => ConfigurationConstants.GetVariable<int>(Vault.Constants.ReloadDelay);
}
