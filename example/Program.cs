/*
 * Builds a configuration from Vault with options read from environment variables and prints every
 * setting that has a value. When reloading is on, it prints the settings again after each reload
 * until Enter is pressed. It then disposes the configuration.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Sellerix.Configuration.Interfaces;
using Sellerix.Vault;
using Sellerix.Vault.VaultIntegration;

var configuration = new ConfigurationBuilder().AddVault(options =>
{
    options.Address = EnvironmentVariables.Address;
    options.Role = EnvironmentVariables.Role;
    options.VaultPath = EnvironmentVariables.Path;
    options.Secret = EnvironmentVariables.Secret;
    options.MountPath = EnvironmentVariables.MountPath;
    options.SecretType = EnvironmentVariables.SecretType;
    options.ReloadOnChange = EnvironmentVariables.ReloadOnChange;
    options.ReloadDelay = EnvironmentVariables.ReloadDelay;
}).Build();

void Print()
{
    // Section keys such as App carry null values, so this filter keeps only leaf settings such as
    // App:Port.
    foreach (var (key, value) in configuration.AsEnumerable().Where(x => x.Value is not null))
    {
        Console.WriteLine($"{key} = {value}");
    }
    Console.WriteLine();
}

Print();
if (EnvironmentVariables.ReloadOnChange)
{
    // OnChange takes a fresh reload token after each firing, because each token fires only once.
    // Disposing reloads at the end of this block stops the reprinting.
    using var reloads = ChangeToken.OnChange(configuration.GetReloadToken, Print);
    Console.WriteLine("Printing again on each reload; press Enter to stop.");
    Console.ReadLine();
}
((IDisposable)configuration).Dispose();

/// <summary>
/// The application's model of the App section, validated on each load.
/// </summary>
public class AppSettings : IConfigurationModel
{
    public string SectionName => "App";

    [Range(1, 65535)]
    public int Port { get; set; }
}
