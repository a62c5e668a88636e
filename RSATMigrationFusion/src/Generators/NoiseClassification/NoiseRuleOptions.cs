using Newtonsoft.Json;

namespace RSATMigrationFusion.Generators.NoiseClassification;

/// <summary>
/// Noise rule settings: the classifier as a whole, and per-rule overrides.
/// </summary>
internal sealed class NoiseRuleOptions
{
    public bool Enabled { get; set; } = true;

    public List<NoiseRuleSetting> Rules { get; set; } = new();
}

internal static class NoiseRuleOptionsLoader
{
    /// <summary>
    /// The settings file that ships beside the tool.
    /// </summary>
    internal static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "NoiseRules.json");

    /// <summary>
    /// Without a settings file the classifier is enabled with no overrides.
    /// </summary>
    internal static NoiseRuleOptions Load()
    {
        if (!File.Exists(SettingsPath))
        {
            return new NoiseRuleOptions();
        }

        return JsonConvert.DeserializeObject<NoiseRuleOptions>(File.ReadAllText(SettingsPath)) ?? new NoiseRuleOptions();
    }
}
