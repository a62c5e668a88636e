/*
 * Drives MigrationWorkbenchService, resolved from AddStudioServices over in-memory configuration,
 * through review sessions, preferences, package export and splitting, controller sends, summary
 * export and developer trace. Each test makes workbenches with NewWorkbench, which points the
 * dialog folder, preferences file and zip chunk limit into the test's own temp folder. Unless
 * asked not to, it also fills the request for the shared input. BuildReviewAsync must run before
 * any block can be looked up by flow and title. The ImportJobTests.StandIn fixture is shared by
 * the whole class and supplies the controller URL and storage folder.
 */
using System.IO.Compression;
using ClosedXML.Excel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RSATMigrationFusion.Services;
using RSATMigrationFusion.Studio;
using RSATMigrationFusion.Studio.Services;
using Xunit;

namespace RSATMigrationFusion.Tests;

/// <summary>
/// Studio jobs 11-16 (review session, preferences, export, send, summary, developer mode) through
/// MigrationWorkbenchService as Program.cs registers it, with the file dialog stand-in answering
/// in a temp folder and the controller stand-in of ImportJobTests receiving the sends.
/// </summary>
[Collection("Serial")]
public class StudioDeliveryTests : IClassFixture<ImportJobTests.StandIn>, IDisposable
{
    /// <summary>
    /// The password typed into login blocks. Tests check that it never reaches the session or
    /// preferences files, yet does reach the exported workbook.
    /// </summary>
    private const string Password = "s3cret-pw";
    private readonly ImportJobTests.StandIn _standIn;
    private readonly string _work = Directory.CreateTempSubdirectory("StudioDeliveryTests-").FullName;
    /// <summary>
    /// The configured Studio:DialogFolder; review-session.json, migration-summary.txt and
    /// broken.json are read from or written to it.
    /// </summary>
    private string Dialogs => Path.Combine(_work, "dialogs");
    /// <summary>
    /// Split parts are written beside this path, with -part-N added to the name.
    /// </summary>
    private string Zip => Path.Combine(_work, "out", "pkg.zip");

    public StudioDeliveryTests(ImportJobTests.StandIn standIn)
    {
        _standIn = standIn;
        // Creates the out folder up front, because the export and send tests write their zips
        // there.
        Directory.CreateDirectory(Path.GetDirectoryName(Zip)!);
    }

    public void Dispose() => Directory.Delete(_work, recursive: true);

