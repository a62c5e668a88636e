/*
 * Saves and loads review sessions as JSON, stores and applies preferences, exports the reviewed
 * package as zip files, sends it to the controller and writes a text summary. Most actions run
 * inside RunBusyAsync, which sets the busy flags, clears old errors, turns an exception into the
 * error fields and clears the flags afterwards. Loading a session over an open review, and
 * exporting onto existing zips, both park their data in fields and raise a prompt flag. The
 * matching Confirm method carries on from that data, and the Dismiss method drops it. Export and
 * send must pass preflight first, and both move the workflow to Deliver.
 */
using System.Text;
using Newtonsoft.Json;
using RSATMigrationFusion.Services;

namespace RSATMigrationFusion.Studio.Services;

/// <summary>
/// Review sessions, preferences, export, send and the summary text.
/// </summary>
public sealed partial class MigrationWorkbenchService
{
    /// <summary>
    /// A file dialog filter as description and pattern, separated by a pipe.
    /// </summary>
    private const string ReviewSessionFilter = "Review session (*.json)|*.json";

    public async Task SaveReviewSessionAsync()
    {
        // With no result there is nothing to save. The busy check keeps this from overlapping
        // another running action.
        if (Result is null || IsBusy)
        {
            return;
        }

        // A null path ends the call with no change.
        var path = _fileDialogService.SaveTextFile("review-session.json", ReviewSessionFilter);
        if (path is null)
        {
            return;
        }

        // No activity flag fits a file save, so the setup action is empty.
        await RunBusyAsync(() => { }, "Review session not saved", async () =>
        {
            await File.WriteAllTextAsync(path, JsonConvert.SerializeObject(BuildReviewSessionDocument(), Formatting.Indented), Encoding.UTF8);
            StatusMessage = "Review session saved";
            AppendLog($"Review session saved to '{path}'.");
        });
    }

    /// <summary>
    /// With a review open, the replace prompt decides; otherwise the session opens at once.
    /// </summary>
    public async Task LoadReviewSessionAsync()
    {
        if (IsBusy)
        {
            return;
        }

        var path = _fileDialogService.OpenFile(ReviewSessionFilter);
        if (path is null)
        {
            return;
        }

        // A file that cannot be read, is not JSON or names no input folder is refused here, before
        // the current review is touched.
        ReviewSessionDocument? session = null;
        try
        {
            // Only read, permission and Newtonsoft JSON errors are caught; any other exception
            // leaves the method.
            session = JsonConvert.DeserializeObject<ReviewSessionDocument>(await File.ReadAllTextAsync(path, Encoding.UTF8));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // The details are kept here, and the message is set just below together with the
            // null-session case.
            ExceptionDetails = ex.ToString();
        }

        if (session is null || string.IsNullOrWhiteSpace(session.InputFolder))
        {
            ErrorMessage = $"'{path}' could not be opened as a review session.";
            StatusMessage = "Review session failed";
            AppendLog($"ERROR: {ErrorMessage}");
            return;
        }

        // The session is parked and only the prompt is raised. Nothing about the open review
        // changes until ConfirmReplaceWithReviewSessionAsync runs.
        if (Result is not null)
        {
            _pendingReviewSessionPath = path;
            _pendingReviewSession = session;
            PendingReviewSessionSource = session.InputFolder;
            ShowReviewSessionReplacePrompt = true;
            NotifyStateChanged();
            return;
        }

        await OpenReviewSessionAsync(session, path);
    }

    public async Task ConfirmReplaceWithReviewSessionAsync()
    {
        // Both values are read before the dismiss call, because it clears them.
        var session = _pendingReviewSession;
        var path = _pendingReviewSessionPath;
        DismissReviewSessionReplacePrompt();
        if (session is not null)
        {
            await OpenReviewSessionAsync(session, path ?? string.Empty);
        }
    }

    public void DismissReviewSessionReplacePrompt()
    {
        ShowReviewSessionReplacePrompt = false;
        PendingReviewSessionSource = string.Empty;
        _pendingReviewSession = null;
        _pendingReviewSessionPath = null;
        NotifyStateChanged();
    }

