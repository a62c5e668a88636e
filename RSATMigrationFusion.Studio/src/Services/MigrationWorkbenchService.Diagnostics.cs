/*
 * Computes review counts and pending-change labels for the flows and blocks of the loaded
 * migration result, and builds the request used for a run, including unique per-send temp folder
 * and zip paths. A block's pending edits are found by comparing each editable field with its
 * Original counterpart, and ResetBlockEdits copies those originals back. RefreshReviewSummaryState
 * recomputes flow and summary totals from the current block state and then calls BuildDiagnostics,
 * which clears and refills Diagnostics from block notes and flow dependencies. AppendLog records
 * each timestamped log line, updates status and guidance text from known message prefixes while
 * analysis or loading is running, and then raises StateChanged.
 */
using RSATMigrationFusion.Services;
using System.IO;
using System.Text.Json;

namespace RSATMigrationFusion.Studio.Services;

public sealed partial class MigrationWorkbenchService
{
    /// <summary>
    /// Sums deleted blocks over every flow of the current result, and returns 0 when no result is
    /// loaded; the overload further down counts a single flow.
    /// </summary>
    public int GetDeletedBlockCount()
    {
        return Result?.Summary.Flows.Sum(flow => flow.Blocks.Count(block => block.IsDeleted)) ?? 0;
    }

    /// <summary>
    /// Discards unsaved edits by copying each Original field back onto its editable counterpart,
    /// including the deletion flag and the display order.
    /// </summary>
    private static void ResetBlockEdits(BlockReviewItem reviewBlock)
    {
        reviewBlock.DisplayOrder = reviewBlock.OriginalDisplayOrder;
        reviewBlock.IsDeleted = reviewBlock.OriginalIsDeleted;
        reviewBlock.Title = reviewBlock.OriginalTitle;
        reviewBlock.LocatorStrategy = reviewBlock.OriginalLocatorStrategy;
        reviewBlock.ControlName = reviewBlock.OriginalControlName;
        reviewBlock.UseGridLocator = reviewBlock.OriginalUseGridLocator;
        reviewBlock.GridControlName = reviewBlock.OriginalGridControlName;
        reviewBlock.GridColumnName = reviewBlock.OriginalGridColumnName;
        reviewBlock.GridColumnIndexValue = reviewBlock.OriginalGridColumnIndexValue;
        reviewBlock.GridPrimaryKeyColumn = reviewBlock.OriginalGridPrimaryKeyColumn;
        reviewBlock.GridRowMode = reviewBlock.OriginalGridRowMode;
        reviewBlock.GridRowIndexValue = reviewBlock.OriginalGridRowIndexValue;
        reviewBlock.RowSelectionMode = reviewBlock.OriginalRowSelectionMode;
        reviewBlock.RowIndexValue = reviewBlock.OriginalRowIndexValue;
        reviewBlock.VariableName = reviewBlock.OriginalVariableName;
        reviewBlock.DropdownIdentifierType = reviewBlock.OriginalDropdownIdentifierType;
        reviewBlock.DropdownValue = reviewBlock.OriginalDropdownValue;
        reviewBlock.ActionTypeValue = reviewBlock.OriginalActionTypeValue;
        reviewBlock.TextValue = reviewBlock.OriginalTextValue;
        reviewBlock.UrlValue = reviewBlock.OriginalUrlValue;
        reviewBlock.BrowserValue = reviewBlock.OriginalBrowserValue;
        reviewBlock.UsernameValue = reviewBlock.OriginalUsernameValue;
        reviewBlock.PasswordValue = reviewBlock.OriginalPasswordValue;
        reviewBlock.BooleanValue = reviewBlock.OriginalBooleanValue;
        reviewBlock.PanelStateValue = reviewBlock.OriginalPanelStateValue;
        reviewBlock.MenuSelector = reviewBlock.OriginalMenuSelector;
    }

    /// <summary>
    /// Matches on BuildingBlockId, so the first flow holding a block with that id wins if ids
    /// repeat across flows; returns an empty string when there is no result or no match.
    /// </summary>
    private string GetOwningFlowName(BlockReviewItem reviewBlock)
    {
        return Result?.Summary.Flows.FirstOrDefault(flow => flow.Blocks.Any(block => block.BuildingBlockId == reviewBlock.BuildingBlockId))?.Name ?? string.Empty;
    }