    [Fact]
    public async Task ReviewSession_RoundTripsAppliedEditsAndSelectionWithoutPassword()
    {
        var first = await AnalyzedWorkbench();
        var login = Block(first, "FilterOrders_103", "Login");
        // ApplyBlockChangesAsync takes no block, so the block is selected before its fields are
        // edited and applied.
        first.SelectBlock(login);
        (login.UrlValue, login.BrowserValue, login.UsernameValue, login.PasswordValue) = ("https://env.example.test", "Chrome", "reviewer", Password);
        await first.ApplyBlockChangesAsync();
        // A different block is selected at save time, so the session has to record the selection
        // apart from the edits.
        first.SelectBlock(Block(first, "FilterOrders_103", "Select Row"));

        await first.SaveReviewSessionAsync();
        var saved = File.ReadAllText(Path.Combine(Dialogs, "review-session.json"));
        // Neither the value nor even the word Password appears, so the password field is left out
        // of the file entirely, not just blanked.
        Assert.DoesNotContain(Password, saved);
        Assert.DoesNotContain("Password", saved);

        // A new circuit with no review opens the session at once.
        var second = NewWorkbench(request: false);
        // request: false left the request empty, so the zip path asserted next must have come from
        // the session.
        await second.LoadReviewSessionAsync();
        Assert.True(second.HasLoadedReviewSession);
        Assert.Equal(Zip, second.Request.ZipFilePath);
        var restored = Block(second, "FilterOrders_103", "Login");
        Assert.True(restored.IsEdited);
        // The edits come back with the password empty.
        Assert.Equal(("https://env.example.test", "Chrome", "reviewer", ""), (restored.UrlValue, restored.BrowserValue, restored.UsernameValue, restored.PasswordValue));
        Assert.Equal(("FilterOrders_103", "Select Row"), (second.SelectedFlow!.Name, second.SelectedBlock!.Title));

        // With a review open the replace prompt decides: keep, then replace.
        var review = second.Result;
        // Loading again while a review is open raises the prompt, which names the input folder of
        // the pending session.
        await second.LoadReviewSessionAsync();
        Assert.True(second.ShowReviewSessionReplacePrompt);
        Assert.Equal(TestData.Input, second.PendingReviewSessionSource);
        second.DismissReviewSessionReplacePrompt();
        // Dismissing keeps the very same result object.
        Assert.Same(review, second.Result);
        await second.LoadReviewSessionAsync();
        await second.ConfirmReplaceWithReviewSessionAsync();
        Assert.NotSame(review, second.Result);
        Assert.False(second.ShowReviewSessionReplacePrompt);

        // A file that is no session is refused and leaves the review as it is.
        review = second.Result;
        var broken = Path.Combine(Dialogs, "broken.json");
        File.WriteAllText(broken, "{ not json");
        // Set a minute ahead of the saved session's time, which makes it the newest file in the
        // dialog folder.
        File.SetLastWriteTimeUtc(broken, DateTime.UtcNow.AddMinutes(1));
        await second.LoadReviewSessionAsync();
        Assert.Contains("could not be opened as a review session", second.ErrorMessage);
        // The failed load leaves the current result untouched.
        Assert.Same(review, second.Result);
    }

    [Fact]
    public async Task Preferences_SavedFromALoginBlock_FillOnlyBlankLoginFieldsOfAnotherReview()
    {
        var first = await AnalyzedWorkbench();
        // The preferences come from the selected login block of flow 102.
        var source = Block(first, "CheckCustomer_102", "Login");
        first.SelectBlock(source);
        (source.UrlValue, source.BrowserValue, source.UsernameValue, source.PasswordValue) = ("https://pref.example.test", "Chrome", "pref-user", Password);
        await first.SavePreferencesAsync();
        Assert.DoesNotContain(Password, File.ReadAllText(Path.Combine(_work, "prefs.json")));

        // The constructor loads the stored setup paths.
        var second = NewWorkbench(request: false);
        Assert.Equal(Zip, second.Request.ZipFilePath);
        second.Request.InputFolder = TestData.Input;
        second.Request.NoLocal = true;
        await second.BuildReviewAsync();
        // A username typed by hand before the preferences are applied must survive.
        Block(second, "FilterOrders_103", "Login").UsernameValue = "manual-user";

        second.ApplyStoredPreferencesToReview();

        Assert.True(second.HasAppliedPreferencesBadge);
        // Keyed by flow name, which assumes one login block per flow; ToDictionary throws
        // otherwise.
        var logins = LoginBlocks(second).ToDictionary(b => FlowOf(second, b));
        Assert.All(logins.Values, b => Assert.Equal("https://pref.example.test", b.UrlValue));
        // The generated browser is not blank, so it stays; so does a username already entered.
        Assert.All(logins.Values, b => Assert.Equal("Edge", b.BrowserValue));
        Assert.Equal("manual-user", logins["FilterOrders_103"].UsernameValue);
        Assert.Equal("pref-user", logins["CreateCustomer_101"].UsernameValue);
        // The password is never carried from the preferences.
        Assert.All(logins.Values, b => Assert.Equal("", b.PasswordValue));
    }

