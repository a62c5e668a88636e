/*
 * Holds the settings for one migration run, passed from CliApplication.Run to
 * MigrationService.Run. The initializers supply defaults for anything a caller leaves unset.
 */
namespace RSATMigrationFusion.Services;

public sealed class MigrationRequest
{
    public const int DefaultControllerTimeoutSeconds = 300;

    public string InputFolder { get; set; } = string.Empty;
    public string ZipFilePath { get; set; } = "migrated.zip";
    public string D365Url { get; set; } = string.Empty;
    public string TempFolder { get; set; } = "temp";

    public string ControllerUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string TeamId { get; set; } = string.Empty;
    public string TargetFolder { get; set; } = string.Empty;
    /// <summary>
    /// CliApplication.Run never sets this, so the requests it builds keep 300 seconds.
    /// </summary>
    public int ControllerTimeoutSeconds { get; set; } = DefaultControllerTimeoutSeconds;

    public bool NoLocal { get; set; }
}
