/*
 * Runs the migration end to end over the shared sample input, either through CliApplication.Run
 * with command-line arguments or through MigrationService.PrepareForReview, and checks the zip it
 * writes, the workbook sheets inside it and the recorder JSON written per test case. Each test
 * gets its own temp folder, which is created with the instance and deleted recursively in Dispose,
 * so the outputs of different tests never collide. Tests that change process-wide state (the
 * current culture, the RSAT_LOCAL_STORE variable, NoiseRules.json beside the test binaries) save
 * the old value first. They restore it in a finally block, so a failing assertion cannot carry the
 * change into later tests.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using ClosedXML.Excel;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Services;
using Xunit;

namespace RSATMigrationFusion.Tests;

/// <summary>
/// The migrate job (CliApplication.Run -> MigrationService -> RsatGenerator + RecordingCompiler +
/// noise rules -> AssetsGenerator -> workbook, recorder JSON, zip) over data/rsat-input:
/// 101 menu + input, 102 validation with base XML and parameter workbook, 103 menu, quick filter,
/// grid navigation, suppressed OpenGridView, grid row + grid input, a system-generated step before
/// a repeated description, base XML and workbook values; 104 has no attachments folder.
/// The tests touch the RSAT_LOCAL_STORE variable and NoiseRules.json, so they run serially.
/// </summary>
[Collection("Serial")]
public class MigrationJobTests : IDisposable
{
    private static readonly string Input = TestData.Input;
    /// <summary>
    /// The noise-rule test overwrites this file in the output folder and afterwards writes back the
    /// earlier text, or deletes the file if there was none.
    /// </summary>
    private static readonly string NoiseRulesPath = Path.Combine(AppContext.BaseDirectory, "NoiseRules.json");
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh, uniquely named
    /// folder; every zip, temp and store path below lives inside it.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("MigrationJobTests-").FullName;

    public void Dispose() => Directory.Delete(_work, recursive: true);

    [Fact]
    public void Migrate_WritesWorkbookAndOneRecorderJsonPerTestCase()
    {
        var zip = Path.Combine(_work, "out.zip");

        // Arguments come as flag and value pairs: -i takes the input folder, -o the zip to write
        // and -m a folder under the work folder, while -n is given on its own. Exit code 0 marks
        // success.
        var exitCode = CliApplication.Run(new[] { "-i", Input, "-n", "-o", zip, "-m", Path.Combine(_work, "tmp") });

        Assert.Equal(0, exitCode);
        using var archive = ZipFile.OpenRead(zip);
        // Folder 104 yields no JSON, so only three names remain. Order() sorts them, which is why
        // the expected array is alphabetical rather than in folder order.
        Assert.Equal(
            new[] { "CheckCustomer_102.json", "CreateCustomer_101.json", "FilterOrders_103.json" },
            archive.Entries.Where(e => e.FullName.EndsWith(".json")).Select(e => e.FullName).Order());
        // Single fails the test unless the zip holds exactly one workbook.
        using var workbook = OpenWorkbook(archive.Entries.Single(e => e.FullName.EndsWith(".xlsx")));

        // Column 2 of the tree sheet carries the names, which appear here in folder order 101,
        // 102, 103, unlike the sorted JSON names above.
        Assert.Equal(new[] { "CreateCustomer_101", "CheckCustomer_102", "FilterOrders_103" },
            TestData.Rows(workbook, "FlowTreeHierarchyItem0").Select(r => r[2]));
        var blocks = TestData.Rows(workbook, "BuildingBlockInfo6");
        // Groups the block rows by column 6, their flow link, and keeps column 0, the title.
        // GroupBy keeps first-seen order, so the groups follow flows 101, 102, 103.
        var blocksByFlow = blocks.GroupBy(r => r[6]).Select(g => g.Select(r => r[0]).ToList()).ToList();
        // Flow 103 has 14 blocks, listed next: Start comes first and Pass last, Set Quantity
        // appears twice, and there is no Click Back for the suppressed OpenGridView step.
        Assert.Equal(new[] { 9, 5, 14 }, blocksByFlow.Select(b => b.Count));
        Assert.Equal(new[]
        {
            "Start", "Login", "Click Modules", "Sales and marketing", "Sales orders", "All sales orders",
            "Set Filter", "Click Customer account", "Select Row", "Click to follow the link in the Sales order field.",
            "Select Row Lines", "Set Quantity", "Set Quantity", "Pass"
        }, blocksByFlow[2]);

        var properties = TestData.Rows(workbook, "FlowPropertyInfo7");
        // Column 8 is a block's id; the property rows' column 0 must always point at one of these
        // ids.
        var blockIds = blocks.Select(r => r[8]).ToHashSet();
        Assert.All(properties, p => Assert.Contains(p[0], blockIds));
        // Every block has exactly one Header property (column 3), whose own id sits in column 12,
        // so the count of distinct header ids equals the block count.
        var headerIds = properties.Where(p => p[3] == "Header").Select(p => p[12]).ToHashSet();
        Assert.Equal(blocks.Count, headerIds.Count);
        var connections = TestData.Rows(workbook, "ConnectedPropertyInfo8");
        // Connections chain consecutive headers inside a flow only, so a flow of n blocks gives n
        // - 1 links. Here 9 + 5 + 14 = 28 blocks across three flows gives 28 - 3 = 25.
        Assert.Equal(blocks.Count - 3, connections.Count);
        Assert.All(connections, c => Assert.True(headerIds.Contains(c[0]) && headerIds.Contains(c[1])));

        // 7 and 3 are the two Quantity values traced in the review test below. The 99 must not
        // reach the text sheet at all.
        var texts = TestData.Rows(workbook, "LTextEntity29").Select(r => r[0]).ToList();
        Assert.Contains("C-0001", texts);
        Assert.Contains("US-001", texts);
        Assert.Contains("7", texts);
        Assert.Contains("3", texts);
        Assert.DoesNotContain("99", texts);

        // This flow's recorder JSON has 11 actions against its 14 blocks. The action at index 9
        // carries the workbook's Quantity 7 and a grid locator at row index 2.
        using var json = JsonDocument.Parse(archive.GetEntry("FilterOrders_103.json")!.Open());
        var actions = json.RootElement.GetProperty("actions").EnumerateArray().ToList();
        Assert.Equal(11, actions.Count);
        Assert.Equal("7", actions[9].GetProperty("value").GetString());
        Assert.Equal(2, actions[9].GetProperty("locator").GetProperty("grid").GetProperty("rowIndex").GetInt32());
    }

    [Fact]
    public void Migrate_HandlerRules_GiveTheSameStepsJsonOnAnyHostCulture()
    {
        var zip = Path.Combine(_work, "rules.zip");
        // Switches to de-DE, whose decimal comma and dotted day-first dates would show up in any
        // formatting that depends on the culture. The finally restores the host culture even if
        // Run throws.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(0, CliApplication.Run(new[] { "-i", TestData.HandlerRules, "-n", "-o", zip, "-m", Path.Combine(_work, "tmp") }));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        using var archive = ZipFile.OpenRead(zip);
        using var json = JsonDocument.Parse(archive.GetEntry("EditCustomer_201.json")!.Open());
        // Keys the actions by description, so ToDictionary throws if two actions in this flow
        // share one.
        var actions = json.RootElement.GetProperty("actions").EnumerateArray()
            .ToDictionary(a => a.GetProperty("description").GetString()!);
        Assert.Contains("Open All customers", actions.Keys);
        // The boolean must come out as lowercase true, and the Created value in the
        // slash-separated form asserted here rather than the German dotted form.
        Assert.Equal("true", actions["General"].GetProperty("value").GetString());
        Assert.Equal("03/05/2024 13:30:00", actions["Created"].GetProperty("value").GetString());
        // The popup in BankGrid counts as a grid interaction, so the checkbox validation after it
        // takes that grid.
        Assert.Equal("BankGrid", actions["Active"].GetProperty("locator").GetProperty("grid").GetProperty("controlName").GetString());
    }

    [Fact]
    public void FolderWithoutAttachments_ListedInLocalStore_IsSkippedAndLogged()
    {
        // A store row is tab-separated id, title and suite. noLocal: false lets the store be read,
        // so 104 is looked for, found without attachments, and skipped with a log line instead of
        // failing the run.
        var result = WithStore("104\tArchived check\tSales suite\n", () => Prepare(noLocal: false));

        var skipped = Assert.Single(result.Summary.SkippedTestCases);
        Assert.Equal("104 Archived check", skipped.FolderName);
        Assert.Contains("Skipped RSAT folder: 104 Archived check - Attachments folder was not found for this RSAT test case", result.Logs);
        // TotalTestCases stays 3: the skipped 104 is not counted among the migrated cases.
        Assert.Equal(3, result.Summary.TotalTestCases);
    }

    [Fact]
    public void ExcelAndBaseTemplateValues_LandInReviewBlocks()
    {
        var result = Prepare();

        // 103: both Quantity steps have no recorded value. The first takes V2 from the workbook
        // (7, over the template's 5), the second V3 from the template (3); the system-generated
        // step with the same description before them takes no occurrence slot.
        var quantities = Flow(result, "FilterOrders_103").Blocks.Where(b => b.Title == "Set Quantity");
        Assert.Equal(new[] { "7", "3" }, quantities.Select(b => b.TextValue));
    }

    [Fact]
    public void HeaderConnections_ChainTheBlocksOfEachFlowOnly()
    {
        var assets = Prepare().Assets!;

        // Maps each block, and then each property, to its flow, so that a connection can be
        // checked by comparing the flows at its two ends.
        var flowOfBlock = assets.BuildingBlocks.ToDictionary(b => b.Id, b => b.FlowchartId);
        var flowOfProperty = assets.FlowProperties.ToDictionary(p => p.Id, p => flowOfBlock[p.ParentBuildingBlockId]);
        Assert.All(assets.FlowPropertyConnections,
            c => Assert.Equal(flowOfProperty[c.OutputFlowPropertyId], flowOfProperty[c.InputFlowPropertyId]));
        foreach (var flow in assets.Flowcharts)
        {
            var blockCount = assets.BuildingBlocks.Count(b => b.FlowchartId == flow.Id);
            var connectionCount = assets.FlowPropertyConnections.Count(c => flowOfProperty[c.OutputFlowPropertyId] == flow.Id);
            // Blocks chained in order need one link fewer than there are blocks, so a flow with a
            // single block would have no links.
            Assert.Equal(blockCount - 1, connectionCount);
        }
    }

    [Fact]
    public void NoiseRule_SuppressesOpenGridView_UntilNoiseRulesJsonDisablesIt()
    {
        // This first run uses whatever NoiseRules.json already holds, or none. Under it the
        // OpenGridView rule suppresses exactly one step of flow 103, and no Click Back block is
        // produced for that step.
        var suppressed = Flow(Prepare(), "FilterOrders_103");
        var step = Assert.Single(suppressed.SuppressedSteps);
        Assert.Equal("OpenGridView", step.CommandName);
        Assert.Equal("Rule:OpenGridView", step.SuppressionSource);
        Assert.DoesNotContain(suppressed.Blocks, b => b.Title == "Click Back");

        // Keeps the file's text, or null if the file is absent, so the finally can restore exactly
        // the earlier state.
        var original = File.Exists(NoiseRulesPath) ? File.ReadAllText(NoiseRulesPath) : null;
        try
        {
            // Leaves the rules switched on as a whole but disables the one rule, addressed by its
            // RuleId.
            File.WriteAllText(NoiseRulesPath, """{"Enabled":true,"Rules":[{"RuleId":"OpenGridView","Enabled":false}]}""");
            var kept = Flow(Prepare(), "FilterOrders_103");

            Assert.Empty(kept.SuppressedSteps);
            // Exactly one block more than before: the step that is no longer suppressed comes back
            // as Click Back, and nothing else changes.
            Assert.Equal(suppressed.Blocks.Count + 1, kept.Blocks.Count);
            Assert.Contains(kept.Blocks, b => b.Title == "Click Back");
        }
        finally
        {
            if (original == null) File.Delete(NoiseRulesPath);
            else File.WriteAllText(NoiseRulesPath, original);
        }
    }

    [Fact]
    public void LocalStore_TitlesNameFlows_SuitesNameFolders_OrderSortsFolders()
    {
        // The rows are in the order 103, 102, 101, and the title of 101 holds a slash.
        var store = "103\tFilter sales orders\tSales suite\n102\tCheck customer\tCustomer suite\n101\tCreate/update customer\tCustomer suite\n";

        var result = WithStore(store, () => Prepare(noLocal: false));
        var tree = result.Assets!.FlowTreeHierarchy;

        var folders = tree.Where(i => i.Type == FlowTreeHierarchyItemType.Folder).ToDictionary(i => i.Id, i => i.Title);
        // Pairs each flow's title with its parent folder's title through ParentId. The ! means
        // every flow must sit under a folder.
        var flows = tree.Where(i => i.Type == FlowTreeHierarchyItemType.Flow)
            .Select(i => (i.Title, Folder: folders[i.ParentId!.Value])).ToList();
        // Flows follow the store's row order rather than their id order, and each title is the
        // generated name, a space, then the store title.
        Assert.Equal(new[]
        {
            ("FilterOrders_103 Filter sales orders", "Sales suite"),
            ("CheckCustomer_102 Check customer", "Customer suite"),
            ("CreateCustomer_101 Create/update customer", "Customer suite")
        }, flows);

        // The title's slash can't stand in a file name, so the recorder JSON takes '_' there.
        new MigrationService().ExportPackage(result);
        // ExportPackage writes to result.ZipFilePath, which is the review.zip path set by Prepare.
        using var archive = ZipFile.OpenRead(result.ZipFilePath);
        Assert.Contains(archive.Entries, e => e.FullName == "CreateCustomer_101 Create_update customer.json");
    }

    [Fact]
    public void Cli_WithoutInputOption_OrWithAnUnknownOption_ReturnsOne()
    {
        var zip = Path.Combine(_work, "none.zip");

        // Without -i the run returns 1.
        Assert.Equal(1, CliApplication.Run(new[] { "-n", "-o", zip, "-m", Path.Combine(_work, "tmp") }));
        // An unknown option also returns 1, and neither call may create the zip.
        Assert.Equal(1, CliApplication.Run(new[] { "-i", Input, "--no-such-option", "-o", zip }));
        Assert.False(File.Exists(zip));
    }

    [Fact]
    public void Cli_WithMissingInputFolder_ReturnsOne()
    {
        var zip = Path.Combine(_work, "missing.zip");

        // A path under the fresh work folder that is never created.
        var exitCode = CliApplication.Run(new[] { "-i", Path.Combine(_work, "no-such-folder"), "-n", "-o", zip, "-m", Path.Combine(_work, "tmp") });

        Assert.Equal(1, exitCode);
        Assert.False(File.Exists(zip));
    }

    /// <summary>
    /// Builds the review without the command line, using fixed paths under the work folder. NoLocal
    /// defaults to true; the store tests pass false after pointing RSAT_LOCAL_STORE at a file.
    /// </summary>
    private MigrationRunResult Prepare(bool noLocal = true) => new MigrationService().PrepareForReview(new MigrationRequest
    {
        InputFolder = Input,
        ZipFilePath = Path.Combine(_work, "review.zip"),
        TempFolder = Path.Combine(_work, "review-tmp"),
        NoLocal = noLocal
    });

    /// <summary>
    /// Assert.Single both finds the flow and fails if the name is missing or repeated.
    /// </summary>
    private static FlowReviewItem Flow(MigrationRunResult result, string name) =>
        Assert.Single(result.Summary.Flows, f => f.Name == name);

    /// <summary>
    /// Writes the store file and points RSAT_LOCAL_STORE at it while action runs. Afterwards it
    /// restores the earlier value even if action throws, and a null previous value removes the
    /// variable.
    /// </summary>
    private T WithStore<T>(string content, Func<T> action)
    {
        var store = Path.Combine(_work, "store.tsv");
        File.WriteAllText(store, content);
        var previous = Environment.GetEnvironmentVariable("RSAT_LOCAL_STORE");
        Environment.SetEnvironmentVariable("RSAT_LOCAL_STORE", store);
        try
        {
            return action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("RSAT_LOCAL_STORE", previous);
        }
    }

    /// <summary>
    /// Copies the entry into a MemoryStream so XLWorkbook gets a seekable stream. CopyTo leaves the
    /// position at the end, so it is reset to 0 before loading.
    /// </summary>
    private static XLWorkbook OpenWorkbook(ZipArchiveEntry entry)
    {
        var buffer = new MemoryStream();
        using (var stream = entry.Open()) stream.CopyTo(buffer);
        buffer.Position = 0;
        return new XLWorkbook(buffer);
    }

    /// <summary>The data rows (below the header) of a sheet, each cell as text.</summary>
}
