/*
 * Describes the outcome of noise classification: whether a step is recorder noise, with a
 * confidence, source and reason. Keep is a single shared result for when no rule matched.
 */
namespace RSATMigrationFusion.Generators.NoiseClassification;

internal sealed class NoiseClassificationResult
{
    public static readonly NoiseClassificationResult Keep = new()
    {
        IsRecorderNoise = false,
        Source = "RuleBasedNoiseClassifier",
        Reason = "No suppression rule matched.",
        Confidence = 0.0
    };

    public bool IsRecorderNoise { get; init; }

    public double Confidence { get; init; }

    public string Source { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;
}