    /// <summary>
    /// Prefers the first block that is not deleted and falls back to the first block when all are
    /// deleted; returns null for a null flow or an empty block list.
    /// </summary>
    private static BlockReviewItem? GetDefaultSelectedBlock(FlowReviewItem? flow)
    {
        return flow?.Blocks.FirstOrDefault(block => !block.IsDeleted)
            ?? flow?.Blocks.FirstOrDefault();
    }

    /// <summary>
    /// Emits one label per field that differs from its original, in a fixed order. Most string
    /// fields are trimmed, with null treated as empty, before an ordinal comparison against the
    /// original as stored. Example: Title " Login " against OriginalTitle "Login" adds no label,
    /// and a null ControlName against an empty OriginalControlName adds none either.
    /// </summary>
    private static List<string> GetPendingChangeLabels(BlockReviewItem reviewBlock)
    {
        var labels = new List<string>();

        // The label depends on the direction of the toggle, so undoing an original deletion shows
        // as a restore.
        if (reviewBlock.IsDeleted != reviewBlock.OriginalIsDeleted)
        {
            labels.Add(reviewBlock.IsDeleted ? "Delete block" : "Restore block");
        }

        if (reviewBlock.DisplayOrder != reviewBlock.OriginalDisplayOrder) labels.Add("Block position");
        if (!string.Equals(reviewBlock.Title?.Trim() ?? string.Empty, reviewBlock.OriginalTitle, StringComparison.Ordinal)) labels.Add("Block title");
        if (!string.Equals(reviewBlock.LocatorStrategy?.Trim() ?? string.Empty, reviewBlock.OriginalLocatorStrategy, StringComparison.Ordinal)) labels.Add("Locator strategy");
        if (!string.Equals(reviewBlock.ControlName?.Trim() ?? string.Empty, reviewBlock.OriginalControlName, StringComparison.Ordinal)) labels.Add("Control name");
        // Like deletion, the grid locator toggle is labelled by its direction.
        if (reviewBlock.UseGridLocator != reviewBlock.OriginalUseGridLocator) labels.Add(reviewBlock.UseGridLocator ? "Add grid locator" : "Remove grid locator");
        if (!string.Equals(reviewBlock.GridControlName?.Trim() ?? string.Empty, reviewBlock.OriginalGridControlName, StringComparison.Ordinal)) labels.Add("Grid control");
        if (!string.Equals(reviewBlock.GridColumnName?.Trim() ?? string.Empty, reviewBlock.OriginalGridColumnName, StringComparison.Ordinal)) labels.Add("Grid column");
        if (!string.Equals(reviewBlock.GridColumnIndexValue?.Trim() ?? string.Empty, reviewBlock.OriginalGridColumnIndexValue, StringComparison.Ordinal)) labels.Add("Grid column index");
        if (!string.Equals(reviewBlock.GridPrimaryKeyColumn?.Trim() ?? string.Empty, reviewBlock.OriginalGridPrimaryKeyColumn, StringComparison.Ordinal)) labels.Add("Grid primary key column");
        if (!string.Equals(reviewBlock.GridRowMode?.Trim() ?? string.Empty, reviewBlock.OriginalGridRowMode, StringComparison.Ordinal)) labels.Add("Grid row mode");
        if (!string.Equals(reviewBlock.GridRowIndexValue?.Trim() ?? string.Empty, reviewBlock.OriginalGridRowIndexValue, StringComparison.Ordinal)) labels.Add("Grid row index");
        if (!string.Equals(reviewBlock.RowSelectionMode?.Trim() ?? string.Empty, reviewBlock.OriginalRowSelectionMode, StringComparison.Ordinal)) labels.Add("Row selection mode");
        if (!string.Equals(reviewBlock.RowIndexValue?.Trim() ?? string.Empty, reviewBlock.OriginalRowIndexValue, StringComparison.Ordinal)) labels.Add("Row index");
        if (!string.Equals(reviewBlock.VariableName?.Trim() ?? string.Empty, reviewBlock.OriginalVariableName, StringComparison.Ordinal)) labels.Add("Variable name");
        if (!string.Equals(reviewBlock.DropdownIdentifierType?.Trim() ?? string.Empty, reviewBlock.OriginalDropdownIdentifierType, StringComparison.Ordinal)) labels.Add("Identifier type");
        // Dropdown, text, username and password values are compared untrimmed, so an edit that
        // only adds surrounding spaces still counts as a change.
        if (!string.Equals(reviewBlock.DropdownValue ?? string.Empty, reviewBlock.OriginalDropdownValue, StringComparison.Ordinal)) labels.Add("Dropdown value");
        if (!string.Equals(reviewBlock.TextValue ?? string.Empty, reviewBlock.OriginalTextValue, StringComparison.Ordinal)) labels.Add("Text value");
        if (!string.Equals(reviewBlock.UrlValue?.Trim() ?? string.Empty, reviewBlock.OriginalUrlValue, StringComparison.Ordinal)) labels.Add("D365 URL");
        if (!string.Equals(reviewBlock.BrowserValue?.Trim() ?? string.Empty, reviewBlock.OriginalBrowserValue, StringComparison.Ordinal)) labels.Add("Browser");
        if (!string.Equals(reviewBlock.UsernameValue ?? string.Empty, reviewBlock.OriginalUsernameValue, StringComparison.Ordinal)) labels.Add("Username");
        if (!string.Equals(reviewBlock.PasswordValue ?? string.Empty, reviewBlock.OriginalPasswordValue, StringComparison.Ordinal)) labels.Add("Password");
        // Both sides go through NormalizeBooleanValue, so two spellings that normalize to the same
        // string count as unchanged.
        if (!string.Equals(NormalizeBooleanValue(reviewBlock.BooleanValue), NormalizeBooleanValue(reviewBlock.OriginalBooleanValue), StringComparison.Ordinal)) labels.Add("State");
        if (!string.Equals(reviewBlock.PanelStateValue?.Trim() ?? string.Empty, reviewBlock.OriginalPanelStateValue, StringComparison.Ordinal)) labels.Add("Panel state");
        if (!string.Equals(reviewBlock.MenuSelector?.Trim() ?? string.Empty, reviewBlock.OriginalMenuSelector, StringComparison.Ordinal)) labels.Add("Menu selector");

        return labels;
    }