    [Fact]
    public async Task Export_WritesTheReviewedPackage_AndAsksBeforeOverwriting()
    {
        var workbench = await AnalyzedWorkbench();
        // The first export runs with empty passwords, so preflight fails and no zip is written.
        await workbench.ExportPackageAsync();
        Assert.Equal("Preflight failed", workbench.StatusMessage);
        Assert.Contains(workbench.PreflightIssues, i => i.Message == "Enter a password for this login block.");
        Assert.False(File.Exists(Zip));

        await FillLoginsAsync(workbench);
        // The delete goes through prompt and confirm, with no ApplyBlockChangesAsync needed for
        // it.
        workbench.PromptDeleteBlock(Block(workbench, "CreateCustomer_101", "Click New"));
        workbench.ConfirmDeleteSelectedBlock();
        var back = Block(workbench, "CheckCustomer_102", "Click Back");
        workbench.SelectBlock(back);
        // The rename only counts once it is applied; the export below then shows Go back in place
        // of Click Back.
        back.Title = "Go back";
        await workbench.ApplyBlockChangesAsync();

        await workbench.ExportPackageAsync();

        Assert.Equal("Package exported", workbench.StatusMessage);
        Assert.True(workbench.HasExportedCurrentPackage);
        var sheets = Sheets(Zip, "BuildingBlockInfo6", "LTextEntity29");
        var titles = sheets["BuildingBlockInfo6"].Select(r => r[0]).ToList();
        Assert.Contains("Go back", titles);
        Assert.DoesNotContain("Click New", titles);
        Assert.DoesNotContain("Click Back", titles);
        // Three login blocks, one per flow, each put the password into the text sheet.
        Assert.Equal(3, sheets["LTextEntity29"].Count(r => r[0] == Password));

        // The zip exists now: the prompt holds the export until it is confirmed.
        var firstBytes = File.ReadAllBytes(Zip);
        await workbench.ExportPackageAsync();
        Assert.True(workbench.ShowZipOverwritePrompt);
        Assert.Equal(Zip, workbench.PendingZipOverwritePath);
        workbench.DismissZipOverwritePrompt();
        // Dismissing keeps the earlier status.
        Assert.Equal("Package exported", workbench.StatusMessage);
        Assert.Equal(firstBytes, File.ReadAllBytes(Zip));

        await workbench.ExportPackageAsync();
        await workbench.ConfirmOverwriteZipExportAsync();
        Assert.False(workbench.ShowZipOverwritePrompt);
        // Confirming rewrites the zip, and its bytes differ from the first export.
        Assert.NotEqual(firstBytes, File.ReadAllBytes(Zip));
    }

