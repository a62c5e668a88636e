using ClosedXML.Excel;

namespace RSATMigrationFusion.Tests;

/// <summary>
/// The RSAT test cases under data/rsat-input, found above the test assembly's folder.
/// </summary>
internal static class TestData
{
    public static string Input { get; } = FindUp(Path.Combine("data", "rsat-input"));

    /// <summary>
    /// One test case (201) whose steps each hit a handler rule: a menu path without "Go to", an
    /// expander opened, a date-time input, a grid popup before a checkbox validation.
    /// </summary>
    public static string HandlerRules { get; } = FindUp(Path.Combine("data", "rsat-finds"));

    /// <summary>
    /// A sheet's rows below its header, each as the text of its cells up to the header's width.
    /// </summary>
    public static List<string[]> Rows(XLWorkbook workbook, string sheet)
    {
        var worksheet = workbook.Worksheet(sheet);
        var width = worksheet.Row(1).LastCellUsed().Address.ColumnNumber;
        return worksheet.RowsUsed().Skip(1)
            .Select(row => Enumerable.Range(1, width).Select(c => row.Cell(c).GetString()).ToArray())
            .ToList();
    }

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
