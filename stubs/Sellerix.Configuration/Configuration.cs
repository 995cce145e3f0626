// Stand-in for the maker's Sellerix.Configuration package, which no registry serves: only the members that src/ calls.
using System.Text;
using Microsoft.Extensions.Configuration;
using Sellerix.Configuration.Enums;

namespace Sellerix.Configuration.Constants
{
    public static class Constants
    {
        /// <summary>
        /// The environment variable's text converted to T; the default of T when the variable is unset.
        /// </summary>
        public static T? GetVariable<T>(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return value is null ? default : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}

namespace Sellerix.Configuration.Enums
{
    public enum ConfigurationProviderType
    {
        Vault
    }
}

namespace Sellerix.Configuration.Interfaces
{
    /// <summary>
    /// A configuration model; SectionName is the top-level section it validates.
    /// </summary>
    public interface IConfigurationModel
    {
        string SectionName { get; }
    }
}

namespace Sellerix.Configuration
{
    public static class ConfigurationVariables
    {
        public static ConfigurationProviderType ConfigurationProviderTypeValue { get; set; }
    }

    public static class SecretConfigurationFileParser
    {
        /// <summary>
        /// Flattens a JSON object to configuration keys such as Section:Key, arrays as Section:0.
        /// </summary>
        public static IDictionary<string, string> Parse(string json)
        {
            var configuration = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build();
            return configuration.AsEnumerable().Where(x => x.Value is not null)
                .ToDictionary(x => x.Key, x => x.Value!, StringComparer.OrdinalIgnoreCase);
        }
    }
}
