/*
 * Holds one rule's id, its on/off switch (on by default), its reason and an optional confidence.
 */
namespace RSATMigrationFusion.Generators.NoiseClassification;

internal sealed class NoiseRuleSetting
{
    public string RuleId { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public string Reason { get; set; } = string.Empty;

    public double? Confidence { get; set; }
}
