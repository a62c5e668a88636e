/*
 * Works out which of four workflow steps the Home page is on from the shared Workbench state, and
 * builds that step's CSS classes, captions, progress titles, collapsible-section flags and summary
 * guidance text. GetCurrentWorkflowStage is the single decision point. The step classes, the
 * completed-step list, the next stage and the caption all call it again on every render, so they
 * always agree with current Workbench flags. Stage comparisons rely on the enum's declaration
 * order. The summary helpers pick the first diagnostic that fits a category and build the tooltip
 * and heading text for that category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using RSATMigrationFusion.Services;
using RSATMigrationFusion.Studio.Services;

namespace RSATMigrationFusion.Studio.Pages;

public partial class Home
{
    /// <summary>
    /// Declaration order is significant: the &lt; and &gt; comparisons and the index arithmetic
    /// below treat it as the step sequence, so reordering members changes which steps show as
    /// complete or next.
    /// </summary>
    private enum WorkflowStage
    {
        Analyze,
        Review,
        Apply,
        Deliver
    }

    private WorkflowStage GetCurrentWorkflowStage()
    {
        // Pending flow edits take priority over every other state, even when no result exists yet.
        if (Workbench.HasPendingFlowEdits)
        {
            return WorkflowStage.Apply;
        }

        // A result whose package is not ready shows Review while diagnostics remain, whatever the
        // last action was; with none left it shows Deliver.
        if (Workbench.HasResult && !Workbench.IsPackageReady)
        {
            return Workbench.HasDiagnostics ? WorkflowStage.Review : WorkflowStage.Deliver;
        }

        // This is only reached when there is no result or the package is ready. So a ready package
        // shows Review only right after analysis or loading a session while diagnostics exist. For
        // example, a ready package with diagnostics after an export action falls through to
        // Deliver.
        if (Workbench.HasResult &&
            (string.Equals(Workbench.LastActionTitle, "Analyze RSAT Files", StringComparison.Ordinal) ||
             string.Equals(Workbench.LastActionTitle, "Load Review Session", StringComparison.Ordinal)) &&
             Workbench.HasDiagnostics)
        {
            return WorkflowStage.Review;
        }

        if (Workbench.HasResult && Workbench.IsPackageReady)
        {
            return WorkflowStage.Deliver;
        }

        // Reached when there are no pending edits and no result.
        return WorkflowStage.Analyze;
    }

    /// <summary>
    /// Example: if the current stage is Apply, target Review gives "complete", Apply gives "active"
    /// and Deliver gives "upcoming".
    /// </summary>
    private string GetWorkflowStepClass(WorkflowStage targetStage)
    {
        WorkflowStage currentStage = GetCurrentWorkflowStage();
        if (currentStage == targetStage)
        {
            return "active";
        }

        if (currentStage > targetStage)
        {
            return "complete";
        }

        return "upcoming";
    }

    /// <summary>
    /// Labels come back in enum order; at Analyze the list is empty, and at Deliver it holds
    /// Analyze, Review and Apply.
    /// </summary>
    private IReadOnlyList<string> GetCompletedWorkflowSteps()
    {
        WorkflowStage currentStage = GetCurrentWorkflowStage();
        return Enum.GetValues<WorkflowStage>()
            .Where(stage => stage < currentStage)
            .Select(GetWorkflowStepLabel)
            .ToArray();
    }

    /// <summary>
    /// The next stage is the following enum member, not a prediction of what
    /// GetCurrentWorkflowStage will return next. Example: Review (1) gives index 2, Apply; at
    /// Deliver the index is 4, equal to the length, so it returns false and echoes the current
    /// stage.
    /// </summary>
    private bool TryGetNextWorkflowStage(out WorkflowStage nextStage)
    {
        WorkflowStage currentStage = GetCurrentWorkflowStage();
        int nextIndex = (int)currentStage + 1;
        if (nextIndex < Enum.GetValues<WorkflowStage>().Length)
        {
            nextStage = Enum.GetValues<WorkflowStage>()[nextIndex];
            return true;
        }

        nextStage = currentStage;
        return false;
    }

    /// <summary>
    /// The discard arm only covers values outside the defined members, such as a cast integer, and
    /// falls back to the Analyze label.
    /// </summary>
    private static string GetWorkflowStepLabel(WorkflowStage stage) => stage switch
    {
        WorkflowStage.Analyze => "Analyze",
        WorkflowStage.Review => "Review",
        WorkflowStage.Apply => "Apply",
        WorkflowStage.Deliver => "Deliver",
        _ => "Analyze"
    };

    /// <summary>
    /// A result with no diagnostics short-circuits to the delivery caption whatever the stage,
    /// including the Apply stage set by pending edits.
    /// </summary>
    private string GetWorkflowCompactCaption()
    {
        if (Workbench.HasResult &&
            !Workbench.HasDiagnostics)
        {
            return "No issues found. Next step: Export or send.";
        }

        return GetCurrentWorkflowStage() switch
        {
            WorkflowStage.Analyze => "Choose the input and output, then run analysis.",
            WorkflowStage.Review => "Review flagged items, or continue once the result looks good.",
            WorkflowStage.Apply => "Pending edits are ready to apply to the reviewed result.",
            WorkflowStage.Deliver => "Export the current package or send it to Leapwork.",
            _ => "Choose the input and output, then run analysis."
        };
    }

    /// <summary>
    /// The flow and both matching sections start expanded; the diagnostics and diagnostic-item
    /// sections start collapsed. All five are page-local and reset when the component is recreated.
    /// </summary>
    private bool ShowFlowSection { get; set; } = true;
    private bool ShowDiagnosticsSection { get; set; }
    private bool ShowDiagnosticItemsSection { get; set; }
    private bool ShowMatchingFlowsSection { get; set; } = true;
    private bool ShowMatchingBlocksSection { get; set; } = true;

    private void ToggleFlowSection() => ShowFlowSection = !ShowFlowSection;

    private void ToggleDiagnosticsSection() => ShowDiagnosticsSection = !ShowDiagnosticsSection;

    private void ToggleDiagnosticItemsSection() => ShowDiagnosticItemsSection = !ShowDiagnosticItemsSection;

    private void ToggleMatchingFlowsSection() => ShowMatchingFlowsSection = !ShowMatchingFlowsSection;

    private void ToggleMatchingBlocksSection() => ShowMatchingBlocksSection = !ShowMatchingBlocksSection;

    private void ToggleWorkspaceMoreMenu() => ShowWorkspaceMoreMenu = !ShowWorkspaceMoreMenu;

    private void CloseWorkspaceMoreMenu() => ShowWorkspaceMoreMenu = false;

    /// <summary>
    /// The menu flag is cleared before awaiting, so the menu is already closed when Blazor
    /// re-renders while the export is still running.
    /// </summary>
    private async Task ExportSummaryFromMenuAsync()
    {
        ShowWorkspaceMoreMenu = false;
        await Workbench.ExportSummaryAsync();
    }

    /// <summary>
    /// The flags are checked in a fixed order, so if several are set the earliest wins (applying,
    /// then loading, exporting, sending). With none set, the generic migration title is shown.
    /// </summary>
    private string GetWorkspaceProgressTitle() => Workbench.IsApplyingBlockChanges
        ? "Applying block changes"
        : Workbench.IsLoadingReviewSession
            ? "Opening saved review session"
            : Workbench.IsExportingPackage
                ? "Exporting migration package"
                : Workbench.IsSendingPackage
                    ? "Sending package to Leapwork"
                    : "Running RSAT migration";

    /// <summary>
    /// Holds the flow, block key and block title that identify which block a preflight issue
    /// belongs to.
    /// </summary>
    private sealed record PreflightIssueMetadata(
        string FlowName,
        string BlockKey,
        string BlockTitle);

    /// <summary>
    /// One flow's entry in the grouped preflight view; its block groups split that flow's issues
    /// further by block title.
    /// </summary>
    private sealed record PreflightFlowGroup(
        string FlowName,
        int Count,
        IReadOnlyList<PreflightBlockGroup> BlockGroups);

    private sealed record PreflightBlockGroup(
        string BlockTitle,
        IReadOnlyList<PreflightIssue> Issues);

    /// <summary>
    /// An unrecognized category yields an empty tooltip.
    /// </summary>
    private string GetSummaryTooltip(SummaryCategory category) => category switch
    {
        SummaryCategory.Unmigrated => "Blocks that have no migrated Leapwork block yet.",
        SummaryCategory.Risky => "Blocks that were migrated but may still need manual verification in D365.",
        SummaryCategory.ActiveRow => "Blocks that could not determine row index directly and relied on active-row inference.",
        SummaryCategory.Dependencies => "Variables referenced by one flow that appear to be saved in another flow.",
        SummaryCategory.Deleted => "Blocks that will be omitted from export and Leapwork delivery.",
        _ => string.Empty
    };

    /// <summary>
    /// Distinct uses ordinal comparison, so names differing only by case count separately. Example:
    /// FlowA, FlowA, FlowB gives "2 flows"; a single distinct name is returned as is.
    /// </summary>
    private string GroupFlowLabel(IEnumerable<DiagnosticItem> diagnostics)
    {
        List<string> flowNames = diagnostics
            .Select(d => d.FlowName)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (flowNames.Count == 1)
        {
            return flowNames[0];
        }

        if (flowNames.Count == 0)
        {
            return "(No flow)";
        }

        return $"{flowNames.Count} flows";
    }

    /// <summary>
    /// Uses the workbench service's unmigrated test and returns null when nothing matches or the
    /// sequence is empty.
    /// </summary>
    private static DiagnosticItem? GetFirstUnmigratedDiagnostic(IEnumerable<DiagnosticItem> diagnostics) =>
        diagnostics.FirstOrDefault(MigrationWorkbenchService.IsUnmigratedDiagnostic);

    /// <summary>
    /// A diagnostic counts as risky if it has risk details, or if its block is currently risky.
    /// Returns null when none match.
    /// </summary>
    private static DiagnosticItem? GetFirstRiskDiagnostic(IEnumerable<DiagnosticItem> diagnostics) =>
        diagnostics.FirstOrDefault(static diagnostic =>
            diagnostic.RiskDetails is not null ||
            diagnostic.IsCurrentlyRisky);

    /// <summary>
    /// Matches a diagnostic whose block targets the active grid row.
    /// </summary>
    private static DiagnosticItem? GetFirstActiveRowInferenceDiagnostic(IEnumerable<DiagnosticItem> diagnostics) =>
        diagnostics.FirstOrDefault(static diagnostic => diagnostic.IsActiveRowTargeting);

    /// <summary>
    /// Every category puts the same ReviewableDiagnosticCount into the text, not a count filtered
    /// to that category. The fallback arm moves the count into the title.
    /// </summary>
    private (string Title, string Description) GetSummaryFocusGuidance(SummaryCategory category) => category switch
    {
        SummaryCategory.Unmigrated => (
            "Showing unmigrated items",
            $"These are the {Workbench.ReviewableDiagnosticCount} review items that still need attention, including unmigrated blocks and deleted blocks. Pick an issue below to open it in the review area."),
        SummaryCategory.Risky => (
            "Showing risky items",
            $"These are the {Workbench.ReviewableDiagnosticCount} review items that should be checked first, such as risky blocks and dependency issues. Pick an issue below to open it in the review area."),
        SummaryCategory.ActiveRow => (
            "Showing active-row items",
            $"These are the {Workbench.ReviewableDiagnosticCount} review items with active-row-related risk or badges. Pick an issue below to open it in the review area."),
        SummaryCategory.Dependencies => (
            "Showing cross-flow dependencies",
            $"These are the {Workbench.ReviewableDiagnosticCount} review items that touch saved or dependent variables. Pick an issue below to open it in the review area."),
        SummaryCategory.Deleted => (
            "Showing deleted blocks",
            $"These are the {Workbench.ReviewableDiagnosticCount} review items that will be omitted during export. Pick an issue below to open it in the review area."),
        _ => (
            $"Showing {Workbench.ReviewableDiagnosticCount} issue(s) to review",
            "Pick an issue below to open it in the review area.")
    };
}