    /// <summary>
    /// Returns an empty array when no block is selected, so callers never receive null.
    /// </summary>
    public IReadOnlyList<string> GetPendingChangeLabelsForSelectedBlock()
        => SelectedBlock is null ? Array.Empty<string>() : GetPendingChangeLabels(SelectedBlock);

    /// <summary>
    /// Returns false for a null block instead of passing it on to HasPendingChanges.
    /// </summary>
    public bool HasPendingChangesForBlock(BlockReviewItem reviewBlock)
        => reviewBlock is not null && HasPendingChanges(reviewBlock);

    /// <summary>
    /// Counts the blocks that still differ from their originals; a null flow gives 0.
    /// </summary>
    public int GetPendingBlockCount(FlowReviewItem flow)
    {
        return flow is null ? 0 : flow.Blocks.Count(HasPendingChanges);
    }

    /// <summary>
    /// A block counts as applied only when it is flagged edited, is not deleted and has no pending
    /// difference from its originals. An edited block that still differs is counted by
    /// GetPendingBlockCount instead.
    /// </summary>
    public int GetAppliedBlockCount(FlowReviewItem flow)
    {
        return flow is null
            ? 0
            : flow.Blocks.Count(block => block.IsEdited && !block.IsDeleted && !HasPendingChanges(block));
    }

    public int GetDeletedBlockCount(FlowReviewItem flow)
    {
        return flow is null ? 0 : flow.Blocks.Count(block => block.IsDeleted);
    }

