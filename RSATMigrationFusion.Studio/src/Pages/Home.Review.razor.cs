/*
 * Turns the workbench service's review state into the lists, counts, badges and navigation this
 * page shows. The page subscribes to the workbench's StateChanged event when it initializes and
 * unsubscribes in Dispose. Each event re-runs resolved-flow tracking and then re-renders. The
 * issue queue, its counts, its flow groups and next/previous navigation are computed properties
 * that re-evaluate one filter chain on every access: summary category, then severity, then search
 * text. After every render the page asks the workbench for a pending block to scroll to and
 * scrolls to it through JS interop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using RSATMigrationFusion.Services;
using RSATMigrationFusion.Studio.Services;

namespace RSATMigrationFusion.Studio.Pages;

/// <summary>
/// The page's own view logic: filters, searches, the issue queue, summary focus, badges, the
/// block context menu and which edit fields a block type shows.
/// </summary>
public partial class Home
{
    /// <summary>
    /// A null SelectedFlowFilter means no filter, because the switch in FilteredFlows falls to its
    /// default and keeps every flow.
    /// </summary>
    private enum FlowFilter
    {
        HasIssues,
        Risky,
        Unmigrated,
        Deleted
    }

    /// <summary>
    /// Deleted is the only choice; a null SelectedBlockFilter shows every block of the selected
    /// flow.
    /// </summary>
    private enum BlockFilter
    {
        Deleted
    }

    private sealed record StateBadge(string Label, string CssClass);

    private sealed record SummaryGroupItem(string FlowName, int Count);

    private sealed record SummaryBlockGroup(string FlowName, IReadOnlyList<DiagnosticItem> Diagnostics);

    private sealed record DependencyDisplayGroup(
        string VariableName,
        string ProducerTestCaseId,
        string ProducerFlowName,
        IReadOnlyList<DependencyReviewItem> Consumers);

    private sealed record LoginSummaryGroup(int Count, IReadOnlyList<string> Changes, IReadOnlyList<AppliedBlockSummaryItem> Items);

    /// <summary>
    /// ShowResolvedJustNow is cleared on older entries whenever a newer flow resolves, so at most
    /// one entry carries it.
    /// </summary>
    private sealed class ResolvedFlowState
    {
        public string FlowName { get; init; } = string.Empty;
        public bool ShowResolvedJustNow { get; set; }
    }

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    private string FlowSearchText = string.Empty;
    private string BlockSearchText = string.Empty;
    private string DiagnosticSearchText = string.Empty;
    private string SummaryFocusHeading = string.Empty;
    private string SummaryFocusDescription = string.Empty;
    /// <summary>
    /// Holds every flow that had at least one diagnostic since the current review was loaded,
    /// compared case-insensitively. It only grows until ReviewLoadVersion changes.
    /// </summary>
    private readonly HashSet<string> _flowsWithIssues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept oldest first; RecentlyResolvedFlows reads it from the end.
    /// </summary>
    private readonly List<ResolvedFlowState> _resolvedFlows = new();

    protected override void OnInitialized()
    {
        // This subscription is paired with the unsubscribe in Dispose, so events stop reaching the
        // page once it is gone.
        Workbench.StateChanged += OnWorkbenchStateChanged;
        // The first call records the flows that already have diagnostics, so a flow whose issues
        // later disappear can be counted as resolved.
        TrackResolvedFlows();
    }

    public void Dispose() => Workbench.StateChanged -= OnWorkbenchStateChanged;

    // The workbench raises this from background threads too, so the render goes through the
    // renderer's own context.
    private void OnWorkbenchStateChanged() => _ = InvokeAsync(() =>
    {
        TrackResolvedFlows();
        StateHasChanged();
    });

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This runs after every render, not only the first, so a scroll requested by a later
        // selection is handled after the block's element has been rendered.
        var blockDomId = Workbench.ConsumePendingScrollBlockDomId();
        if (blockDomId is not null)
        {
            await JS.InvokeVoidAsync("scrollBlockIntoView", blockDomId);
        }
    }

    /// <summary>
    /// A flow that had issues in this review and has none now counts as resolved; a new review
    /// starts the count again.
    /// </summary>
    private void TrackResolvedFlows()
    {
        // A changed load version means another review was opened. Flows from the old review must
        // not be reported as resolved in the new one.
        if (_lastSeenReviewLoadVersion != Workbench.ReviewLoadVersion)
        {
            _lastSeenReviewLoadVersion = Workbench.ReviewLoadVersion;
            _flowsWithIssues.Clear();
            _resolvedFlows.Clear();
        }

        var currentFlows = Workbench.Diagnostics.Select(diagnostic => diagnostic.FlowName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A flow that was resolved but has diagnostics again leaves the resolved list. It stays in
        // _flowsWithIssues, so it can resolve a second time.
        _resolvedFlows.RemoveAll(flow => currentFlows.Contains(flow.FlowName));
        // ToList snapshots the candidates before the loop adds to _resolvedFlows, which the filter
        // reads. Example: flows A and B had issues and only B still has diagnostics, so A is
        // appended with ShowResolvedJustNow set. If a later call finds no diagnostics at all, B is
        // appended and A's flag is cleared.
        foreach (var flowName in _flowsWithIssues.Where(flowName => !currentFlows.Contains(flowName) &&
                     !_resolvedFlows.Any(flow => string.Equals(flow.FlowName, flowName, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            // When several flows resolve in one call, only the last one appended keeps the flag.
            _resolvedFlows.ForEach(flow => flow.ShowResolvedJustNow = false);
            _resolvedFlows.Add(new ResolvedFlowState { FlowName = flowName, ShowResolvedJustNow = true });
        }

        // The union comes after the comparison, so a flow that first shows issues in this call can
        // only resolve on a later call.
        _flowsWithIssues.UnionWith(currentFlows);
    }

    /// <summary>
    /// Gives the newest first, capped at MaxRecentlyResolvedFlows. With resolved entries A, B, C, D
    /// and a cap of 3, the result is D, C, B.
    /// </summary>
    private IEnumerable<ResolvedFlowState> RecentlyResolvedFlows => _resolvedFlows.TakeLast(MaxRecentlyResolvedFlows).Reverse();

    /// <summary>
    /// Counts every flow resolved since the review was loaded, without the cap that
    /// RecentlyResolvedFlows applies.
    /// </summary>
    private int ResolvedThisSessionCount => _resolvedFlows.Count;

    /// <summary>
    /// This is the issue queue, and it keeps the order given by GetDiagnosticsForCategory. A null
    /// severity lets every severity through. Whitespace-only search text is ignored. Otherwise the
    /// trimmed text is matched case-insensitively as a substring of the flow name, block title,
    /// block type or message.
    /// </summary>
    private IEnumerable<DiagnosticItem> ReviewableDiagnostics => Workbench.GetDiagnosticsForCategory(ActiveSummaryCategory)
        .Where(diagnostic => SelectedSeverity is null || diagnostic.Severity == SelectedSeverity)
        .Where(diagnostic => string.IsNullOrWhiteSpace(DiagnosticSearchText) ||
                             new[] { diagnostic.FlowName, diagnostic.BlockTitle, diagnostic.BlockType, diagnostic.Message }
                                 .Any(text => text.Contains(DiagnosticSearchText.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Each count re-enumerates the whole filter chain, so it always agrees with the queue as it is
    /// shown.
    /// </summary>
    private int IssueQueueItemCount => ReviewableDiagnostics.Count();

    private int IssueQueueFlowCount => ReviewableDiagnostics.Select(diagnostic => diagnostic.FlowName).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>
    /// GroupBy keeps flows in the order they first appear in the queue. Each group's name takes the
    /// casing of that flow's first diagnostic.
    /// </summary>
    private IEnumerable<SummaryGroupItem> GroupedSummaryDiagnostics => ReviewableDiagnostics
        .GroupBy(diagnostic => diagnostic.FlowName, StringComparer.OrdinalIgnoreCase)
        .Select(group => new SummaryGroupItem(group.Key, group.Count()));

    private IEnumerable<SummaryBlockGroup> MatchingBlockGroups => ReviewableDiagnostics
        .GroupBy(diagnostic => diagnostic.FlowName, StringComparer.OrdinalIgnoreCase)
        .Select(group => new SummaryBlockGroup(group.Key, group.ToList()));

    /// <summary>
    /// HasIssues checks all workbench diagnostics, not the filtered queue, so the category,
    /// severity and search settings do not change which flows it keeps. Search here matches the
    /// flow name only.
    /// </summary>
    private IEnumerable<FlowReviewItem> FilteredFlows => (Workbench.Result?.Summary.Flows ?? new List<FlowReviewItem>())
        .Where(flow => SelectedFlowFilter switch
        {
            FlowFilter.HasIssues => Workbench.Diagnostics.Any(diagnostic => string.Equals(diagnostic.FlowName, flow.Name, StringComparison.OrdinalIgnoreCase)),
            FlowFilter.Risky => flow.RiskyBlocks > 0,
            FlowFilter.Unmigrated => flow.UnmigratedBlocks > 0,
            FlowFilter.Deleted => Workbench.GetDeletedBlockCount(flow) > 0,
            _ => true
        })
        .Where(flow => string.IsNullOrWhiteSpace(FlowSearchText) || flow.Name.Contains(FlowSearchText.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// With no selected flow the list is empty. A missing source step counts as an empty
    /// description for the search.
    /// </summary>
    private IEnumerable<BlockReviewItem> FilteredBlocks => (Workbench.SelectedFlow?.Blocks ?? new List<BlockReviewItem>())
        .Where(block => SelectedBlockFilter != BlockFilter.Deleted || block.IsDeleted)
        .Where(block => string.IsNullOrWhiteSpace(BlockSearchText) ||
                        new[] { block.Title, block.Type, block.SourceStep?.Description ?? string.Empty }
                            .Any(text => text.Contains(BlockSearchText.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Flow names are grouped case-insensitively but block titles ordinally, so "Login" and "login"
    /// become separate block groups. A blank flow name becomes "Package" and a blank block title
    /// "Settings". The count is the flow's total number of issues.
    /// </summary>
    private IEnumerable<PreflightFlowGroup> GroupedPreflightIssues => Workbench.PreflightIssues
        .GroupBy(issue => issue.FlowName, StringComparer.OrdinalIgnoreCase)
        .Select(flowGroup => new PreflightFlowGroup(
            string.IsNullOrWhiteSpace(flowGroup.Key) ? "Package" : flowGroup.Key,
            flowGroup.Count(),
            flowGroup.GroupBy(issue => issue.BlockTitle, StringComparer.Ordinal)
                .Select(blockGroup => new PreflightBlockGroup(
                    string.IsNullOrWhiteSpace(blockGroup.Key) ? "Settings" : blockGroup.Key,
                    blockGroup.ToList()))
                .ToList()));

    private RiskReviewDetails? SelectedRiskDetails => Workbench.GetRiskReviewDetails(Workbench.SelectedBlock);

    private IReadOnlyList<string> SelectedPendingChangeLabels => Workbench.GetPendingChangeLabelsForSelectedBlock();

    /// <summary>
    /// The changed fields collapse only from five labels up; four still show in full.
    /// </summary>
    private bool ShouldCollapseChangedFields() => SelectedPendingChangeLabels.Count > 4;

    private bool ShowImportSettings => Workbench.ImportToControllerEnabled;

    /// <summary>
    /// Invariant formatting keeps a dot as the decimal separator in every culture. For example,
    /// 12.5 gives "12.5px" and not "12,5px", which CSS would reject.
    /// </summary>
    private string BlockContextMenuStyle => FormattableString.Invariant($"left: {BlockContextMenuX}px; top: {BlockContextMenuY}px;");

    private LoginSummaryGroup? GroupedLoginSummary
    {
        get
        {
            // All login summaries merge into one group with their change labels de-duplicated. The
            // result is null when there are none, so that group can be skipped.
            var loginItems = Workbench.AppliedBlocksSummary.Where(IsLoginSummary).ToList();
            return loginItems.Count == 0
                ? null
                : new LoginSummaryGroup(loginItems.Count, loginItems.SelectMany(item => item.Changes).Distinct().ToList(), loginItems);
        }
    }

    private IEnumerable<AppliedBlockSummaryItem> NonLoginAppliedSummaries => Workbench.AppliedBlocksSummary.Where(item => !IsLoginSummary(item));

    private static bool IsLoginSummary(AppliedBlockSummaryItem item) => string.Equals(item.Type, "StartD365Browser", StringComparison.OrdinalIgnoreCase);

    private static string CollapseLabel(bool expanded) => expanded ? "Collapse" : "Expand";

    private void ToggleAdvanced() => ShowAdvanced = !ShowAdvanced;

    private void SetSeverityFilter(DiagnosticSeverity? severity) => SelectedSeverity = severity;

    private void SetFlowFilter(FlowFilter? filter) => SelectedFlowFilter = filter;

    private void SetBlockFilter(BlockFilter? filter) => SelectedBlockFilter = filter;

    private void ShowOverview()
    {
        // A null category makes ReviewableDiagnostics ask the workbench for the uncategorised
        // list.
        ActiveSummaryCategory = null;
        SummaryFocusHeading = string.Empty;
        SummaryFocusDescription = string.Empty;
        if (Workbench.Result?.Summary.Flows.FirstOrDefault() is { } flow)
        {
            Workbench.SelectFlow(flow);
        }
    }

    /// <summary>
    /// Shows the category's issues and opens the first of them in the review area.
    /// </summary>
    private void FocusSummaryCategory(SummaryCategory category)
    {
        ActiveSummaryCategory = category;
        (SummaryFocusHeading, SummaryFocusDescription) = GetSummaryFocusGuidance(category);
        ShowDiagnosticsSection = true;
        ShowDiagnosticItemsSection = true;

        var diagnostics = Workbench.Diagnostics;
        // Only these three categories pick a diagnostic here; Dependencies and Deleted fall
        // through to the branches below.
        var first = category switch
        {
            SummaryCategory.Unmigrated => GetFirstUnmigratedDiagnostic(diagnostics),
            SummaryCategory.Risky => GetFirstRiskDiagnostic(diagnostics),
            SummaryCategory.ActiveRow => GetFirstActiveRowInferenceDiagnostic(diagnostics),
            _ => null
        };

        if (first is not null)
        {
            Workbench.SelectDiagnostic(first);
        }
        else if (category == SummaryCategory.Dependencies &&
                 diagnostics.SelectMany(diagnostic => diagnostic.Dependencies).FirstOrDefault() is { } dependency)
        {
            Workbench.SelectDependencyConsumer(dependency);
        }
        else if (category == SummaryCategory.Deleted &&
                 Workbench.Result?.Summary.Flows.SelectMany(flow => flow.Blocks).FirstOrDefault(block => block.IsDeleted) is { } deletedBlock)
        {
            Workbench.SelectBlock(deletedBlock);
        }
    }

    private void FocusSummaryGroup(string flowName)
    {
        // Searches the filtered queue, so with a search active the first issue of the flow that
        // still matches is opened. When none matches, nothing happens.
        if (ReviewableDiagnostics.FirstOrDefault(diagnostic => string.Equals(diagnostic.FlowName, flowName, StringComparison.OrdinalIgnoreCase)) is { } diagnostic)
        {
            Workbench.SelectDiagnostic(diagnostic);
        }
    }

    private void FocusResolvedFlow(string flowName)
    {
        if (Workbench.Result?.Summary.Flows.FirstOrDefault(flow => string.Equals(flow.Name, flowName, StringComparison.OrdinalIgnoreCase)) is { } flow)
        {
            Workbench.SelectFlow(flow);
        }
    }

    /// <summary>
    /// The result is -1 when nothing is selected or the selection is not in the current queue. For
    /// a queue of three with nothing selected, the next issue is index 0 and previous is disabled.
    /// At index 2, next is disabled because 2 &lt; 2 is false.
    /// </summary>
    private int GetSelectedIssueIndex() => Workbench.SelectedDiagnostic is null
        ? -1
        : ReviewableDiagnostics.ToList().IndexOf(Workbench.SelectedDiagnostic);

    private bool CanGoToNextIssue() => GetSelectedIssueIndex() < IssueQueueItemCount - 1;

    private bool CanGoToPreviousIssue() => GetSelectedIssueIndex() > 0;

    private void GoToNextIssue() => GoToIssue(GetSelectedIssueIndex() + 1);

    private void GoToPreviousIssue() => GoToIssue(GetSelectedIssueIndex() - 1);

    /// <summary>
    /// Out-of-range indexes do nothing. The queue is built once here, so the bound and the item
    /// come from the same snapshot.
    /// </summary>
    private void GoToIssue(int index)
    {
        var queue = ReviewableDiagnostics.ToList();
        if (index >= 0 && index < queue.Count)
        {
            Workbench.SelectDiagnostic(queue[index]);
        }
    }

    /// <summary>
    /// The key is the whole tuple, so the same variable name produced by two different test cases
    /// forms two groups. The string parts compare ordinally.
    /// </summary>
    private static List<DependencyDisplayGroup> BuildDependencyGroups(IEnumerable<DependencyReviewItem> dependencies) => dependencies
        .GroupBy(dependency => (dependency.VariableName, dependency.ProducerTestCaseId, dependency.ProducerFlowName))
        .Select(group => new DependencyDisplayGroup(group.Key.VariableName, group.Key.ProducerTestCaseId, group.Key.ProducerFlowName, group.ToList()))
        .ToList();

    /// <summary>
    /// A name that matches no flow in the current result, such as a flow from an older run, gets no
    /// badges instead of an error.
    /// </summary>
    private List<StateBadge> GetFlowStateBadges(string flowName, bool compact)
    {
        var flow = Workbench.Result?.Summary.Flows.FirstOrDefault(candidate => string.Equals(candidate.Name, flowName, StringComparison.OrdinalIgnoreCase));
        return flow is null ? new List<StateBadge>() : GetFlowStateBadges(flow, compact);
    }

    /// <summary>
    /// Badges come in a fixed order (pending, applied, deleted) and zero counts are left out. For
    /// example, 2 pending in compact mode reads "2 pending", and otherwise "2 pending change(s)".
    /// </summary>
    private List<StateBadge> GetFlowStateBadges(FlowReviewItem flow, bool compact)
    {
        var badges = new List<StateBadge>();
        var pending = Workbench.GetPendingBlockCount(flow);
        var applied = Workbench.GetAppliedBlockCount(flow);
        var deleted = Workbench.GetDeletedBlockCount(flow);
        if (pending > 0) badges.Add(new StateBadge(compact ? $"{pending} pending" : $"{pending} pending change(s)", "block-pill accent"));
        if (applied > 0) badges.Add(new StateBadge(compact ? $"{applied} applied" : $"{applied} applied change(s)", "block-pill success"));
        if (deleted > 0) badges.Add(new StateBadge(compact ? $"{deleted} deleted" : $"{deleted} deleted block(s)", "block-pill danger"));
        return badges;
    }

    private static List<StateBadge> GetDiagnosticReasonBadges(DiagnosticItem diagnostic)
    {
        var badges = new List<StateBadge>();
        // The checks are independent, so one diagnostic can carry several reason badges.
        if (MigrationWorkbenchService.IsUnmigratedDiagnostic(diagnostic)) badges.Add(new StateBadge("Unmigrated", "block-pill danger"));
        if (diagnostic.IsCurrentlyRisky) badges.Add(new StateBadge("Risky", "block-pill warning"));
        if (diagnostic.IsActiveRowTargeting) badges.Add(new StateBadge("Active row", "block-pill warning"));
        if (diagnostic.Dependencies.Count > 0) badges.Add(new StateBadge("Dependency", "block-pill"));
        return badges;
    }

    private List<StateBadge> GetDiagnosticStateBadges(DiagnosticItem diagnostic)
    {
        var badges = new List<StateBadge>();
        var block = Workbench.FindDiagnosticBlock(diagnostic);
        // A diagnostic whose block cannot be found shows no state badges.
        if (block is null) return badges;
        if (Workbench.HasPendingChangesForBlock(block)) badges.Add(new StateBadge("Pending change", "block-pill accent"));
        if (block.IsEdited) badges.Add(new StateBadge("Edited", "block-pill success"));
        if (block.IsDeleted) badges.Add(new StateBadge("Deleted", "block-pill danger"));
        return badges;
    }

    private void OpenBlockContextMenu(BlockReviewItem block, MouseEventArgs args)
    {
        ContextMenuBlock = block;
        BlockContextMenuX = args.ClientX;
        BlockContextMenuY = args.ClientY;
        ShowBlockContextMenu = true;
        // Selecting the block matters: CanDeleteContextMenuBlock asks CanDeleteSelectedBlock, so
        // the menu's delete check relies on this selection.
        Workbench.SelectBlock(block);
    }

    private void CloseBlockContextMenu()
    {
        ShowBlockContextMenu = false;
        ContextMenuBlock = null;
    }

    private bool CanDeleteContextMenuBlock() => ContextMenuBlock is not null && Workbench.CanDeleteSelectedBlock();

    private void PromptDeleteContextMenuBlock()
    {
        // The block is read before closing, because CloseBlockContextMenu sets ContextMenuBlock to
        // null.
        var block = ContextMenuBlock;
        CloseBlockContextMenu();
        if (block is not null)
        {
            Workbench.PromptDeleteBlock(block);
        }
    }

    private void RestoreContextMenuBlock()
    {
        var block = ContextMenuBlock;
        CloseBlockContextMenu();
        if (block is not null)
        {
            // RestoreSelectedBlock acts on the selected block, so the menu's block is selected
            // first.
            Workbench.SelectBlock(block);
            Workbench.RestoreSelectedBlock();
        }
    }

    /// <summary>
    /// Matches the block type case-insensitively against any of the listed names.
    /// </summary>
    private static bool IsType(BlockReviewItem block, params string[] types) => types.Contains(block.Type, StringComparer.OrdinalIgnoreCase);

    private static bool IsSelectRowBlock(BlockReviewItem block) => IsType(block, "SetD365SelectRow");

    private static bool IsLoginBlock(BlockReviewItem block) => IsType(block, "StartD365Browser");

    private static bool HasLocator(BlockReviewItem block) => !string.IsNullOrWhiteSpace(block.LocatorJson);

    private static bool CanEditBlockTitle(BlockReviewItem block) => !IsType(block, "Start", "Pass");

    /// <summary>
    /// This field, like the dropdown, text and boolean fields below, also appears for a block of
    /// another type if the block came with an original value for it.
    /// </summary>
    private static bool CanEditVariableName(BlockReviewItem block) => IsType(block, "LoadVariable", "SaveVariable") || !string.IsNullOrEmpty(block.OriginalVariableName);

    private static bool CanEditDropdownIdentifierType(BlockReviewItem block) => CanEditDropdownValue(block);

    private static bool CanEditDropdownValue(BlockReviewItem block)
        => IsType(block, "SetD365Dropdown", "SetD365ComboBox") || !string.IsNullOrEmpty(block.OriginalDropdownValue);

    private static bool CanEditTextValue(BlockReviewItem block)
        => IsType(block, "SetD365TextBlock", "ValidateD365Text", "GetD365Text") || !string.IsNullOrEmpty(block.OriginalTextValue);

    private static string GetTextValueLabel(BlockReviewItem block)
        => IsType(block, "ValidateD365Text") ? "Expected text" : IsType(block, "GetD365Text") ? "Text" : "Text to enter";

    private static bool CanEditBooleanValue(BlockReviewItem block)
        => IsType(block, "SetD365Checkbox", "SetD365ToggleButton", "ValidateD365CheckBox") || !string.IsNullOrEmpty(block.OriginalBooleanValue);

    /// <summary>
    /// For the text blocks the boolean value is their case-sensitivity switch, so the label changes
    /// with the type.
    /// </summary>
    private static string GetBooleanValueLabel(BlockReviewItem block)
        => IsType(block, "ValidateD365Text", "GetD365Text") ? "Case sensitive" : IsType(block, "ValidateD365CheckBox") ? "Expected state" : "State";

    private static bool CanEditPanelStateValue(BlockReviewItem block) => IsType(block, "SetD365PanelState");

    private static bool CanEditRowSelectionMode(BlockReviewItem block) => IsSelectRowBlock(block);

    /// <summary>
    /// The row index applies only when the row selection mode is "index", compared
    /// case-insensitively.
    /// </summary>
    private static bool CanEditRowIndex(BlockReviewItem block)
        => IsSelectRowBlock(block) && string.Equals(block.RowSelectionMode, "index", StringComparison.OrdinalIgnoreCase);

    private static bool CanEditLocatorStrategy(BlockReviewItem block) => HasLocator(block);

    private static bool CanEditControlName(BlockReviewItem block) => HasLocator(block);

    private static bool CanEditGridLocator(BlockReviewItem block) => HasLocator(block);

    private static bool ShouldShowAdvancedLocatorEditor(BlockReviewItem block) => HasLocator(block);

    /// <summary>
    /// Depends only on the grid row mode, whatever the block type.
    /// </summary>
    private static bool CanEditGridRowIndex(BlockReviewItem block) => string.Equals(block.GridRowMode, "index", StringComparison.OrdinalIgnoreCase);

    private static bool CanEditLoginUrl(BlockReviewItem block) => IsLoginBlock(block);

    private static bool CanEditLoginBrowser(BlockReviewItem block) => IsLoginBlock(block);

    private static bool CanEditLoginUsername(BlockReviewItem block) => IsLoginBlock(block);

    private static bool CanEditLoginPassword(BlockReviewItem block) => IsLoginBlock(block);

    private static bool HasLoginEditFields(BlockReviewItem block) => IsLoginBlock(block);

    /// <summary>
    /// Login, Start and Pass blocks never offer bulk propagation.
    /// </summary>
    private static bool CanShowBulkPropagation(BlockReviewItem block) => !IsLoginBlock(block) && !IsType(block, "Start", "Pass");

    private static bool HasGeneralEditFields(BlockReviewItem block)
        => CanEditBlockTitle(block) || CanEditVariableName(block) || CanEditDropdownValue(block) ||
           CanEditTextValue(block) || CanEditBooleanValue(block) || CanEditPanelStateValue(block);

    private static bool HasTargetingEditFields(BlockReviewItem block) => CanEditRowSelectionMode(block) || CanEditRowIndex(block);

    /// <summary>
    /// True when the block has at least one editable field in any section.
    /// </summary>
    private static bool HasPostMigrationEdits(BlockReviewItem block)
        => HasGeneralEditFields(block) || HasTargetingEditFields(block) || CanEditGridLocator(block) || HasLoginEditFields(block);
}