    /// <summary>
    /// Re-runs the analysis for the session's input and puts the saved block states and
    /// selection back on top of it.
    /// </summary>
    private async Task OpenReviewSessionAsync(ReviewSessionDocument session, string path)
    {
        // The version goes up before validation, so even a session that fails validation counts as
        // a new load. That makes the page restart its resolved-flow tracking.
        ReviewLoadVersion++;
        ResetRunState();
        LastActionTitle = "Load Review Session";
        ApplyReviewSessionRequest(session);
        // False leaves the import settings out of this check.
        ValidateCurrentRequest(false);
        if (ValidationMessages.Count > 0)
        {
            StatusMessage = "Validation failed";
            NotifyStateChanged();
            return;
        }

        // This path sets its own busy flags instead of using RunBusyAsync, so
        // IsLoadingReviewSession can be raised and the guidance text chosen here.
        IsBusy = true;
        IsLoadingReviewSession = true;
        StatusMessage = "Opening review session";
        UserGuidanceMessage = "Studio is analyzing the session's RSAT input again and restoring the saved review.";
        ShowUserGuidance = true;
        NotifyStateChanged();
        try
        {
            var request = BuildRunRequest(false);
            // The analysis runs on the thread pool. Result is set only after the saved states have
            // been put on the new run.
            var result = await Task.Run(() => BuildReviewRun(request));
            RestoreReviewSessionState(session, result);
            Result = result;
            // History starts from the restored state, so the restored edits become the starting
            // point.
            InitializeReviewHistory();
            HasLoadedReviewSession = true;
            CurrentWorkflowStage = ReviewWorkflowStage.Review;
            StatusMessage = "Review session loaded";
            UserGuidanceMessage = $"The review session '{Path.GetFileName(path)}' was opened. Enter login passwords again before exporting.";
            AppendLog($"Review session loaded from '{path}'.");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            ExceptionDetails = ex.ToString();
            StatusMessage = "Review session failed";
            AppendLog($"ERROR: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // The flags are cleared on success and on failure alike, so a failed load does not
            // leave the workbench busy.
            IsBusy = false;
            IsLoadingReviewSession = false;
            NotifyStateChanged();
        }
    }

    public async Task SavePreferencesAsync()
    {
        if (IsBusy)
        {
            return;
        }

        await RunBusyAsync(() => { }, "Preferences not saved", async () =>
        {
            // GetFullPath gives GetDirectoryName a full path, so a preferences path that is only a
            // file name still yields its folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_preferencesPath))!);
            await File.WriteAllTextAsync(_preferencesPath, JsonConvert.SerializeObject(BuildPreferenceDocument(), Formatting.Indented), Encoding.UTF8);
            StatusMessage = "Preferences saved";
            AppendLog($"Preferences saved to '{_preferencesPath}'.");
        });
    }

    /// <summary>
    /// Fills the setup from the stored preferences and the blank login defaults of the current
    /// review; login values already entered stay.
    /// </summary>
    public void ApplyStoredPreferencesToReview()
    {
        if (IsBusy)
        {
            return;
        }

        var preferences = ReadStoredPreferences();
        // A null result means no stored preferences were read, and the user is told to save some
        // first.
        if (preferences is null)
        {
            UserGuidanceMessage = "No stored preferences were found. Save preferences first.";
            ShowUserGuidance = true;
            NotifyStateChanged();
            return;
        }

        ApplyPreferencesToRequest(preferences);
        foreach (var loginBlock in GetAllLoginBlocks())
        {
            // Only blank fields are filled, so values a reviewer already typed are kept. The
            // password is never touched here.
            if (string.IsNullOrWhiteSpace(loginBlock.UrlValue)) loginBlock.UrlValue = preferences.PreferredLoginUrl;
            if (string.IsNullOrWhiteSpace(loginBlock.BrowserValue)) loginBlock.BrowserValue = preferences.PreferredLoginBrowser;
            if (string.IsNullOrWhiteSpace(loginBlock.UsernameValue)) loginBlock.UsernameValue = preferences.PreferredLoginUsername;
        }

        // The setup and the login blocks changed, so earlier checks no longer describe them.
        ValidateCurrentRequest(false);
        HasAppliedPreferencesBadge = true;
        // Records the change as a review history step named "Apply preferences".
        CaptureReviewHistoryState("Apply preferences");
        StatusMessage = "Preferences applied";
        AppendLog($"Preferences from '{_preferencesPath}' applied; blank login URL, browser and username filled where blank in {GetAllLoginBlocks().Count} login block(s).");
    }

    /// <summary>
    /// Checks the setup and the reviewed blocks; false leaves the messages for the page.
    /// </summary>
    private bool PassesPreflight(bool includeImportSettings)
    {
        // Old errors are cleared first, so a pass does not leave a stale error showing.
        ErrorMessage = string.Empty;
        ExceptionDetails = string.Empty;
        ValidateCurrentRequest(includeImportSettings);
        // Block-level preflight runs only once the setup itself is valid, so setup errors are not
        // buried under block issues.
        if (ValidationMessages.Count == 0)
        {
            AddPreflightMessages(includeImportSettings);
        }

        if (ValidationMessages.Count == 0 && PreflightIssues.Count == 0)
        {
            return true;
        }

        // When both kinds of problem exist, the status names validation.
        StatusMessage = ValidationMessages.Count > 0 ? "Validation failed" : "Preflight failed";
        NotifyStateChanged();
        return false;
    }

    public async Task ExportPackageAsync()
    {
        // Preflight is checked last because it clears errors and sets the status; without a result
        // or while busy, those stay as they are.
        if (Result is null || IsBusy || !PassesPreflight(false))
        {
            return;
        }

        await RunBusyAsync(() => IsExportingPackage = true, "Export failed", async () =>
        {
            // Results are built fresh on every export. Existing zips are checked before anything
            // is written.
            var results = await BuildFreshExportResultsAsync();
            var existing = FindExistingExportZips(results);
            if (existing.Count > 0)
            {
                // The fresh results are kept for the confirm step. Returning inside the action
                // still lets RunBusyAsync clear the busy flags while the prompt waits.
                _pendingOverwriteExportResults.Clear();
                _pendingOverwriteExportResults.AddRange(results);
                PendingZipOverwritePaths.Clear();
                PendingZipOverwritePaths.AddRange(existing);
                PendingZipOverwritePath = existing[0];
                ShowZipOverwritePrompt = true;
                StatusMessage = "Waiting for overwrite confirmation";
                return;
            }

            await ExportResultsAsync(results);
        });
    }

    /// <summary>
    /// The confirmed files are removed first, so parts of an earlier split that this export does
    /// not write again do not stay beside the new package.
    /// </summary>
    public async Task ConfirmOverwriteZipExportAsync()
    {
        // Copies are taken before the dismiss call clears both lists.
        var results = _pendingOverwriteExportResults.ToList();
        var existing = PendingZipOverwritePaths.ToList();
        DismissZipOverwritePrompt();
        if (results.Count > 0)
        {
            await RunBusyAsync(() => IsExportingPackage = true, "Export failed", () =>
            {
                // The old files are deleted inside the busy action, before the new zips are
                // written.
                existing.ForEach(TryDeleteFile);
                return ExportResultsAsync(results);
            });
        }
    }

    /// <summary>
    /// The zips an export would replace: each package's zip and the parts an earlier size split
    /// left beside it (name-part-N.zip), since a split export keeps only its parts.
    /// </summary>
    private static List<string> FindExistingExportZips(IEnumerable<MigrationRunResult> results)
    {
        return results
            .SelectMany(result =>
            {
                // Example: for out/pkg.zip the pattern is "pkg-part-*.zip", so out/pkg.zip,
                // out/pkg-part-1.zip and out/pkg-part-2.zip are all collected. Parts sort as
                // strings, so part-10 comes before part-2.
                var directory = Path.GetDirectoryName(Path.GetFullPath(result.ZipFilePath))!;
                var partPattern = $"{Path.GetFileNameWithoutExtension(result.ZipFilePath)}-part-*{Path.GetExtension(result.ZipFilePath)}";
                // GetFiles would throw on a folder that does not exist, so such a folder
                // contributes no parts. The zip path is still added and then dropped by the
                // File.Exists filter.
                var parts = Directory.Exists(directory) ? Directory.GetFiles(directory, partPattern).Order() : Enumerable.Empty<string>();
                return parts.Prepend(Path.GetFullPath(result.ZipFilePath));
            })
            .Where(File.Exists)
            .Distinct()
            .ToList();
    }

    public void DismissZipOverwritePrompt()
    {
        ShowZipOverwritePrompt = false;
        _pendingOverwriteExportResults.Clear();
        PendingZipOverwritePaths.Clear();
        PendingZipOverwritePath = string.Empty;
        // Only the waiting message is replaced. A failure status set in the meantime stays.
        if (string.Equals(StatusMessage, "Waiting for overwrite confirmation", StringComparison.Ordinal))
        {
            StatusMessage = GetReviewHistoryStatusMessage();
        }

        NotifyStateChanged();
    }

    private async Task<List<MigrationRunResult>> WriteExportResultsAsync(IReadOnlyList<MigrationRunResult> results)
    {
        var written = new List<MigrationRunResult>();
        for (var index = 0; index < results.Count; index++)
        {
            // Each result gets its 1-based position, the total and the chunk size limit. One
            // result can come back as several written parts, so the written list can be longer
            // than the input.
            written.AddRange(await ExportPackageWithSizeSplittingAsync(results[index], index + 1, results.Count, _maxZipChunkSizeBytes));
        }

        return written;
    }

    /// <summary>
    /// Writes the reviewed package to the output zip; only this, not a send's own zip, counts as
    /// the exported package.
    /// </summary>
    private async Task ExportResultsAsync(IReadOnlyList<MigrationRunResult> results)
    {
        var written = await WriteExportResultsAsync(results);
        // Only a finished write reaches these flags. A failure leaves the package marked as not
        // exported.
        HasExportedCurrentPackage = true;
        HasPendingEditsToExport = false;
        CurrentWorkflowStage = ReviewWorkflowStage.Deliver;
        StatusMessage = "Package exported";
        UserGuidanceMessage = $"Exported {string.Join(", ", written.Select(result => result.ZipFilePath))}.";
        AppendLog(UserGuidanceMessage);
    }

    /// <summary>
    /// Sends a freshly written package, with its own zip and temp folder, to the controller.
    /// </summary>
    public async Task ImportPackageAsync()
    {
        if (Result is null || IsBusy || !ImportToControllerEnabled || !PassesPreflight(true))
        {
            return;
        }

        await RunBusyAsync(() => IsSendingPackage = true, "Send failed", async () =>
        {
            var importRequest = BuildRunRequest(true);
            // Send zips are written with unique artifacts, so they do not replace the exported
            // package. The controller settings below are copied onto every written part before it
            // is sent.
            var parts = await WriteExportResultsAsync(await BuildFreshExportResultsAsync(assignUniqueSendArtifacts: true));
            for (var index = 0; index < parts.Count; index++)
            {
                var part = parts[index];
                part.Request.ControllerUrl = importRequest.ControllerUrl;
                part.Request.ApiKey = importRequest.ApiKey;
                part.Request.TeamId = importRequest.TeamId;
                part.Request.TargetFolder = importRequest.TargetFolder;
                part.Request.ControllerTimeoutSeconds = importRequest.ControllerTimeoutSeconds;
                // For three parts the status reads "Sending package 2 of 3".
                StatusMessage = parts.Count == 1 ? "Sending package" : $"Sending package {index + 1} of {parts.Count}";
                UserGuidanceMessage = $"Studio is sending '{Path.GetFileName(part.ZipFilePath)}' to '{importRequest.ControllerUrl}'.";
                NotifyStateChanged();
                // Parts are sent one after another. A failing part throws and stops the remaining
                // ones, and RunBusyAsync words the error through GetSendFailureGuidance.
                await Task.Run(() => _migrationService.ImportPackage(part, AppendLog));
            }

            CurrentWorkflowStage = ReviewWorkflowStage.Deliver;
            StatusMessage = "Package sent";
            UserGuidanceMessage = $"The package was imported into '{importRequest.TargetFolder}'.";
            AppendLog(UserGuidanceMessage);
        }, GetSendFailureGuidance);
    }

    public async Task ExportSummaryAsync()
    {
        if (Result is null || IsBusy)
        {
            return;
        }

        var path = _fileDialogService.SaveTextFile("migration-summary.txt", "Text file (*.txt)|*.txt");
        if (path is null)
        {
            return;
        }

        var result = Result;
        // The target folder goes into the summary only when sending to the controller is enabled.
        var targetFolder = ImportToControllerEnabled ? Request.TargetFolder : string.Empty;
        await RunBusyAsync(() => { }, "Summary not exported", async () =>
        {
            await File.WriteAllTextAsync(path, BuildSummaryText(result, targetFolder, Diagnostics), Encoding.UTF8);
            StatusMessage = "Summary exported";
            AppendLog($"Review summary written to '{path}'.");
        });
    }

    /// <summary>
    /// Runs one export, send or file save with the busy flags set; a failure becomes the error
    /// message.
    /// </summary>
    private async Task RunBusyAsync(Action setActivity, string failureStatus, Func<Task> action, Func<string?, string>? describeFailure = null)
    {
        IsBusy = true;
        setActivity();
        ErrorMessage = string.Empty;
        ExceptionDetails = string.Empty;
        ShowUserGuidance = true;
        NotifyStateChanged();
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // The describer receives the raw message and its text replaces it; with no describer
            // the raw message is shown.
            ErrorMessage = describeFailure?.Invoke(ex.Message) ?? ex.Message;
            ExceptionDetails = ex.ToString();
            StatusMessage = failureStatus;
            // The progress guidance ("Studio is sending ...") no longer holds; the error says what
            // to do.
            ShowUserGuidance = false;
            AppendLog($"ERROR: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Every activity flag is cleared here, whichever one setActivity raised.
            IsBusy = false;
            IsExportingPackage = false;
            IsSendingPackage = false;
            NotifyStateChanged();
        }
    }
}