    /// <summary>
    /// Builds the run request from the current Request: values are trimmed, the temp folder
    /// defaults to "temp" under the current directory, and an empty zip path becomes a relative
    /// "migrated.zip". Controller URL, API key and target folder are filled only when includeImport
    /// and ImportToControllerEnabled are both true, and are otherwise empty. The timeout is raised
    /// to at least 30 seconds, so 10 becomes 30 while 120 stays 120.
    /// </summary>
    private MigrationRequest BuildRunRequest(bool includeImport)
    {
        var tempFolder = string.IsNullOrWhiteSpace(Request.TempFolder)
            ? Path.Combine(Environment.CurrentDirectory, "temp")
            : Request.TempFolder.Trim();

        // The folder is created before the run so later steps can write into it; an existing
        // folder is left as it is.
        Directory.CreateDirectory(tempFolder);
        var normalizedZipFilePath = NormalizeZipFilePath(Request.ZipFilePath);

        return new MigrationRequest
        {
            InputFolder = Request.InputFolder.Trim(),
            ZipFilePath = string.IsNullOrWhiteSpace(normalizedZipFilePath) ? "migrated.zip" : normalizedZipFilePath,
            D365Url = Request.D365Url?.Trim() ?? string.Empty,
            TempFolder = tempFolder,
            ControllerUrl = includeImport && ImportToControllerEnabled ? Request.ControllerUrl?.Trim() ?? string.Empty : string.Empty,
            ApiKey = includeImport && ImportToControllerEnabled ? Request.ApiKey?.Trim() ?? string.Empty : string.Empty,
            TeamId = Request.TeamId?.Trim() ?? string.Empty,
            TargetFolder = includeImport && ImportToControllerEnabled ? Request.TargetFolder?.Trim() ?? string.Empty : string.Empty,
            ControllerTimeoutSeconds = Math.Max(30, Request.ControllerTimeoutSeconds),
            NoLocal = Request.NoLocal
        };
    }

    /// <summary>
    /// Turns the user's zip entry into a file path. Example: "out\" becomes "out\migrated.zip",
    /// "out\result" that is not an existing folder becomes "out\result.zip", and "a.tar" is kept. A
    /// blank entry yields an empty string, which the caller replaces.
    /// </summary>
    private static string NormalizeZipFilePath(string zipFilePath)
    {
        if (string.IsNullOrWhiteSpace(zipFilePath))
        {
            return string.Empty;
        }

        var trimmed = zipFilePath.Trim();
        // The folder check runs first, so an existing folder typed without a trailing separator,
        // such as "exports", gets migrated.zip inside it instead of becoming "exports.zip".
        if (Directory.Exists(trimmed))
        {
            return Path.Combine(trimmed, "migrated.zip");
        }

        if (trimmed.EndsWith(Path.DirectorySeparatorChar) || trimmed.EndsWith(Path.AltDirectorySeparatorChar))
        {
            return Path.Combine(trimmed, "migrated.zip");
        }

        // Path.GetExtension returns an empty string when the name has no dot part, which triggers
        // the ".zip" suffix.
        if (string.IsNullOrWhiteSpace(Path.GetExtension(trimmed)))
        {
            return trimmed + ".zip";
        }

        return trimmed;
    }



