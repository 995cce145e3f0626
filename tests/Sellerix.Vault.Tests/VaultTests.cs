namespace Sellerix.Vault.Tests;

public class VaultTests
{
    [Fact]
    public void EnvironmentVariablesReadTheVaultVariables()
    {
        Environment.SetEnvironmentVariable(Constants.Address, "http://127.0.0.1:8200");
        Environment.SetEnvironmentVariable(Constants.ReloadOnChange, "true");
        Environment.SetEnvironmentVariable(Constants.ReloadDelay, "500");
        Assert.Equal("http://127.0.0.1:8200", EnvironmentVariables.Address);
        Assert.True(EnvironmentVariables.ReloadOnChange);
        Assert.Equal(500, EnvironmentVariables.ReloadDelay);

        foreach (var name in new[] { Constants.Address, Constants.ReloadOnChange, Constants.ReloadDelay })
        {
            Environment.SetEnvironmentVariable(name, null);
        }
        Assert.Equal("", EnvironmentVariables.Address);
        Assert.False(EnvironmentVariables.ReloadOnChange);
        Assert.Equal(0, EnvironmentVariables.ReloadDelay);
    }
}
