/*
 * Reads the JSON file at the given path once, at construction, and answers lookups by key either
 * as raw text or converted to a requested type with a fallback.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Globalization;

namespace ConfigurationService
{
    public class ConfigurationService : iConfigurationService
    {
        private readonly IConfigurationRoot configuration;

        public ConfigurationService(string path)
        {
            configuration = new ConfigurationBuilder().AddJsonFile(path).Build();
        }

        public string GetValue(string name)
        {
            return configuration[name];
        }

        public T GetValue<T>(string name, T defaultValue)
        {
            try
            {
                // Invariant culture makes "1.5" parse as 1.5 regardless of locale. A missing key,
                // or "1.5" requested as int, throws here and yields defaultValue.
                return (T)Convert.ChangeType(configuration[name], typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