    /// <summary>
    /// Makes a send's outputs unique by appending a token built from the UTC time to the
    /// millisecond and a 32-digit hex GUID. The request passed in is changed in place: the temp
    /// folder becomes a "send-" subfolder of the base, which is not created here, and the zip gets
    /// the token before its extension, for example
    /// "out\migrated-&lt;timestamp&gt;-&lt;guid&gt;.zip".
    /// </summary>
    private static void AssignUniqueSendArtifacts(MigrationRequest request)
    {
        var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        var suffix = Guid.NewGuid().ToString("N");
        var uniqueRunToken = $"{timestamp}-{suffix}";

        var baseTempFolder = string.IsNullOrWhiteSpace(request.TempFolder)
            ? Path.Combine(Path.GetTempPath(), "RSATMigrationFusion", "temp")
            : request.TempFolder;
        request.TempFolder = Path.Combine(baseTempFolder, "send-" + uniqueRunToken);

        var baseZipPath = string.IsNullOrWhiteSpace(request.ZipFilePath)
            ? Path.Combine(Path.GetTempPath(), "RSATMigrationFusion", "migrated.zip")
            : request.ZipFilePath;
        // A bare name such as "migrated.zip", which BuildRunRequest can produce, has no directory
        // part, so the zip is placed in the system temp folder.
        var zipDirectory = Path.GetDirectoryName(baseZipPath);
        if (string.IsNullOrWhiteSpace(zipDirectory))
        {
            zipDirectory = Path.GetTempPath();
        }

        // Only the zip's folder is created here, so the zip can be written there later.
        Directory.CreateDirectory(zipDirectory);

        // Falls back to "migrated" when the path has no file name part, for example when it ends
        // in a separator.
        var zipBaseName = Path.GetFileNameWithoutExtension(baseZipPath);
        if (string.IsNullOrWhiteSpace(zipBaseName))
        {
            zipBaseName = "migrated";
        }

        var zipExtension = Path.GetExtension(baseZipPath);
        if (string.IsNullOrWhiteSpace(zipExtension))
        {
            zipExtension = ".zip";
        }

        request.ZipFilePath = Path.Combine(zipDirectory, $"{zipBaseName}-{uniqueRunToken}{zipExtension}");
    }
    /// <summary>
    /// Rebuilds the diagnostics list: flows are taken in case-insensitive name order, each block
    /// with non-blank notes gives one item, and each flow with variable dependencies gives one
    /// extra item. Blocks are not filtered by IsDeleted here. Severity is Error when the notes
    /// start with "NOT MIGRATED" in any case, otherwise Warning for risky blocks and Info for the
    /// rest.
    /// </summary>
    private void BuildDiagnostics(MigrationRunResult result)
    {
        // Clearing first keeps repeated refreshes from duplicating items.
        Diagnostics.Clear();

        foreach (var flow in result.Summary.Flows.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var block in flow.Blocks.Where(b => !string.IsNullOrWhiteSpace(b.Notes)))
            {
                var diagnosticSeverity = block.Notes.StartsWith("NOT MIGRATED", StringComparison.OrdinalIgnoreCase)
                    ? DiagnosticSeverity.Error
                    : IsRiskyReviewBlock(block) ? DiagnosticSeverity.Warning : DiagnosticSeverity.Info;

                // Error items get no risk details, whereas Warning and Info items carry the
                // checklist built by BuildRiskReviewDetails.
                Diagnostics.Add(new DiagnosticItem
                {
                    FlowName = flow.Name,
                    BlockTitle = block.Title,
                    BlockType = block.Type,
                    BlockNotes = block.Notes,
                    IsCurrentlyRisky = IsRiskyReviewBlock(block),
                    IsActiveRowTargeting = IsActiveRowBlock(block),
                    Severity = diagnosticSeverity,
                    Message = block.Notes,
                    RiskDetails = diagnosticSeverity == DiagnosticSeverity.Error ? null : BuildRiskReviewDetails(block),
                    RelatedSuppressedSteps = FindRelatedSuppressedSteps(flow, block)
                });
            }

            // A dependency item is tagged with BlockType "Dependency", which
            // IsDependencyDiagnostic uses to exclude it from the risky filter.
            if (flow.VariableDependencies > 0)
            {
                Diagnostics.Add(new DiagnosticItem
                {
                    FlowName = flow.Name,
                    BlockTitle = "Cross-flow variable dependency",
                    BlockType = "Dependency",
                    BlockNotes = string.Empty,
                    Severity = DiagnosticSeverity.Info,
                    Message = $"{flow.VariableDependencies} variable dependency reference(s) detected.",
                    Dependencies = flow.Dependencies
                });
            }
        }
    }

    /// <summary>
    /// Prefixes the line with the local time and two spaces, updates progress from the raw message,
    /// and only then notifies, so listeners see the new log line and status together.
    /// </summary>
    private void AppendLog(string message)
    {
        Logs.Add($"{DateTime.Now:HH:mm:ss}  {message}");
        UpdateProgressFromLog(message);
        NotifyStateChanged();
    }

    /// <summary>
    /// Ignores messages unless a package analysis or review session load is running. Prefixes are
    /// checked in order and the first match sets the status and returns; the guidance shows either
    /// fixed text or the log message itself. The last case needs both the "Detected " prefix and
    /// the phrase about missing flows.
    /// </summary>
    private void UpdateProgressFromLog(string message)
    {
        if (!IsAnalyzingPackage && !IsLoadingReviewSession)
        {
            return;
        }

        if (message.StartsWith("Parsing RSAT test cases.", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "Reading RSAT files";
            UserGuidanceMessage = "Studio is reading the RSAT package and parsing the test cases.";
            ShowUserGuidance = true;
            return;
        }

        if (message.StartsWith("Parsed ", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "Parsed RSAT test cases";
            UserGuidanceMessage = message;
            ShowUserGuidance = true;
            return;
        }

        if (message.StartsWith("Generating Calvanix assets.", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "Generating Leapwork assets";
            UserGuidanceMessage = "Studio is converting parsed RSAT steps into Leapwork blocks, locators, and recorder data.";
            ShowUserGuidance = true;
            return;
        }

        if (message.StartsWith("Generated Calvanix assets in ", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "Leapwork assets ready";
            UserGuidanceMessage = message;
            ShowUserGuidance = true;
            return;
        }

        if (message.StartsWith("Building migration summary.", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "Building migration summary";
            UserGuidanceMessage = "Studio is building the review model, unmigrated/risky counts, and source-to-flow mappings.";
            ShowUserGuidance = true;
            return;
        }

        if (message.StartsWith("Built migration summary in ", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "Migration summary ready";
            UserGuidanceMessage = message;
            ShowUserGuidance = true;
            return;
        }

        if (message.StartsWith("Detected ", StringComparison.OrdinalIgnoreCase)
            && message.Contains("did not produce migrated flows", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "Missing migrated flows detected";
            UserGuidanceMessage = message;
            ShowUserGuidance = true;
        }
    }

    /// <summary>
    /// The null-conditional call skips the raise when no handler is attached.
    /// </summary>
    private void NotifyStateChanged() => StateChanged?.Invoke();

    private static bool IsActiveRowDiagnostic(DiagnosticItem diagnostic) => diagnostic.IsActiveRowTargeting;

    private static bool IsDependencyDiagnostic(DiagnosticItem diagnostic)
        => string.Equals(diagnostic.BlockType, "Dependency", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Dependency items never count as risky, whatever their flag says.
    /// </summary>
    private static bool IsRiskyDiagnostic(DiagnosticItem diagnostic) => diagnostic.IsCurrentlyRisky && !IsDependencyDiagnostic(diagnostic);

    /// <summary>
    /// Decides active-row targeting in priority order: for SetD365SelectRow blocks with a row
    /// selection mode, that mode decides; otherwise any grid row mode decides; otherwise the stored
    /// flag does. Example: a SetD365SelectRow block with RowSelectionMode "index" and GridRowMode
    /// "activeRow" returns false, because the first rule already answers. Comparisons ignore case.
    /// </summary>
    private static bool IsActiveRowBlock(BlockReviewItem block)
    {
        if (string.Equals(block.Type, "SetD365SelectRow", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(block.RowSelectionMode))
        {
            return string.Equals(block.RowSelectionMode, "activeRow", StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrWhiteSpace(block.GridRowMode))
        {
            return string.Equals(block.GridRowMode, "activeRow", StringComparison.OrdinalIgnoreCase);
        }

        return block.IsActiveRowTargeting;
    }

    /// <summary>
    /// Returns null for a missing block or blank notes, just as BuildDiagnostics creates items only
    /// for blocks with notes.
    /// </summary>
    public RiskReviewDetails? GetRiskReviewDetails(BlockReviewItem? block)
    {
        return block is null || string.IsNullOrWhiteSpace(block.Notes)
            ? null
            : BuildRiskReviewDetails(block);
    }

    /// <summary>
    /// Builds a verification checklist in which each matching rule adds one item, with a generic
    /// item when none match. The source command comes from the developer trace first and the source
    /// step second. Example: type "SetDropdown" with no trace and step command "RequestPopup" gets
    /// only the dropdown item, and the inference text names that command.
    /// </summary>
    private static RiskReviewDetails BuildRiskReviewDetails(BlockReviewItem block)
    {
        var verifyItems = new List<string>();

        var sourceCommand = block.DeveloperTrace?.SourceCommand ?? block.SourceStep?.CommandName ?? string.Empty;

        var generatedSignature = block.DeveloperTrace?.GeneratedActionSignature ?? block.SourceStep?.GeneratedActionSignature ?? string.Empty;
        if (IsActiveRowBlock(block))
        {
            verifyItems.Add("Verify this block targets the intended active grid row at runtime and that the row remains stable after filters, sorting, or navigation.");
        }

        // The block type is matched as a case-insensitive substring, so any type containing
        // "Dropdown" or "ComboBox" qualifies.
        if (block.Type.Contains("Dropdown", StringComparison.OrdinalIgnoreCase)
            || block.Type.Contains("ComboBox", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sourceCommand, "RequestPopup", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sourceCommand, "ChangeSelectedIndexInCache", StringComparison.OrdinalIgnoreCase))
        {
            verifyItems.Add("Verify the lookup or dropdown selects the intended record and does not only filter the popup list.");
        }

        if (block.Type.Contains("Click", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sourceCommand, "NavigationAction", StringComparison.OrdinalIgnoreCase))
        {
            verifyItems.Add("Verify the generated click still represents the intended business action and not only recorder navigation noise.");
        }

        if (!string.IsNullOrWhiteSpace(block.LocatorJson))
        {
            verifyItems.Add("Verify the locator resolves to the intended control in D365, especially if the page has repeated grid controls or popup fields.");
        }

        if (block.Warnings.Count > 0)
        {
            verifyItems.Add("Review the block warnings and confirm downstream steps still behave as expected after this inferred migration.");
        }

        if (verifyItems.Count == 0)
        {
            verifyItems.Add("Verify the generated block type, value, and locator against the original RSAT step before export.");
        }

        // The inference text prefers the handler, then the command, then a generic sentence. In
        // the handler case it quotes the trace's own SourceCommand, and the non-blank handler
        // guarantees that the trace is non-null.
        var inferenceUsed = !string.IsNullOrWhiteSpace(block.DeveloperTrace?.SourceHandler)
            ? $"Handler '{block.DeveloperTrace!.SourceHandler}' interpreted RSAT command '{block.DeveloperTrace.SourceCommand}' as '{block.Type}'."
            : !string.IsNullOrWhiteSpace(sourceCommand)
                ? $"The migrator inferred block type '{block.Type}' from RSAT command '{sourceCommand}'."
                : $"The migrator inferred block type '{block.Type}' from the recorded RSAT context.";
        // The signature is appended only when the trace or the source step supplies one.
        if (!string.IsNullOrWhiteSpace(generatedSignature))
        {
            inferenceUsed += $" Generated action signature: {generatedSignature}.";
        }

        return new RiskReviewDetails
        {
            WhyMarkedRisky = block.Notes,
            InferenceUsed = inferenceUsed,
            VerifyItems = verifyItems
        };
    }

    /// <summary>
    /// Recomputes counts after edits. The unmigrated, risky and active-row counts skip deleted
    /// blocks, but TotalBlocks includes them. Example: a flow of 5 blocks with 1 deleted and 1
    /// unmigrated gives total 5, unmigrated 1 and migrated 4. Does nothing when no summary is
    /// loaded.
    /// </summary>
    private void RefreshReviewSummaryState()
    {
        if (Result?.Summary is null)
        {
            return;
        }

        foreach (var flow in Result.Summary.Flows)
        {
            foreach (var block in flow.Blocks)
            {
                // Each block's applied state is refreshed before the flow counts below read it.
                RefreshAppliedBlockReviewState(block);
            }

            flow.UnmigratedBlocks = flow.Blocks.Count(block => !block.IsDeleted && IsUnmigratedBlock(block));
            flow.RiskyBlocks = flow.Blocks.Count(block => !block.IsDeleted && IsRiskyReviewBlock(block));
            flow.ActiveRowSelections = flow.Blocks.Count(block => !block.IsDeleted && IsActiveRowBlock(block));
            flow.TotalBlocks = flow.Blocks.Count;
        }

        Result.Summary.TotalBlocks = Result.Summary.Flows.Sum(flow => flow.TotalBlocks);
        Result.Summary.MigratedBlocks = Result.Summary.Flows.Sum(flow => flow.TotalBlocks - flow.UnmigratedBlocks);
        Result.Summary.UnmigratedBlocks = Result.Summary.Flows.Sum(flow => flow.UnmigratedBlocks);
        Result.Summary.RiskyBlocks = Result.Summary.Flows.Sum(flow => flow.RiskyBlocks);
        Result.Summary.ActiveRowSelections = Result.Summary.Flows.Sum(flow => flow.ActiveRowSelections);
        // VariableDependencies is only summed here and is not recomputed per flow.
        Result.Summary.VariableDependencies = Result.Summary.Flows.Sum(flow => flow.VariableDependencies);

        // Diagnostics are rebuilt last so their severities and risk flags reflect the refreshed
        // blocks.
        BuildDiagnostics(Result);
    }
}
