/*
 * Lookup of settings by key, as raw text or typed with a fallback.
 */
namespace ConfigurationService
{
    public interface iConfigurationService
    {
        string GetValue(string name);
        T GetValue<T>(string name, T defaultValue);
    }
}