    [Fact]
    public async Task Export_OverTheZipLimit_SplitsIntoPartsThatKeepTheirFlowsBlocksAndTreeEntries()
    {
        var store = Path.Combine(_work, "store.tsv");
        File.WriteAllText(store, "103\tFilter sales orders\tSales suite\n102\tCheck customer\tCustomer suite\n101\tCreate customer\tCustomer suite\n");
        var previous = Environment.GetEnvironmentVariable("RSAT_LOCAL_STORE");
        Environment.SetEnvironmentVariable("RSAT_LOCAL_STORE", store);
        try
        {
            // A 5000-byte limit forces splitting; the store supplies titles and two suite folders.
            var workbench = NewWorkbench(maxZipChunkSizeBytes: 5000);
            workbench.Request.NoLocal = false;
            await workbench.BuildReviewAsync();
            await FillLoginsAsync(workbench);

            await workbench.ExportPackageAsync();

            Assert.False(File.Exists(Zip));
            var parts = Directory.GetFiles(Path.GetDirectoryName(Zip)!, "pkg-part-*.zip").Order().ToList();
            // The parts are pkg-part-1 and pkg-part-2, and part 2 is split again into
            // part-2-part-1 and part-2-part-2. Each final part holds a single flow, as the loop
            // checks. The unsplit pkg.zip is never written.
            Assert.Equal(new[] { "pkg-part-1.zip", "pkg-part-2-part-1.zip", "pkg-part-2-part-2.zip" }, parts.Select(Path.GetFileName));
            var suiteByFlow = new Dictionary<string, string>();
            foreach (var part in parts)
            {
                // Each part must be self-contained, with its own flow row, tree entries and
                // blocks.
                var sheets = Sheets(part, "FlowInfo3", "FlowTreeHierarchyItem0", "BuildingBlockInfo6");
                var flow = Assert.Single(sheets["FlowInfo3"]);
                var tree = sheets["FlowTreeHierarchyItem0"];
                // The flow's tree entry is linked by the flowchart's MetadataId, its folder by ParentId.
                var entry = Assert.Single(tree, r => r[4] == "Flow");
                // The tree entry's title (column 2) equals the flow name (flow column 14), and its
                // column 0 equals the flow's column 17.
                Assert.Equal((flow[14], flow[17]), (entry[2], entry[0]));
                var folder = Assert.Single(tree, r => r[4] == "Folder");
                // The folder's id in column 10 is the flow entry's ParentId in column 1.
                Assert.Equal(folder[10], entry[1]);
                suiteByFlow[flow[14]] = folder[2];
                // Every block row belongs to this part's flow (block column 6 equals flow column
                // 7), and the part holds all of that flow's reviewed blocks, so none is lost or
                // duplicated across parts.
                Assert.All(sheets["BuildingBlockInfo6"], block => Assert.Equal(flow[7], block[6]));
                Assert.Equal(workbench.Result!.Summary.Flows.Single(f => f.Name == flow[14]).Blocks.Count, sheets["BuildingBlockInfo6"].Count);
            }

            Assert.Equal("Sales suite", suiteByFlow["FilterOrders_103 Filter sales orders"]);
            Assert.Equal("Customer suite", suiteByFlow["CheckCustomer_102 Check customer"]);
            Assert.Equal("Customer suite", suiteByFlow["CreateCustomer_101 Create customer"]);

            // Only the parts are left, and a new export asks before replacing them.
            await workbench.ExportPackageAsync();
            // The prompt lists the existing part files, in the same sorted order.
            Assert.Equal(parts, workbench.PendingZipOverwritePaths);
        }
        finally
        {
            // Restored even when an assertion fails, since the variable is process-wide.
            Environment.SetEnvironmentVariable("RSAT_LOCAL_STORE", previous);
        }
    }

