namespace RSATMigrationFusion.Tests;

/// <summary>
/// The RSAT test cases under data/rsat-input, found above the test assembly's folder.
/// </summary>
internal static class TestData
{
    public static string Input { get; } = FindUp(Path.Combine("data", "rsat-input"));

    private static string FindUp(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, relative);
            if (Directory.Exists(candidate)) return candidate;
        }

        throw new DirectoryNotFoundException($"'{relative}' not found above {AppContext.BaseDirectory}.");
    }
}
