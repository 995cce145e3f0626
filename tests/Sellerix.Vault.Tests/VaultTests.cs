/*
 * Tests AddVault, the Vault client extensions and the environment-variable readers against an
 * in-process Vault stub that holds secrets in memory. AddVault with a path such as app reads
 * app_insen as plain settings and app_sen as settings whose values name entries in app_sen_keys.
 * AppModel supplies the validation rules that the invalid and reload cases break. All tests but
 * the outage one share a single server and client, so each test writes under its own path prefix
 * to keep the tests apart.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Sellerix.Configuration;
using Sellerix.Configuration.Enums;
using Sellerix.Configuration.Interfaces;
using Sellerix.Vault.VaultIntegration;
using VaultSharp;
using VaultSharp.Core;
using VaultSharp.V1.AuthMethods.Token;

namespace Sellerix.Vault.Tests;

public class AppModel : IConfigurationModel
{
    public string SectionName => "App";

    [Required]
    public string? Name { get; set; }

    [Range(1, 65535)]
    public int Port { get; set; }
}

public class VaultTests
{
    private const string Token = "test-token";
    /// <summary>
    /// Port 0 lets the system pick a free port, and Urls then reports the bound address. This field
    /// must stay above Client, because static initializers run in textual order and Client reads
    /// Address.
    /// </summary>
    private static readonly string Address = StartServer("http://127.0.0.1:0").Urls.First();
    private static readonly IVaultClient Client = new VaultClient(new VaultClientSettings(Address, new TokenAuthMethodInfo(Token)));

    private static WebApplication StartServer(string url)
    {
        // The arguments become the server's configuration. Token is the value every request must
        // present, and the Warning level keeps request logging out of the test output.
        var server = VaultServer.Create(["--urls", url, "--Token", Token, "--Logging:LogLevel:Default", "Warning"]);
        // This blocks until the server listens, because it runs inside a static initializer where
        // nothing can be awaited.
        server.StartAsync().GetAwaiter().GetResult();
        return server;
    }

    /// <summary>
    /// The mount point matches the MountPath that Options gives the provider.
    /// </summary>
    private static Task Write(string path, object data, IVaultClient? client = null) =>
        (client ?? Client).V1.Secrets.KeyValue.V2.WriteSecretAsync(path, data, mountPoint: "secret");

    private static VaultOptions Options(string path, string? address = null) =>
        new() { Address = address ?? Address, Secret = Token, VaultPath = path, MountPath = "secret" };

    [Fact]
    public async Task AddVaultLoadsTheSecretsWithTheSensitiveValuesInPlace()
    {
        // This first secret is loaded as it stands, giving App:Name = shop and App:Port = 8080.
        await Write("app_insen", new { App = new { Name = "shop", Port = 8080 } });
        // These values are names, not secrets. DB_USER is looked up in app_sen_keys, so
        // Database:User becomes admin and Database:Password becomes s3cret.
        await Write("app_sen", new { Database = new { User = "DB_USER", Password = "DB_PASSWORD" } });
        await Write("app_sen_keys", new Dictionary<string, string> { ["DB_USER"] = "admin", ["DB_PASSWORD"] = "s3cret" });

        var configuration = new ConfigurationBuilder().AddVault(options =>
        {
            options.Address = Address;
            options.Secret = Token;
            options.VaultPath = "app";
            options.MountPath = "secret";
        }).Build();

        Assert.Equal("shop", configuration["App:Name"]);
        Assert.Equal("8080", configuration["App:Port"]);
        Assert.Equal("admin", configuration["Database:User"]);
        Assert.Equal("s3cret", configuration["Database:Password"]);
        // Building the configuration also sets this process-wide static as a side effect.
        Assert.Equal(ConfigurationProviderType.Vault, ConfigurationVariables.ConfigurationProviderTypeValue);
    }

    [Fact]
    public async Task AddVaultEscapesSensitiveValuesAndMergesEmptySecrets()
    {
        await Write("quote_insen", new { });
        await Write("quote_sen", new { Database = new { Password = "DB_PASSWORD" } });
        // A quote and a backslash in a substituted value must come out unchanged, as the assertion
        // on Database:Password expects.
        await Write("quote_sen_keys", new Dictionary<string, string> { ["DB_PASSWORD"] = "a\"b\\c" });
        await Write("empty_insen", new { App = new { Name = "shop", Port = 1 } });
        await Write("empty_sen", new { });
        // Empty sensitive and key secrets must still let the insensitive settings load.
        await Write("empty_sen_keys", new Dictionary<string, string>());

        Assert.Equal("a\"b\\c", new ConfigurationBuilder().AddVault(Options("quote")).Build()["Database:Password"]);
        Assert.Equal("shop", new ConfigurationBuilder().AddVault(Options("empty")).Build()["App:Name"]);
    }

    [Fact]
    public async Task AddVaultWithReadyOptionsLoadsTheInsensitiveSecretAlone()
    {
        // Only the _insen secret exists for this prefix, and the load is expected to succeed
        // without the other two.
        await Write("ready_insen", new { App = new { Name = "ready", Port = 1 } });

        var configuration = new ConfigurationBuilder().AddVault(Options("ready")).Build();

        Assert.Equal("ready", configuration["App:Name"]);
    }

    [Fact]
    public async Task BuildThrowsOneValidationExceptionWithEveryBrokenRule()
    {
        // The missing Name and the zero Port break two AppModel rules at once. Build is expected
        // to report both in a single exception.
        await Write("invalid_insen", new { App = new { Port = 0 } });

        var exception = Assert.Throws<ValidationException>(() => new ConfigurationBuilder().AddVault(Options("invalid")).Build());

        Assert.Contains("The Name field is required.", exception.Message);
        Assert.Contains("The field Port must be between 1 and 65535.", exception.Message);
    }

    [Fact]
    public async Task ClientExtensionsReadVersionsAndLetAllButNotFoundThrough()
    {
        await Write("versions", new { Key = "first" });
        // Two writes to one path give versions 1 and 2, with version 2 current.
        await Write("versions", new { Key = "second" });

        Assert.Equal(2, await Client.GetCurrentSecretVersion("versions", "secret"));
        Assert.Equal("first", (await Client.ReadSecretAsync("versions", 1, "secret"))!.Data["Key"].ToString());
        Assert.Equal("second", (await Client.ReadSecretAsync<Dictionary<string, string>>("versions", mountPoint: "secret"))!.Data["Key"]);
        // A missing path answers 404, which comes back as null. The wrong token on the next lines
        // answers 403, which is still thrown as a VaultApiException.
        Assert.Null(await Client.ReadSecretAsync("missing", mountPoint: "secret"));
        var denied = new VaultClient(new VaultClientSettings(Address, new TokenAuthMethodInfo("wrong")));
        await Assert.ThrowsAsync<VaultApiException>(() => denied.ReadSecretAsync("versions", mountPoint: "secret"));
    }

    [Fact]
    public async Task ReloadServesANewVersionKeepsTheValuesOfAnInvalidOneAndStopsOnDispose()
    {
        await Write("reload_insen", new { App = new { Name = "before", Port = 1 } });
        var options = Options("reload");
        options.ReloadOnChange = true;
        options.ReloadDelay = 50;
        // The provider checks for changes every 50 ms. The callback is registered before the next
        // write, so the reload that write causes is not missed.
        var configuration = new ConfigurationBuilder().AddVault(options).Build();
        var reloaded = new TaskCompletionSource();
        configuration.GetReloadToken().RegisterChangeCallback(_ => reloaded.TrySetResult(), null);

        await Write("reload_insen", new { App = new { Name = "after", Port = 1 } });
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("after", configuration["App:Name"]);

        var error = new StringWriter();
        // Errors logged during reload go to standard error, so capturing it lets the test see the
        // validation message.
        Console.SetError(error);
        await Write("reload_insen", new { App = new { Name = "broken", Port = 0 } });
        // This polls for at most 200 × 50 ms, which is 10 seconds.
        for (var i = 0; i < 200 && !error.ToString().Contains("Secret validation errors"); i++)
        {
            await Task.Delay(50);
        }
        Assert.Contains("Secret validation errors: The field Port must be between 1 and 65535.", error.ToString());
        // The invalid version was rejected, so the values from the last valid load remain.
        Assert.Equal("after", configuration["App:Name"]);

        ((IDisposable)configuration).Dispose();
        // After disposal, a new version plus a wait of several reload intervals must leave the old
        // value in place.
        await Task.Delay(200);
        await Write("reload_insen", new { App = new { Name = "disposed", Port = 1 } });
        await Task.Delay(300);
        Assert.Equal("after", configuration["App:Name"]);
    }

    [Fact]
    public async Task ReloadGoesOnAfterVaultWasUnreachable()
    {
        // A separate server is used so that stopping it leaves the shared server running for the
        // other tests.
        var server = StartServer("http://127.0.0.1:0");
        var address = server.Urls.First();
        var client = new VaultClient(new VaultClientSettings(address, new TokenAuthMethodInfo(Token)));
        await Write("outage_insen", new { App = new { Name = "before", Port = 1 } }, client);
        var options = Options("outage", address);
        options.ReloadOnChange = true;
        options.ReloadDelay = 50;
        var configuration = new ConfigurationBuilder().AddVault(options).Build();
        var reloaded = new TaskCompletionSource();
        configuration.GetReloadToken().RegisterChangeCallback(_ => reloaded.TrySetResult(), null);

        await server.StopAsync();
        // While the server is down, the provider's reload attempts fail. The test expects polling
        // to carry on afterwards.
        await Task.Delay(300);
        server = StartServer(address);
        // The restarted server starts empty, so these writes become versions 1 and 2 again, and
        // lost shares the version number loaded before the outage. The test waits for the value of
        // version 2.
        await Write("outage_insen", new { App = new { Name = "lost", Port = 1 } }, client);
        await Write("outage_insen", new { App = new { Name = "after", Port = 1 } }, client);
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("after", configuration["App:Name"]);
        ((IDisposable)configuration).Dispose();
        await server.StopAsync();
    }

    [Fact]
    public void EnvironmentVariablesReadTheVaultVariables()
    {
        Environment.SetEnvironmentVariable(Constants.Address, "http://127.0.0.1:8200");
        Environment.SetEnvironmentVariable(Constants.ReloadOnChange, "true");
        // Environment variables are process-wide, so the test clears them again at the end.
        Environment.SetEnvironmentVariable(Constants.ReloadDelay, "500");
        Assert.Equal("http://127.0.0.1:8200", EnvironmentVariables.Address);
        Assert.True(EnvironmentVariables.ReloadOnChange);
        Assert.Equal(500, EnvironmentVariables.ReloadDelay);

        foreach (var name in new[] { Constants.Address, Constants.ReloadOnChange, Constants.ReloadDelay })
        {
            Environment.SetEnvironmentVariable(name, null);
        }
        // With the variables unset, the readers give an empty string, false and 0.
        Assert.Equal("", EnvironmentVariables.Address);
        Assert.False(EnvironmentVariables.ReloadOnChange);
        Assert.Equal(0, EnvironmentVariables.ReloadDelay);
    }
}
