/*
 * Registers a Vault configuration source on a configuration builder and returns the builder for
 * chaining. The options come either from a delegate that fills them or from a ready options
 * object.
 */
using Microsoft.Extensions.Configuration;
using Sellerix.Configuration;
using Sellerix.Configuration.Enums;

namespace Sellerix.Vault.VaultIntegration;

public static class VaultExtension
{
    public static IConfigurationBuilder AddVault(
        this IConfigurationBuilder configuration, Action<VaultOptions> options)
    {
        // Records Vault as the provider type in the shared ConfigurationVariables before the
        // source is added; both overloads do the same.
        ConfigurationVariables.ConfigurationProviderTypeValue = ConfigurationProviderType.Vault;
        var source = new VaultConfigurationSource(options);
        configuration.Add(source);
        return configuration;
    }
    
    public static IConfigurationBuilder AddVault(
        this IConfigurationBuilder configuration, VaultOptions options)
    {
        ConfigurationVariables.ConfigurationProviderTypeValue = ConfigurationProviderType.Vault;
        var source = new VaultConfigurationSource(options);
        configuration.Add(source);
        return configuration;
    }
}