    [Fact]
    public async Task Send_ImportsTheReviewedPackageWithItsOwnZip_AndTurnsFailuresIntoGuidance()
    {
        var workbench = await AnalyzedWorkbench();
        await FillLoginsAsync(workbench);
        // Sending is switched on, and the team id is made unique with a new GUID.
        workbench.ImportToControllerEnabled = true;
        (workbench.Request.TeamId, workbench.Request.TargetFolder, workbench.Request.ApiKey) = ("team-" + Guid.NewGuid().ToString("N"), "Studio import", "test-key");

        // With no ControllerUrl, validation fails before anything is sent.
        await workbench.ImportPackageAsync();
        Assert.Equal("Validation failed", workbench.StatusMessage);
        Assert.Contains(workbench.ValidationMessages, m => m.Contains("Controller URL is required"));

        workbench.Request.ControllerUrl = _standIn.Url;
        // Two sends store two zips with the controller. Each send writes its own pkg-*.zip beside
        // the output path, and the controller keeps that file name.
        await workbench.ImportPackageAsync();
        await workbench.ImportPackageAsync();

        Assert.Equal("Package sent", workbench.StatusMessage);
        Assert.Equal(string.Empty, workbench.ErrorMessage);
        var stored = Directory.GetFiles(_standIn.StorageFolder, "pkg-*.zip", SearchOption.AllDirectories);
        Assert.Equal(2, stored.Length);
        Assert.All(stored, zip => Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Zip)!, Path.GetFileName(zip)))));
        // A send writes its own zip; the output zip is neither written nor marked exported.
        Assert.False(File.Exists(Zip));
        Assert.False(workbench.HasExportedCurrentPackage);

        // A rejected key ends in Send failed with IsBusy cleared, an explanation in ErrorMessage
        // and the controller's message in ExceptionDetails.
        workbench.Request.ApiKey = "wrong-key";
        await workbench.ImportPackageAsync();
        Assert.Equal(("Send failed", false), (workbench.StatusMessage, workbench.IsBusy));
        Assert.Contains("did not accept the API key. Check that the key is correct", workbench.ErrorMessage);
        Assert.Contains("Please check API key", workbench.ExceptionDetails);

        // An address where no controller answers gives the general guidance message.
        workbench.Request.ControllerUrl = "http://127.0.0.1:1";
        await workbench.ImportPackageAsync();
        Assert.StartsWith("Send failed. Check Controller URL, Team ID, API key, and target folder", workbench.ErrorMessage);
    }

    [Fact]
    public async Task Summary_WritesCountsFlowsDiagnosticsAndTheSendTarget()
    {
        var workbench = await AnalyzedWorkbench();
        workbench.ImportToControllerEnabled = true;
        workbench.Request.TargetFolder = "Summary target";

        // Written to the dialog folder as migration-summary.txt; the target folder line appears
        // because sending is enabled.
        await workbench.ExportSummaryAsync();

        var summary = File.ReadAllLines(Path.Combine(Dialogs, "migration-summary.txt"));
        Assert.Contains("Target Folder: Summary target", summary);
        Assert.Contains("Test Cases: 3", summary);
        // 28 is the 9 + 5 + 14 blocks of the three flows.
        Assert.Contains("Total Blocks: 28", summary);
        Assert.All(workbench.Result!.Summary.Flows, flow => Assert.Contains(flow.Name, summary));
        // The indented warning line for the inferred grid-row targeting of Select Row.
        Assert.Contains("  - Warning: FilterOrders_103 / Select Row - Uses active grid-row targeting inferred from RSAT migration", summary);
    }

    [Fact]
    public async Task DeveloperMode_ShowsTraceAndSuppressedStepsOnlyWhenOnAndForTheTracedTypes()
    {
        // Developer mode is off in configuration, so switching trace on at runtime still shows
        // neither trace nor suppressed steps.
        var off = await AnalyzedWorkbench();
        off.DeveloperTraceEnabled = true;
        off.SelectFlow(off.Result!.Summary.Flows.Single(f => f.Name == "FilterOrders_103"));
        Assert.False(off.ShouldShowDeveloperTrace(Block(off, "FilterOrders_103", "Select Row")));
        Assert.False(off.ShouldShowSuppressedSteps());

        var on = await AnalyzedWorkbench(developerMode: true);
        var selectRow = Block(on, "FilterOrders_103", "Select Row");
        var setFilter = Block(on, "FilterOrders_103", "Set Filter");
        on.SelectFlow(on.Result!.Summary.Flows.Single(f => f.Name == "FilterOrders_103"));
        on.SelectBlock(selectRow);
        // Mode on but the trace switch still off: nothing is shown.
        Assert.False(on.ShouldShowDeveloperTrace(selectRow));

        on.DeveloperTraceEnabled = true;
        Assert.True(on.ShouldShowDeveloperTrace(selectRow));
        // By default only some block types are traced: Select Row's type is, Set Filter's is not.
        Assert.False(on.ShouldShowDeveloperTrace(setFilter));
        Assert.Equal("NavigationAction", selectRow.DeveloperTrace!.SourceCommand);
        Assert.True(on.ShouldShowSuppressedStepInspector());
        Assert.Contains(on.SelectedFlowSuppressedSteps, s => s.CommandName == "OpenGridView" && s.IsRecorderNoise);

        // A comma-separated list of types replaces the traced set, which flips both results.
        on.DeveloperTraceBlockTypes = "SetD365TextBlock, D365ClickButton";
        Assert.True(on.ShouldShowDeveloperTrace(setFilter));
        Assert.False(on.ShouldShowDeveloperTrace(selectRow));
    }

    /// <summary>
    /// The default chunk limit is 150 × 1024 × 1024 = 157286400 bytes, far above these packages, so
    /// only the split test splits. The service is resolved from a new scope, as the app would
    /// resolve it.
    /// </summary>
    private MigrationWorkbenchService NewWorkbench(long maxZipChunkSizeBytes = 150L * 1024 * 1024, bool developerMode = false, bool request = true)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Studio:DialogFolder"] = Dialogs,
            ["Studio:PreferencesPath"] = Path.Combine(_work, "prefs.json"),
            ["Studio:MaxZipChunkSizeBytes"] = maxZipChunkSizeBytes.ToString(),
            ["StudioFeatures:ShowDeveloperMode"] = developerMode.ToString()
        }).Build();
        var workbench = new ServiceCollection().AddStudioServices(configuration).BuildServiceProvider()
            .CreateScope().ServiceProvider.GetRequiredService<MigrationWorkbenchService>();
        // request: false leaves Request as the service built it, so tests can see what the
        // constructor or a session restored.
        if (request)
        {
            workbench.Request.InputFolder = TestData.Input;
            workbench.Request.ZipFilePath = Zip;
            workbench.Request.TempFolder = Path.Combine(_work, "temp");
            workbench.Request.NoLocal = true;
        }

        return workbench;
    }

    private async Task<MigrationWorkbenchService> AnalyzedWorkbench(bool developerMode = false)
    {
        var workbench = NewWorkbench(developerMode: developerMode);
        await workbench.BuildReviewAsync();
        Assert.NotNull(workbench.Result);
        return workbench;
    }

    /// <summary>Fills every login block, as the propagation prompt would, and applies it.</summary>
    private static async Task FillLoginsAsync(MigrationWorkbenchService workbench)
    {
        foreach (var login in LoginBlocks(workbench))
        {
            (login.UrlValue, login.BrowserValue, login.UsernameValue, login.PasswordValue) = ("https://env.example.test", "Chrome", "tester", Password);
        }

        // The flag carries these credentials to every login block in one apply.
        await workbench.ApplyBlockChangesAsync(applyLoginCredentialsToAll: true);
    }

    private static IEnumerable<BlockReviewItem> LoginBlocks(MigrationWorkbenchService workbench) =>
        workbench.Result!.Summary.Flows.SelectMany(f => f.Blocks).Where(b => b.Type == "StartD365Browser");

    private static string FlowOf(MigrationWorkbenchService workbench, BlockReviewItem block) =>
        workbench.Result!.Summary.Flows.Single(f => f.Blocks.Contains(block)).Name;

    private static BlockReviewItem Block(MigrationWorkbenchService workbench, string flow, string title) =>
        workbench.Result!.Summary.Flows.Single(f => f.Name == flow).Blocks.Single(b => b.Title == title);

    /// <summary>The data rows (below the header) of the named sheets of the zip's workbook.</summary>
    private static Dictionary<string, List<string[]>> Sheets(string zipPath, params string[] names)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var buffer = new MemoryStream();
        using (var stream = archive.Entries.Single(e => e.FullName.EndsWith(".xlsx")).Open()) stream.CopyTo(buffer);
        using var workbook = new XLWorkbook(buffer);
        return names.ToDictionary(name => name, name =>
        {
            var sheet = workbook.Worksheet(name);
            // The width comes from the header row's last used cell, so every data row yields the
            // same number of cells, with blanks as empty strings.
            var width = sheet.Row(1).LastCellUsed().Address.ColumnNumber;
            // Skip(1) drops the header row.
            return sheet.RowsUsed().Skip(1).Select(row => Enumerable.Range(1, width).Select(c => row.Cell(c).GetString()).ToArray()).ToList();
        });
    }
}
