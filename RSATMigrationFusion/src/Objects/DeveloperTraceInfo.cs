namespace RSATMigrationFusion.Objects;

/// <summary>
/// Which step, handler and factory call produced a block, shown in the Studio's developer mode.
/// </summary>
public class DeveloperTraceInfo
{
    public int SourceStepId { get; set; }
    public string SourceCommand { get; set; } = string.Empty;
    public string SourceHandler { get; set; } = string.Empty;
    public string CreationPath { get; set; } = string.Empty;
    public string StepDescription { get; set; } = string.Empty;
    public string GeneratedActionSignature { get; set; } = string.Empty;
    public bool IsRecorderNoise { get; set; }
    public string SuppressionSource { get; set; } = string.Empty;
    public string SuppressionReason { get; set; } = string.Empty;
    public double SuppressionConfidence { get; set; }
}
