/*
 * Drives MigrationWorkbenchService the way the Studio page does: each test builds a fresh review
 * over the shared RSAT input through ReviewAsync, then edits, deletes, restores, undoes or
 * exports. Edits always go through Edit, which selects the block, changes it and then tracks the
 * change. Nothing reaches the migration assets until one of the apply calls runs, so tests first
 * check what is pending and then check what was applied. AssetText reads back what apply wrote
 * into the assets. The export test opens the written zip and checks the workbook rows. Dispose
 * releases the provider and the per-test work folder.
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
/// The Studio's review edits (job 9: edit, bulk scope, login propagation, apply, reset) and block
/// deletion (job 10: delete prompt, apply, restore, undo and redo), driven through the workbench
/// as the page drives it, over data/rsat-input (flows CheckCustomer_102, CreateCustomer_101,
/// FilterOrders_103). MigrationService keeps a static trace registry, so the class runs serially.
/// </summary>
[Collection("Serial")]
public class StudioEditTests : IDisposable
{
    /// <summary>
    /// The flow most tests edit; the other two flows only appear where scope or propagation reaches
    /// them.
    /// </summary>
    private const string Orders = "FilterOrders_103";
    private static readonly string Input = TestData.Input;
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own temp folder for dialogs,
    /// preferences, the zip and temp files.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("StudioEditTests-").FullName;
    /// <summary>
    /// Set by ReviewAsync; nullable because a test can fail before building it and Dispose must
    /// still run.
    /// </summary>
    private ServiceProvider? _provider;

    public void Dispose()
    {
        // The provider is disposed before the folder it was configured with is deleted.
        _provider?.Dispose();
        Directory.Delete(_work, recursive: true);
    }

    [Fact]
    public async Task Job9_EditAndApply_WritesAssetsAndRefreshesSummary()
    {
        var workbench = await ReviewAsync();
        var summary = workbench.Result!.Summary;
        var diagnosticsBefore = workbench.Diagnostics.Count;
        // Baseline for the first test: two active-row selections and two risky blocks, so the
        // later (1, 1) shows that exactly one block lost its risk.
        Assert.Equal((2, 2), (summary.ActiveRowSelections, summary.RiskyBlocks));

        // Two edits to the same block pile up as pending changes; the first switches the row
        // selection strategy to index, the second sets the row.
        var selectRow = Edit(workbench, Orders, "Select Row", block => block.RowSelectionMode = "index");
        Edit(workbench, Orders, "Select Row", block => block.RowIndexValue = "2");
        // Untick the grid and change the row in one apply: the locator has no grid left to set the
        // row on, which used to throw.
        var lines = Edit(workbench, Orders, "Select Row Lines", block => block.UseGridLocator = false);
        Edit(workbench, Orders, "Select Row Lines", block => block.RowIndexValue = "4");
        // Both blocks are still only pending here; the assets are unchanged until the apply below.
        Assert.True(workbench.HasPendingSelectedBlockChanges());
        await workbench.ApplySelectedBlockEdits();

        Assert.True(workbench.ShowApplySummary && !workbench.ShowLoginPropagationPrompt);
        Assert.Equal("Review updated", workbench.StatusMessage);
        // Each applied block lists its change labels; two tracked edits on one block give two
        // labels.
        Assert.Equal(new[] { "Row selection mode", "Row index" }, workbench.AppliedBlocksSummary.Single(item => item.Title == "Select Row").Changes);
        Assert.Equal(new[] { "Remove grid locator", "Row index" }, workbench.AppliedBlocksSummary.Single(item => item.Title == "Select Row Lines").Changes);
        Assert.All(new[] { selectRow, lines }, block => Assert.True(block.IsEdited && !workbench.HasPendingChangesForBlock(block)));
        // The row index lands in the assets as text, found through the block's RowIndex property.
        Assert.Equal("2", AssetText(workbench.Result, selectRow, "RowIndex"));
        Assert.Equal("4", AssetText(workbench.Result, lines, "RowIndex"));
        // The locator JSON stored in the assets matches the block's own LocatorJson after apply.
        Assert.Equal(selectRow.LocatorJson, AssetText(workbench.Result, selectRow, "HeadlessRecorderLocator"));
        Assert.Contains("\"RowIndex\":2,\"Strategy\":\"index\"", selectRow.LocatorJson);
        Assert.Contains("\"RowIndex\":4", lines.LocatorJson);
        // The active-row block became an explicit row, so its risk and its diagnostic are gone.
        Assert.Equal((1, 1), (summary.ActiveRowSelections, summary.RiskyBlocks));
        // One fewer diagnostic, matching the one block whose active-row risk went away.
        Assert.Equal(diagnosticsBefore - 1, workbench.Diagnostics.Count);
    }

    [Fact]
    public async Task Job10_DeleteThroughPrompt_ApplyThenRestore()
    {
        var workbench = await ReviewAsync();
        // The Start block cannot be deleted: prompting for it never opens the dialog.
        workbench.PromptDeleteBlock(Block(workbench, Orders, "Start"));
        Assert.False(workbench.ShowDeleteBlockPrompt);
        // Login and blocks that already have warnings still open the prompt, but with a warning
        // listed first.
        workbench.PromptDeleteBlock(Block(workbench, Orders, "Login"));
        Assert.Contains(workbench.PendingDeleteWarnings, warning => warning.StartsWith("This is the login block"));
        workbench.PromptDeleteBlock(Block(workbench, Orders, "Click to follow the link in the Sales order field."));
        Assert.Contains(workbench.PendingDeleteWarnings, warning => warning.StartsWith("This block already has migration warnings"));
        // Closes the prompt so the next delete starts clean.
        workbench.DismissDeleteBlockPrompt();

        var block = Block(workbench, Orders, "Click Customer account");
        workbench.PromptDeleteBlock(block);
        Assert.True(workbench.ShowDeleteBlockPrompt);
        // A plain click block opens the prompt with no warnings.
        Assert.Equal(("Click Customer account", 0), (workbench.PendingDeleteBlockTitle, workbench.PendingDeleteWarnings.Count));
        // Confirming only marks the block deleted and pending, and records an undo step; the
        // assets change at ApplyAllPendingDeletions.
        workbench.ConfirmDeleteSelectedBlock();
        Assert.True(block.IsDeleted && workbench.HasPendingDeletionChanges && !workbench.ShowDeleteBlockPrompt);
        Assert.Equal("Delete block", workbench.UndoDescription);

        await workbench.ApplyAllPendingDeletions();
        Assert.Equal(new[] { "Delete block" }, workbench.AppliedBlocksSummary.Single().Changes);
        // After apply nothing is pending, and the block counts as deleted.
        Assert.Equal((false, 1), (workbench.HasPendingDeletionChanges, workbench.GetDeletedBlockCount()));

        // RestoreSelectedBlock acts on the selected block; the assertions below show that is the
        // deleted one.
        workbench.RestoreSelectedBlock();
        Assert.Equal(new[] { "Restore block" }, workbench.GetPendingChangeLabelsForSelectedBlock());
        // A restore is a pending change that goes through the same apply as field edits.
        await workbench.ApplySelectedBlockEdits();
        Assert.False(block.IsDeleted || workbench.HasPendingChangesForBlock(block));
        Assert.Equal(0, workbench.GetDeletedBlockCount());
    }

    /// <summary>
    /// Scope none changes only the source block, selectedFlow also changes matches in the same
    /// flow, and allFlows changes matches in every flow.
    /// </summary>
    [Theory]
    [InlineData("none", false, false)]
    [InlineData("selectedFlow", true, false)]
    [InlineData("allFlows", true, true)]
    public async Task BulkEditScope_DecidesWhichMatchingBlocksTakeTheEdit(string scope, bool sameFlowCopied, bool otherFlowCopied)
    {
        var workbench = await ReviewAsync();
        Assert.Equal("none", workbench.BulkEditScope);
        // "Click Modules" of CreateCustomer_101 matches the one of FilterOrders_103; "Sales orders"
        // is made a match in the same flow by giving it the same title and control.
        var peer = Edit(workbench, Orders, "Sales orders", block => (block.Title, block.ControlName) = ("Click Modules", "Modules"));
        await workbench.ApplySelectedBlockEdits();
        var source = Edit(workbench, Orders, "Click Modules", block => (block.LocatorStrategy, block.Title) = ("#modules", "Open modules"));
        var otherFlow = Block(workbench, "CreateCustomer_101", "Click Modules");

        // The scope is read at apply time, after the source edit is tracked.
        workbench.BulkEditScope = scope;
        await workbench.ApplySelectedBlockEdits();

        Assert.Equal("#modules", source.LocatorStrategy);
        Assert.Equal(sameFlowCopied, (peer.LocatorStrategy, peer.Title) == ("#modules", "Open modules"));
        Assert.Equal(otherFlowCopied, (otherFlow.LocatorStrategy, otherFlow.Title) == ("#modules", "Open modules"));
        // One summary entry per block that took the edit: allFlows gives 1 + 1 + 1 = 3, none gives
        // 1.
        Assert.Equal(1 + (sameFlowCopied ? 1 : 0) + (otherFlowCopied ? 1 : 0), workbench.AppliedBlocksSummary.Count);
        // Whatever the scope, apply leaves no block with pending changes.
        Assert.DoesNotContain(workbench.Result!.Summary.Flows.SelectMany(flow => flow.Blocks), workbench.HasPendingChangesForBlock);
    }

    [Theory]
    [InlineData("all", 3)]
    [InlineData("selectedFlow", 1)]
    [InlineData("dismiss", 0)]
    public async Task LoginEdit_PromptsForAllLoginBlocks_EachAnswerAppliesItsScope(string answer, int updated)
    {
        var workbench = await ReviewAsync();
        // One login block per flow, so three logins in all.
        var login = Edit(workbench, Orders, "Login", block => block.UsernameValue = "tester");
        await workbench.ApplySelectedBlockEdits();
        // The first apply doesn't write a login edit: it opens a prompt that targets all three
        // logins and leaves the edited block not yet edited.
        Assert.Equal((true, 3, false), (workbench.ShowLoginPropagationPrompt, workbench.LoginPropagationTargetCount, login.IsEdited));

        // "all" updates three logins, "selectedFlow" updates one, and dismiss updates none but
        // keeps the edit pending.
        if (answer == "all") await workbench.ConfirmApplyLoginEditsToAll();
        else if (answer == "selectedFlow") await workbench.ApplyLoginEditsToSelectedFlowOnly();
        else workbench.DismissLoginPropagationPrompt();

        Assert.False(workbench.ShowLoginPropagationPrompt);
        var logins = workbench.Result!.Summary.Flows.SelectMany(flow => flow.Blocks).Where(block => block.Type == "StartD365Browser").ToList();
        // Counts only logins where the flag, the field and the asset text all carry the new
        // username.
        Assert.Equal(updated, logins.Count(block => block.IsEdited && block.UsernameValue == "tester" && AssetText(workbench.Result, block, "UserName") == "tester"));
        Assert.Equal(updated, workbench.AppliedBlocksSummary.Count(item => item.Changes.SequenceEqual(new[] { "Username" })));
        // Only the dismiss answer leaves the edited login pending.
        Assert.Equal(updated == 0, workbench.HasPendingChangesForBlock(login));
    }

    [Fact]
    public async Task ResetUndoRedo_StepThroughHistoryInOrder_WithinItsLimits()
    {
        var workbench = await ReviewAsync();
        Assert.False(workbench.CanUndoReviewChange || workbench.CanRedoReviewChange);
        // Each tracked edit records a history state; the undo description uses the block's title
        // after the edit, so the rename shows as "Filter".
        var filter = Edit(workbench, Orders, "Set Filter", block => block.TextValue = "US-002");
        Edit(workbench, Orders, "Set Filter", block => block.Title = "Filter");
        Assert.Equal("Edit 'Filter'", workbench.UndoDescription);
        // Reset reverts both fields and records its own history step, named after the title it
        // restores.
        workbench.ResetSelectedBlockEdits();
        Assert.Equal(("Set Filter", "US-001", false), (filter.Title, filter.TextValue, workbench.HasPendingSelectedBlockChanges()));

        var steps = new List<(string, string, string)>();
        // Each undo records the state after it and the redo description, which names the change
        // just undone; three steps lead back to the start.
        while (workbench.CanUndoReviewChange)
        {
            workbench.UndoReviewChange();
            steps.Add((filter.Title, filter.TextValue, workbench.RedoDescription));
        }

        Assert.Equal(new[]
        {
            ("Filter", "US-002", "Reset 'Set Filter'"),
            ("Set Filter", "US-002", "Edit 'Filter'"),
            ("Set Filter", "US-001", "Edit 'Set Filter'")
        }, steps);
        // The first state selects CheckCustomer_102; undo shows the block whose change it undid.
        Assert.Equal((Orders, filter), (workbench.SelectedFlow!.Name, workbench.SelectedBlock));
        // Nothing is left to undo, so this call leaves the values as they are.
        workbench.UndoReviewChange();
        Assert.Equal("US-001", filter.TextValue);

        // Two redos reapply both edits, which leaves the reset as the next redo.
        workbench.RedoReviewChange();
        workbench.RedoReviewChange();
        Assert.Equal(("Filter", "US-002", "Reset 'Set Filter'"), (filter.Title, filter.TextValue, workbench.RedoDescription));
        // A new edit after undoing drops the redo branch.
        Edit(workbench, Orders, "Filter", block => block.TextValue = "US-003");
        Assert.False(workbench.CanRedoReviewChange);

        // At most 50 states are kept, so 60 more edits leave 49 undo steps.
        for (var index = 0; index < 60; index++) Edit(workbench, Orders, "Filter", block => block.TextValue = $"US-{index:000}-x");

        // Sixty edits give states US-000-x to US-059-x; keeping 50 leaves US-010-x to US-059-x, so
        // 49 undos end on US-010-x.
        var undoCount = 0;
        for (; workbench.CanUndoReviewChange; undoCount++) workbench.UndoReviewChange();
        Assert.Equal(49, undoCount);
        Assert.Equal("US-010-x", filter.TextValue);
    }

    [Fact]
    public async Task Export_AfterEditsAndDeletion_RejectsBadRowThenWritesEditsAndPerFlowChains()
    {
        var workbench = await ReviewAsync();
        // The URL, username and password are set on one login and then sent to all three logins by
        // the propagation answer.
        Edit(workbench, Orders, "Login", block => (block.UrlValue, block.UsernameValue, block.PasswordValue) = ("https://env.example.test/", "tester", "secret"));
        await workbench.ApplySelectedBlockEdits();
        await workbench.ConfirmApplyLoginEditsToAll();
        // A non-numeric row index is accepted at apply; only the export preflight rejects it.
        Edit(workbench, Orders, "Select Row Lines", block => block.RowIndexValue = "abc");
        await workbench.ApplySelectedBlockEdits();

        await workbench.ExportPackageAsync();
        // A failed preflight stops before any zip is written.
        Assert.Equal(("Preflight failed", false), (workbench.StatusMessage, File.Exists(workbench.Request.ZipFilePath)));
        Assert.Contains(workbench.PreflightIssues, issue => issue.BlockTitle == "Select Row Lines" && issue.Message.StartsWith("Enter a numeric row index"));

        // With a valid row and one block deleted, preflight passes; on failure, ErrorMessage
        // becomes the assertion text.
        Edit(workbench, Orders, "Select Row Lines", block => block.RowIndexValue = "3");
        await workbench.ApplySelectedBlockEdits();
        workbench.PromptDeleteBlock(Block(workbench, Orders, "Click Customer account"));
        workbench.ConfirmDeleteSelectedBlock();
        await workbench.ApplyAllPendingDeletions();
        await workbench.ExportPackageAsync();
        Assert.True(workbench.HasExportedCurrentPackage, workbench.ErrorMessage);

        using var archive = ZipFile.OpenRead(workbench.Request.ZipFilePath);
        var buffer = new MemoryStream();
        // The entry stream is copied into a MemoryStream because ClosedXML needs a seekable
        // stream, and zip entry streams cannot seek.
        using (var stream = archive.Entries.Single(entry => entry.FullName.EndsWith(".xlsx")).Open()) stream.CopyTo(buffer);
        using var workbook = new XLWorkbook(buffer);
        // Rows come back as string arrays indexed by column; the indices below are the ones these
        // sheets use for title, flow, ids and keys.
        var blocks = TestData.Rows(workbook, "BuildingBlockInfo6");
        var properties = TestData.Rows(workbook, "FlowPropertyInfo7");
        // headers maps each Header property's id to its owning block; flowOfBlock maps each block
        // id to its flow.
        var headers = properties.Where(p => p[3] == "Header").ToDictionary(p => p[12], p => p[0]);
        var flowOfBlock = blocks.ToDictionary(b => b[8], b => b[6]);
        var connections = TestData.Rows(workbook, "ConnectedPropertyInfo8");
        // Per-flow block counts, with the deleted block already gone from its flow.
        Assert.Equal(new[] { 5, 9, 13 }, blocks.GroupBy(b => b[6]).Select(g => g.Count()));
        Assert.DoesNotContain(blocks, b => b[0] == "Click Customer account");
        // One chain per flow: blocks - 1 header links each, none from one flow into the next.
        Assert.Equal(blocks.Count - 3, connections.Count);
        // Both ends of every link resolve, through header and block, to the same flow.
        Assert.All(connections, c => Assert.Equal(flowOfBlock[headers[c[0]]], flowOfBlock[headers[c[1]]]));
        var texts = TestData.Rows(workbook, "LTextEntity29").ToDictionary(r => r[1], r => r[0]);
        // The username text appears once per login, three times in all.
        Assert.Equal(3, texts.Values.Count(text => text == "tester"));
        // Each login's URL is the text its Url property's TokenizedText child points at.
        var urlIds = blocks.Where(b => b[0] == "Login").Select(b => properties.Single(p => p[0] == b[8] && p[4] == "Url")[12]).ToList();
        Assert.Equal(3, urlIds.Count);
        Assert.All(urlIds, urlId => Assert.Equal("https://env.example.test/", texts[properties.Single(p => p[1] == urlId && p[4] == "TokenizedText")[7]]));
        // The Select Row Lines block's RowIndex property points at a text entity holding "3".
        var linesId = blocks.Single(b => b[0] == "Select Row Lines")[8];
        var rowIndexId = properties.Single(p => p[0] == linesId && p[4] == "RowIndex")[12];
        Assert.Equal("3", texts[properties.Single(p => p[1] == rowIndexId)[7]]);
        // The locator JSON text also carries the new row.
        Assert.Contains(texts.Values, text => text.Contains("\"RowIndex\":3,"));
    }

    /// <summary>The workbench as Program.cs builds it for one circuit, after Analyze RSAT Files.</summary>
    private async Task<MigrationWorkbenchService> ReviewAsync()
    {
        // The dialog folder and the preferences file live in the work folder, so the tests write
        // nothing outside it.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        { ["Studio:DialogFolder"] = _work, ["Studio:PreferencesPath"] = Path.Combine(_work, "prefs.json") }).Build();
        // Each test calls ReviewAsync once, so only one provider needs disposing.
        _provider = new ServiceCollection().AddStudioServices(configuration).BuildServiceProvider();
        // Resolved from a scope, as one page circuit resolves it.
        var workbench = _provider.CreateScope().ServiceProvider.GetRequiredService<MigrationWorkbenchService>();
        workbench.Request.InputFolder = Input;
        workbench.Request.ZipFilePath = Path.Combine(_work, "out.zip");
        workbench.Request.TempFolder = Path.Combine(_work, "tmp");
        // NoLocal keeps flow names to their folder ids and does not read RSAT's local store.
        workbench.Request.NoLocal = true;
        await workbench.BuildReviewAsync();
        // On failure, the workbench's error becomes the assertion message.
        Assert.True(workbench.HasResult, workbench.ErrorMessage);
        return workbench;
    }

    /// <summary>
    /// First, not Single, so when two blocks share a title the earlier one in the flow is picked.
    /// </summary>
    private static BlockReviewItem Block(MigrationWorkbenchService workbench, string flow, string title)
        => workbench.Result!.Summary.Flows.Single(f => f.Name == flow).Blocks.First(b => b.Title == title);

    /// <summary>Selects the block and changes it the way one edit field of the page does.</summary>
    private static BlockReviewItem Edit(MigrationWorkbenchService workbench, string flow, string title, Action<BlockReviewItem> change)
    {
        var block = Block(workbench, flow, title);
        // The block is selected first so that TrackSelectedBlockEdit records the change against
        // it.
        workbench.SelectBlock(block);
        change(block);
        workbench.TrackSelectedBlockEdit();
        return block;
    }

    /// <summary>The text a block's property holds in the assets, plain or on its tokenized child.</summary>
    private static string? AssetText(MigrationRunResult result, BlockReviewItem block, string key)
    {
        var assets = result.Assets!;
        // The property is found by owning block and key; without its own ValueId, its one child
        // with a ValueId (the tokenized form) holds the text reference.
        var property = assets.FlowProperties.Single(p => p.ParentBuildingBlockId == block.BuildingBlockId && p.Key == key);
        var valueId = property.ValueId ?? assets.FlowProperties.Single(p => p.ParentFlowPropertyId == property.Id && p.ValueId != null).ValueId;
        // Null when no text entity matches.
        return assets.LTextEntities.SingleOrDefault(text => text.Id == valueId)?.Value;
    }

}
