/*
 * Covers setup validation, analysis and review navigation on MigrationWorkbenchService, then the
 * Home page's filters, search and issue queue through bUnit. Services registers the Studio
 * services with the sample input as dialog folder, so browsing lands on it. Workbench builds a
 * fresh provider and scope for each call, with outputs in the test's temp folder. The dependency
 * test copies the input, rewrites one recording so one flow loads a variable another produces, and
 * sets RSAT_LOCAL_STORE only for the duration of that test.
 */
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RSATMigrationFusion.Studio;
using RSATMigrationFusion.Studio.Pages;
using RSATMigrationFusion.Studio.Services;
using Xunit;

namespace RSATMigrationFusion.Tests;

/// <summary>
/// Studio jobs 6-8 (setup, analyze, review navigation) through MigrationWorkbenchService as
/// Program.cs registers it, and the page's own filters and issue queue through Home in bUnit.
/// </summary>
[Collection("Serial")]
public class StudioReviewTests : IDisposable
{
    private static readonly string Input = TestData.Input;
    /// <summary>
    /// One temp folder per test instance, removed in Dispose.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("StudioReviewTests-").FullName;

    public void Dispose() => Directory.Delete(_work, recursive: true);

    /// <summary>
    /// The dialog folder is the sample input, so BrowseInputFolderAsync ends up there.
    /// </summary>
    private IServiceCollection Services(IServiceCollection services) => services
        .AddStudioServices(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Studio:DialogFolder"] = Input,
            ["Studio:PreferencesPath"] = Path.Combine(_work, "prefs.json")
        }).Build());

    /// <summary>
    /// Input defaults to empty so the setup test can hit the required-folder message.
    /// </summary>
    private MigrationWorkbenchService Workbench(string input = "")
    {
        var workbench = Services(new ServiceCollection()).BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<MigrationWorkbenchService>();
        workbench.Request.InputFolder = input;
        workbench.Request.ZipFilePath = Path.Combine(_work, "out.zip");
        workbench.Request.TempFolder = Path.Combine(_work, "temp");
        workbench.Request.NoLocal = true;
        return workbench;
    }

    [Fact]
    public async Task Setup_ValidatesTheRequestAndBrowsesForTheInputFolder()
    {
        var workbench = Workbench();

        // Analyze with no input folder stops at validation and builds no result.
        await workbench.BuildReviewAsync();
        Assert.Equal(new[] { "RSAT Input Folder is required." }, workbench.ValidationMessages);
        Assert.Null(workbench.Result);

        workbench.Request.InputFolder = Path.Combine(_work, "missing");
        workbench.Request.ZipFilePath = Path.Combine(_work, "out.txt");
        // Turning on import makes validation with import settings also require the API key and
        // team ID.
        workbench.ImportToControllerEnabled = true;
        workbench.ValidateCurrentRequest(includeImportSettings: true);
        Assert.Contains(workbench.ValidationMessages, m => m.Contains("does not exist"));
        Assert.Contains("Output Zip File must end with .zip.", workbench.ValidationMessages);
        Assert.Contains(workbench.ValidationMessages, m => m.StartsWith("API Key is required"));
        Assert.Contains(workbench.ValidationMessages, m => m.StartsWith("Team ID is required"));

        // Browsing fills the folder and revalidates, clearing the folder message.
        await workbench.BrowseInputFolderAsync();
        Assert.Equal(Input, workbench.Request.InputFolder);
        Assert.DoesNotContain(workbench.ValidationMessages, m => m.Contains("Input Folder"));
    }

    [Fact]
    public async Task Analyze_BuildsTheReviewWithCountsDiagnosticsAndSuppressedSteps()
    {
        var workbench = Workbench(Input);
        var notifications = 0;
        workbench.StateChanged += () => notifications++;

        await workbench.BuildReviewAsync();

        var summary = workbench.Result!.Summary;
        Assert.Equal(3, summary.TotalTestCases);
        Assert.Equal(new[] { "CheckCustomer_102", "CreateCustomer_101", "FilterOrders_103" }, summary.Flows.Select(f => f.Name));
        // TotalBlocks equals the sum of the per-flow block counts.
        Assert.Equal(summary.Flows.Sum(f => f.Blocks.Count), summary.TotalBlocks);
        Assert.Equal(2, summary.ActiveRowSelections);
        Assert.Equal(2, workbench.Diagnostics.Count);
        Assert.All(workbench.Diagnostics, d => Assert.Equal(DiagnosticSeverity.Warning, d.Severity));
        Assert.NotEmpty(summary.Flows.Single(f => f.Name == "FilterOrders_103").SuppressedSteps);
        Assert.Contains(workbench.Logs, line => line.Contains("Parsed 3 test case(s) in "));
        Assert.Equal("Analyze RSAT Files", workbench.LastActionTitle);
        Assert.Equal(ReviewWorkflowStage.Review, workbench.CurrentWorkflowStage);
        // After analysis the first flow is selected.
        Assert.Equal("CheckCustomer_102", workbench.SelectedFlow!.Name);
        Assert.True(notifications > 0);
    }

    [Fact]
    public async Task Navigation_SelectsFlowsBlocksDiagnosticsAndSuppressedSteps()
    {
        var workbench = Workbench(Input);
        await workbench.BuildReviewAsync();
        var orders = workbench.Result!.Summary.Flows.Single(f => f.Name == "FilterOrders_103");

        // Selecting a flow selects its Start block and queues that block for scrolling; consuming
        // clears the queue, so a second call returns null.
        workbench.SelectFlow(orders);
        Assert.Equal("Start", workbench.SelectedBlock!.Type);
        Assert.Equal(workbench.SelectedBlock.DomId, workbench.ConsumePendingScrollBlockDomId());
        Assert.Null(workbench.ConsumePendingScrollBlockDomId());

        var diagnostic = workbench.Diagnostics.Single(d => d.BlockType == "SetD365SelectRow");
        // Another flow is selected first, so SelectDiagnostic has to switch both flow and block.
        workbench.SelectFlow(workbench.Result.Summary.Flows[0]);
        workbench.SelectDiagnostic(diagnostic);
        Assert.Same(orders, workbench.SelectedFlow);
        Assert.Equal("Select Row", workbench.SelectedBlock!.Title);
        Assert.Same(diagnostic, workbench.SelectedDiagnostic);

        var step = orders.SuppressedSteps[0];
        workbench.SelectSuppressedStep(step);
        Assert.Same(step, workbench.SelectedSuppressedStep);
    }

    [Fact]
    public async Task Dependency_OpensTheProducerAndTheConsumingBlock()
    {
        var input = Path.Combine(_work, "input");
        foreach (var file in Directory.GetFiles(Input, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(input, Path.GetRelativePath(Input, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        var recording = Path.Combine(input, "102", "attachments", "CheckCustomer.xml");
        // Replacing the recorded value with a variable placeholder makes CheckCustomer_102 load a
        // variable that CreateCustomer_101 produces.
        File.WriteAllText(recording, File.ReadAllText(recording).Replace("<Value>Contoso</Value>", "<Value>{{CustomerName_101_Copy}}</Value>"));
        var workbench = Workbench(input);
        await workbench.BuildReviewAsync();

        var dependency = Assert.Single(workbench.Result!.Summary.Flows.SelectMany(f => f.Dependencies));
        Assert.Equal("CreateCustomer_101", dependency.ProducerFlowName);
        Assert.Equal(1, workbench.Result.Summary.VariableDependencies);

        workbench.SelectDependencyProducer(dependency);
        Assert.Equal("CreateCustomer_101", workbench.SelectedFlow!.Name);
        workbench.SelectDependencyConsumer(dependency);
        Assert.Equal("CheckCustomer_102", workbench.SelectedFlow!.Name);
        Assert.Equal(("LoadVariable", dependency.VariableName), (workbench.SelectedBlock!.Type, workbench.SelectedBlock.VariableName));

        // With RSAT's local store titling 101, the producer is still found by its folder id.
        var store = Path.Combine(_work, "store.tsv");
        // A tab-separated store row: folder id, title, suite.
        File.WriteAllText(store, "101\tCreate a customer\tSuite\n");
        // The previous value is restored in finally so later tests see the original environment.
        var previous = Environment.GetEnvironmentVariable("RSAT_LOCAL_STORE");
        Environment.SetEnvironmentVariable("RSAT_LOCAL_STORE", store);
        try
        {
            var titled = Workbench(input);
            // With NoLocal off, the store's title is added to the flow name, yet the dependency
            // still resolves.
            titled.Request.NoLocal = false;
            await titled.BuildReviewAsync();
            titled.SelectDependencyProducer(Assert.Single(titled.Result!.Summary.Flows.SelectMany(f => f.Dependencies)));
            Assert.Equal("CreateCustomer_101 Create a customer", titled.SelectedFlow?.Name);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RSAT_LOCAL_STORE", previous);
        }
    }

    [Fact]
    public void Page_FiltersSearchesAndWalksTheIssueQueue()
    {
        using var context = new BunitContext();
        // Loose mode lets the page's JS interop calls return defaults without setup.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // The page and the test resolve the same workbench from the bUnit container.
        Services(context.Services);
        var page = context.Render<Home>();
        var workbench = context.Services.GetRequiredService<MigrationWorkbenchService>();
        workbench.Request.InputFolder = Input;
        workbench.Request.NoLocal = true;

        // The primary button runs the analysis; the wait allows up to 30 seconds.
        page.Find("button.primary").Click();
        page.WaitForAssertion(() => Assert.True(workbench.HasResult), TimeSpan.FromSeconds(30));
        page.FindAll(".diagnostics-panel .section-toggle")[0].Click();
        page.FindAll(".diagnostics-panel .section-toggle")[^1].Click();

        Assert.Equal(2, page.FindAll(".diagnostic-item").Count);
        // Both diagnostics are warnings, so the Info filter shows none.
        page.FindAll(".diagnostics-panel .filter-button").Single(b => b.TextContent == "Info").Click();
        Assert.Empty(page.FindAll(".diagnostic-item"));
        page.FindAll(".diagnostics-panel .filter-button").Single(b => b.TextContent == "All").Click();
        page.Find("input[placeholder='Search issues']").Change("Select Row");
        Assert.Single(page.FindAll(".diagnostic-item"));
        page.Find("input[placeholder='Search issues']").Change(string.Empty);

        // Only FilterOrders_103 holds risky blocks.
        page.FindAll(".flow-filter-bar .filter-button").Single(b => b.TextContent == "Risky").Click();
        Assert.Equal("FilterOrders_103", Assert.Single(page.FindAll(".flow-row-title span:first-child")).TextContent);

        Assert.Equal("Select Row", workbench.SelectedDiagnostic!.BlockTitle);
        // The queue starts on its first issue, so Previous is disabled; after one Next the queue
        // is on its last issue and Next is disabled.
        Assert.True(Button(page, "Previous issue").HasAttribute("disabled"));
        Button(page, "Next issue").Click();
        Assert.Equal("D365ClickButton", workbench.SelectedBlock!.Type);
        Assert.True(Button(page, "Next issue").HasAttribute("disabled"));
        Button(page, "Previous issue").Click();
        Assert.Equal("Select Row", workbench.SelectedBlock!.Title);

        page.FindAll(".stat-button").Single(b => b.TextContent.Contains("Active Row")).Click();
        Assert.Contains("Showing active-row items", page.Find(".diagnostics-panel .info-panel").TextContent);
        // No diagnostic falls under Unmigrated.
        page.FindAll(".stat-button").Single(b => b.TextContent.Contains("Unmigrated")).Click();
        Assert.Empty(page.FindAll(".diagnostic-item"));

        // Export stops at the logins' missing usernames; a package that isn't ready and still has
        // issues shows the Review stage.
        Button(page, "Export Package").Click();
        Assert.True(workbench.HasPreflightIssues && workbench.HasDiagnostics);
        Assert.Equal("Review", page.Find(".workflow-compact-chip.active").TextContent);
    }

    private static AngleSharp.Dom.IElement Button(IRenderedComponent<Home> page, string text)
        => page.FindAll("button").Single(b => b.TextContent.Trim() == text);
}
