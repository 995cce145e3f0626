/*
 * Holds the Vault options for a configuration builder and creates a VaultConfigurationProvider
 * from them when the builder builds its configuration.
 */
using Microsoft.Extensions.Configuration;

namespace Sellerix.Vault.VaultIntegration;

/// <summary>
/// Source configuration settings for <see cref="VaultConfigurationProvider"/>
/// </summary>
public class VaultConfigurationSource : IConfigurationSource
{
    private VaultOptions _config;

    /// <summary>
    /// The delegate runs once, here, on a fresh VaultOptions instance.
    /// </summary>
    public VaultConfigurationSource(Action<VaultOptions> config)
    {
        _config = new VaultOptions();
        config(_config);
    }
    
    public VaultConfigurationSource(VaultOptions config)
    {
        _config = config;
    }

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        // Each Build call creates a separate provider with its own client and, if reload is
        // enabled, its own watch loop.
        return new VaultConfigurationProvider(_config);
    }
}
