/*
 * Loads configuration from three KV version 2 secrets in Vault and validates them against the
 * configuration models found in the loaded assemblies. It then merges them into one JSON text and
 * parses that with SecretConfigurationFileParser into the provider's Data. Load runs the read
 * synchronously, stores the version of each secret it found and, when reload is enabled, starts a
 * background loop. After every delay the loop polls the current version of each stored secret. On
 * any change it reads and merges again, replaces Data and raises the reload signal. Dispose
 * cancels the token that the loop shares with Load, which ends the polling.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Sellerix.Configuration;
using Sellerix.Configuration.Interfaces;
using Sellerix.Logger;
using VaultSharp;
using VaultSharp.V1.AuthMethods.Token;

namespace Sellerix.Vault.VaultIntegration;

/// <summary>
/// Конфигурационный провайдер <see cref="IVaultClient"/>
/// </summary>
public class VaultConfigurationProvider : ConfigurationProvider, IDisposable
{
    private readonly VaultOptions _config;
    
    /// <summary>
    /// Maps each model's SectionName to an instance whose runtime type is the target for validating
    /// the top-level secret key of that name.
    /// </summary>
    private readonly IDictionary<string, IConfigurationModel> _configurationModels;

    private readonly IVaultClient _client;
    private readonly CancellationTokenSource _cancellationTokenSource;

    /// <summary>
    /// Each suffix is added to VaultPath after an underscore to name one of three secrets: the
    /// plain values, the sensitive JSON text, and a map of placeholder strings to the values put in
    /// their place.
    /// </summary>
    private const string SensitiveSecretSuffix = "sen";
    private const string InsensitiveSecretSuffix = "insen";
    private const string SensitiveKeysSecretSuffix = "sen_keys";

    private bool _disposed;
    
    /// <summary>
    /// Maps each secret name to the version last seen; it holds only the secrets found at Load, and
    /// the watch loop replaces it whole.
    /// </summary>
    private Dictionary<string, int> _lastSecretsVersion;

    public VaultConfigurationProvider(VaultOptions config)
    {
        _cancellationTokenSource = new CancellationTokenSource();
        _config = config;
        // Authenticates with Secret used as a Vault token.
        var setting = new VaultClientSettings(_config.Address, new TokenAuthMethodInfo(_config.Secret));
        _client = new VaultClient(setting);
        var type = typeof(IConfigurationModel);
        // Scans every type of every currently loaded assembly for concrete classes that implement
        // IConfigurationModel and creates one of each with its parameterless constructor. A class
        // without such a constructor makes Activator throw, and two models with the same
        // SectionName make ToDictionary throw, so construction fails in either case.
        _configurationModels = AppDomain.CurrentDomain.GetAssemblies().SelectMany(s => s.GetTypes()).Where(p => !p.IsAbstract && p.IsClass && type.IsAssignableFrom(p)).Select(x => (IConfigurationModel)Activator.CreateInstance(x)!).ToDictionary(x => x.SectionName, x => x);
    }

    public override void Load()
    {
        // Blocks on the async read because Load is synchronous; a missing secret comes back as
        // null and is skipped, while validation or connection errors propagate out of Load.
        var (secrets, lastSecretsVersion) = GetSecretsAsync().GetAwaiter().GetResult();
        Data = secrets;
        _lastSecretsVersion = lastSecretsVersion;
        var cancellationToken = _cancellationTokenSource.Token;
        if (_config.ReloadOnChange)
        {
            // The loop runs detached, so its exceptions are not observed here; cancelling the
            // token ends it at its next delay.
            _ = Task.Run(() => WatchVault(cancellationToken), cancellationToken);
        }
    }

    public async Task<(IDictionary<string, string> Secrets, Dictionary<string, int> Versions)> GetSecretsAsync()
    {
        // For a VaultPath of "shop" the three names are "shop_insen", "shop_sen" and
        // "shop_sen_keys", all read from the same mount.
        var insensitiveSecretName = _config.VaultPath + "_" + InsensitiveSecretSuffix;
        var sensitiveSecretName = _config.VaultPath + "_" + SensitiveSecretSuffix;
        var sensitiveKeysSecretName = _config.VaultPath + "_" + SensitiveKeysSecretSuffix;

        var insensitiveSecret = await _client.ReadSecretAsync(insensitiveSecretName, mountPoint: _config.MountPath);
        var sensitiveSecret = await _client.ReadSecretAsync(sensitiveSecretName, mountPoint: _config.MountPath);
        var sensitiveKeysSecret = await _client.ReadSecretAsync<Dictionary<string, string>>(sensitiveKeysSecretName, mountPoint: _config.MountPath);
        
        var secretsBuilder = new StringBuilder();
        var lastSecretsVersion = new Dictionary<string, int>();
        // Sensitive values are used only when both the sensitive secret and its key map exist;
        // with only one of them, neither is merged or watched for changes.
        if (sensitiveKeysSecret != null && sensitiveSecret != null)
        {
            var validatedSensitiveSecret = ValidateSecrets(sensitiveSecret.Data);
            secretsBuilder.Append(validatedSensitiveSecret);
            foreach (var sensitiveSecretParameter in sensitiveKeysSecret.Data)
            {
                // Replaces each placeholder key with its value, escaped for a JSON string, across the
                // whole serialized JSON text, so a key that occurs elsewhere in the text is replaced
                // there as well.
                secretsBuilder.Replace(sensitiveSecretParameter.Key, JsonEncodedText.Encode(sensitiveSecretParameter.Value).Value);
            }
            
            // The versions come from the read itself, so the watch loop compares against exactly
            // what was loaded.
            lastSecretsVersion.Add(sensitiveKeysSecretName, sensitiveKeysSecret.Metadata.Version);
            lastSecretsVersion.Add(sensitiveSecretName, sensitiveSecret.Metadata.Version);
        }

        if (insensitiveSecret != null)
        {
            var validatedInsensitiveSecret = ValidateSecrets(insensitiveSecret.Data);
            // An empty secret is not merged, so no comma is left beside a brace.
            if (secretsBuilder.Length == 0 || sensitiveSecret?.Data.Count == 0)
            {
                // When nothing sensitive was merged, or the sensitive secret has no keys and so
                // serialized to {}, the insensitive JSON becomes the whole document.
                secretsBuilder.Clear().Append(validatedInsensitiveSecret);
            }
            else if (insensitiveSecret.Data.Count > 0)
            {
                // Drops the closing brace of the sensitive JSON and the opening brace of the
                // insensitive JSON to join the two objects, so {"A":1} and {"B":2} become
                // {"A":1,\n"B":2}.
                secretsBuilder.Length--;
                secretsBuilder.Append($",\n{validatedInsensitiveSecret.TrimStart('{')}");
            }
            // The version is recorded even for an empty secret, so keys later added to an empty
            // insensitive secret are noticed by the watch loop.
            lastSecretsVersion.Add(insensitiveSecretName, insensitiveSecret.Metadata.Version);
        }
        
        // When no secret was found, the text is empty and is passed to the parser as it is.
        var secrets = SecretConfigurationFileParser.Parse(secretsBuilder.ToString());
        return (secrets, lastSecretsVersion);
    }

    /// <summary>
    /// Each top-level key that matches a model's SectionName is round-tripped through JSON into
    /// that model's type and checked against its data annotations, all properties included; keys
    /// with no model pass unchecked. Errors from every section are gathered and thrown together as
    /// one ValidationException, one message per line. Otherwise the whole dictionary is returned as
    /// JSON text for merging.
    /// </summary>
    public string ValidateSecrets(IDictionary<string, object> secrets)
    {
        var validationResult = new List<ValidationResult>();

        foreach (var secret in secrets)
        {
            var serializedSecret = JsonSerializer.Serialize(secret.Value);
            _configurationModels.TryGetValue(secret.Key, out var configuration);
            if (configuration is not null)
            {
                var secretObject = JsonSerializer.Deserialize(serializedSecret, configuration.GetType());
                if (secretObject == null)
                {
                    // A value that deserializes to null, such as a JSON null, cannot be validated
                    // and stops the whole load.
                    throw new ArgumentNullException(nameof(secretObject), "Failed deserializing secret");
                }
                var context = new ValidationContext(secretObject);
                var results = new List<ValidationResult>();
                if (!Validator.TryValidateObject(secretObject, context, results, validateAllProperties: true))
                {
                    validationResult.AddRange(results);
                }
            }
        }

        if (validationResult.Any())
        {
            var builder = new StringBuilder();
            foreach (var message in validationResult)
            {
                builder.AppendLine(message.ErrorMessage);
            }

            throw new ValidationException(builder.ToString());
        }
        else
        {
            return JsonSerializer.Serialize(secrets);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Cancels the shared token only once; the _disposed check keeps a second Dispose from calling
    /// Cancel on an already disposed source, which would throw.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (!_disposed)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
            }

            _disposed = true;
        }
    }

    private async Task WatchVault(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The delay is in milliseconds, so 5000 checks about every five seconds. Cancellation
            // makes this await throw outside the try, which ends the loop.
            await Task.Delay(_config.ReloadDelay, cancellationToken);
            var currentSecretsVersion = new Dictionary<string, int>();
            var needReload = false;
            try
            {
                // Only the secrets found at Load are checked, so a secret that did not exist then
                // is never picked up by polling.
                foreach (var version in _lastSecretsVersion)
                {
                    var currentVersion = await _client.GetCurrentSecretVersion(version.Key, _config.MountPath);
                    // One change is enough to reload, but the loop goes on so that every version
                    // is collected for storing.
                    if (currentVersion != version.Value)
                    {
                        needReload = true;
                    }
                    currentSecretsVersion.Add(version.Key, currentVersion);
                }
            }
            catch (Exception ex)
            {
                // A failed check keeps the stored versions, so the next cycle checks them again.
                Log.Error("Secret version check errors: " + ex.Message + ".");
                continue;
            }

            if (needReload)
            {
                try
                {
                    // The versions returned by this read are discarded; the versions just checked
                    // are stored instead.
                    var (settings, _) = await GetSecretsAsync();
                    Data = settings;
                    // OnReload fires the provider's reload token, so configuration consumers see
                    // the new Data.
                    OnReload();
                }
                catch (ValidationException ex)
                {
                    // Invalid secrets keep the previous Data and skip OnReload.
                    Log.Error("Secret validation errors: " + ex.Message + ".");
                }
                catch (Exception ex)
                {
                    // A failed read keeps the stored versions, so the next cycle reloads again.
                    Log.Error("Secret reload errors: " + ex.Message + ".");
                    continue;
                }
            }
            // The new versions are stored even when validation failed, so the same version does
            // not retry every cycle.
            _lastSecretsVersion = currentSecretsVersion;
        }
    }
}
