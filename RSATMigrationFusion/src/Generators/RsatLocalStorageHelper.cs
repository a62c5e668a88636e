namespace RSATMigrationFusion.Generators;

/// <summary>
/// Reads RSAT's local test case store. RSAT keeps it on its own machine; here the store is a
/// UTF-8 text file named by the RSAT_LOCAL_STORE environment variable, one test case a line,
/// in suite order: test case id, title and suite title, separated by tabs. No variable or no
/// file means no store.
/// </summary>
public static class RsatLocalStorageHelper
{
    public const string StoreVariable = "RSAT_LOCAL_STORE";

    public struct RsatLocalTestCaseInfo
    {
        public string TestCaseId { get; set; }
        public string TestCaseTitle { get; set; }
        public string SuiteTitle { get; set; }
    }

    /// <summary>
    /// Returns null when the store is absent or does not list the id.
    /// </summary>
    public static RsatLocalTestCaseInfo? GetTestCaseInfoById(string testCaseId)
    {
        foreach (var info in ReadStore())
        {
            if (string.Equals(info.TestCaseId, testCaseId, StringComparison.OrdinalIgnoreCase))
            {
                return info;
            }
        }

        return null;
    }

    internal static IEnumerable<RsatLocalTestCaseInfo> ReadStore()
    {
        var storePath = Environment.GetEnvironmentVariable(StoreVariable);
        if (string.IsNullOrWhiteSpace(storePath) || !File.Exists(storePath))
        {
            yield break;
        }

        foreach (var line in File.ReadAllLines(storePath))
        {
            var fields = line.Split('\t');
            if (string.IsNullOrWhiteSpace(fields[0]))
            {
                continue;
            }

            yield return new RsatLocalTestCaseInfo
            {
                TestCaseId = fields[0].Trim(),
                TestCaseTitle = fields.ElementAtOrDefault(1)?.Trim() ?? string.Empty,
                SuiteTitle = fields.ElementAtOrDefault(2)?.Trim() ?? string.Empty
            };
        }
    }
}

/// <summary>
/// Orders the test case folders as RSAT's local store lists them.
/// </summary>
public static class RsatTestCaseOrderResolver
{
    /// <summary>
    /// The folder names, in store order, of the stored test cases that have a folder under
    /// rsatFolder; empty without a store.
    /// </summary>
    public static IEnumerable<string> GetSortedFolders(string rsatFolder)
    {
        return RsatLocalStorageHelper.ReadStore()
            .Select(info => info.TestCaseId)
            .Where(id => Directory.Exists(Path.Combine(rsatFolder, id)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
