namespace RSATMigrationFusion.Objects;

/// <summary>
/// One parsed RSAT test case: its id (with the local title appended when known), its name
/// (recording file name and id), its suite and its recorded steps in order.
/// </summary>
public class RsatTestCase
{
    public string? TestCaseId { get; set; }
    public string? TestCaseName { get; set; }
    public string? TestSuiteTitle { get; set; }
    public string? GeneratedCodeFilePath { get; set; }
    public List<RsatTestCaseStep> Steps { get; set; } = new();
}
