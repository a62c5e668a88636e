using System.Text;
using Newtonsoft.Json;
using RSATMigrationFusion.Services;

namespace RSATMigrationFusion.Studio.Services;

/// <summary>
/// Review sessions, preferences, export, send and the summary text.
/// </summary>
public sealed partial class MigrationWorkbenchService
{
    private const string ReviewSessionFilter = "Review session (*.json)|*.json";

    public async Task SaveReviewSessionAsync()
    {
        if (Result is null)
        {
            return;
        }

        var path = _fileDialogService.SaveTextFile("review-session.json", ReviewSessionFilter);
        if (path is null)
        {
            return;
        }

        await File.WriteAllTextAsync(path, JsonConvert.SerializeObject(BuildReviewSessionDocument(), Formatting.Indented), Encoding.UTF8);
        StatusMessage = "Review session saved";
        AppendLog($"Review session saved to '{path}'.");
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

        var session = JsonConvert.DeserializeObject<ReviewSessionDocument>(await File.ReadAllTextAsync(path, Encoding.UTF8));
        if (session is null)
        {
            return;
        }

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
        ReviewLoadVersion++;
        ResetRunState();
        LastActionTitle = "Load Review Session";
        ApplyReviewSessionRequest(session);
        ValidateCurrentRequest(false);
        if (ValidationMessages.Count > 0)
        {
            StatusMessage = "Validation failed";
            NotifyStateChanged();
            return;
        }

        IsBusy = true;
        IsLoadingReviewSession = true;
        StatusMessage = "Opening review session";
        UserGuidanceMessage = "Studio is analyzing the session's RSAT input again and restoring the saved review.";
        ShowUserGuidance = true;
        NotifyStateChanged();
        try
        {
            var request = BuildRunRequest(false);
            var result = await Task.Run(() => BuildReviewRun(request));
            RestoreReviewSessionState(session, result);
            Result = result;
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
            IsBusy = false;
            IsLoadingReviewSession = false;
            NotifyStateChanged();
        }
    }

    public async Task SavePreferencesAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_preferencesPath))!);
        await File.WriteAllTextAsync(_preferencesPath, JsonConvert.SerializeObject(BuildPreferenceDocument(), Formatting.Indented), Encoding.UTF8);
        StatusMessage = "Preferences saved";
        AppendLog($"Preferences saved to '{_preferencesPath}'.");
    }

    /// <summary>
    /// Fills the setup from the stored preferences and the blank login defaults of the current
    /// review; login values already entered stay.
    /// </summary>
    public void ApplyStoredPreferencesToReview()
    {
        var preferences = ReadStoredPreferences();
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
            if (string.IsNullOrWhiteSpace(loginBlock.UrlValue)) loginBlock.UrlValue = preferences.PreferredLoginUrl;
            if (string.IsNullOrWhiteSpace(loginBlock.BrowserValue)) loginBlock.BrowserValue = preferences.PreferredLoginBrowser;
            if (string.IsNullOrWhiteSpace(loginBlock.UsernameValue)) loginBlock.UsernameValue = preferences.PreferredLoginUsername;
        }

        HasAppliedPreferencesBadge = true;
        CaptureReviewHistoryState("Apply preferences");
        StatusMessage = "Preferences applied";
        NotifyStateChanged();
    }

    /// <summary>
    /// Checks the setup and the reviewed blocks; false leaves the messages for the page.
    /// </summary>
    private bool PassesPreflight(bool includeImportSettings)
    {
        ValidateCurrentRequest(includeImportSettings);
        if (ValidationMessages.Count == 0)
        {
            AddPreflightMessages(includeImportSettings);
        }

        if (ValidationMessages.Count == 0 && PreflightIssues.Count == 0)
        {
            return true;
        }

        StatusMessage = ValidationMessages.Count > 0 ? "Validation failed" : "Preflight failed";
        NotifyStateChanged();
        return false;
    }

    public async Task ExportPackageAsync()
    {
        if (Result is null || IsBusy || !PassesPreflight(false))
        {
            return;
        }

        await RunBusyAsync(() => IsExportingPackage = true, "Export failed", async () =>
        {
            var results = await BuildFreshExportResultsAsync();
            var existing = results.Select(result => result.ZipFilePath).Where(File.Exists).ToList();
            if (existing.Count > 0)
            {
                _pendingOverwriteExportResults.Clear();
                _pendingOverwriteExportResults.AddRange(results);
                PendingZipOverwritePaths.Clear();
                PendingZipOverwritePaths.AddRange(existing);
                PendingZipOverwritePath = existing[0];
                ShowZipOverwritePrompt = true;
                StatusMessage = "Waiting for overwrite confirmation";
                return;
            }

            await WriteExportResultsAsync(results);
        });
    }

    public async Task ConfirmOverwriteZipExportAsync()
    {
        var results = _pendingOverwriteExportResults.ToList();
        DismissZipOverwritePrompt();
        if (results.Count > 0)
        {
            await RunBusyAsync(() => IsExportingPackage = true, "Export failed", () => WriteExportResultsAsync(results));
        }
    }

    public void DismissZipOverwritePrompt()
    {
        ShowZipOverwritePrompt = false;
        _pendingOverwriteExportResults.Clear();
        PendingZipOverwritePaths.Clear();
        PendingZipOverwritePath = string.Empty;
        NotifyStateChanged();
    }

    private async Task<List<MigrationRunResult>> WriteExportResultsAsync(IReadOnlyList<MigrationRunResult> results)
    {
        var written = new List<MigrationRunResult>();
        for (var index = 0; index < results.Count; index++)
        {
            written.AddRange(await ExportPackageWithSizeSplittingAsync(results[index], index + 1, results.Count, _maxZipChunkSizeBytes));
        }

        HasExportedCurrentPackage = true;
        HasPendingEditsToExport = false;
        CurrentWorkflowStage = ReviewWorkflowStage.Deliver;
        StatusMessage = "Package exported";
        UserGuidanceMessage = $"Exported {string.Join(", ", written.Select(result => result.ZipFilePath))}.";
        AppendLog(UserGuidanceMessage);
        return written;
    }

    /// <summary>
    /// Sends a freshly written package, with its own zip and temp folder, to the controller.
    /// </summary>
    public async Task ImportPackageAsync()
    {
        if (Result is null || IsBusy || !PassesPreflight(true))
        {
            return;
        }

        await RunBusyAsync(() => IsSendingPackage = true, "Send failed", async () =>
        {
            var importRequest = BuildRunRequest(true);
            var parts = await WriteExportResultsAsync(await BuildFreshExportResultsAsync(assignUniqueSendArtifacts: true));
            foreach (var part in parts)
            {
                part.Request.ControllerUrl = importRequest.ControllerUrl;
                part.Request.ApiKey = importRequest.ApiKey;
                part.Request.TeamId = importRequest.TeamId;
                part.Request.TargetFolder = importRequest.TargetFolder;
                part.Request.ControllerTimeoutSeconds = importRequest.ControllerTimeoutSeconds;
                await Task.Run(() => _migrationService.ImportPackage(part, AppendLog));
            }

            StatusMessage = "Package sent";
            UserGuidanceMessage = $"The package was imported into '{importRequest.TargetFolder}'.";
        }, GetSendFailureGuidance);
    }

    public async Task ExportSummaryAsync()
    {
        if (Result is null)
        {
            return;
        }

        var path = _fileDialogService.SaveTextFile("migration-summary.txt", "Text file (*.txt)|*.txt");
        if (path is null)
        {
            return;
        }

        await File.WriteAllTextAsync(path, BuildSummaryText(Result, Diagnostics), Encoding.UTF8);
        StatusMessage = "Summary exported";
        AppendLog($"Review summary written to '{path}'.");
    }

    /// <summary>
    /// Runs one export or send with the busy flags set; a failure becomes the error message.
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
            ErrorMessage = describeFailure?.Invoke(ex.Message) ?? ex.Message;
            ExceptionDetails = ex.ToString();
            StatusMessage = failureStatus;
            AppendLog($"ERROR: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
            IsExportingPackage = false;
            IsSendingPackage = false;
            NotifyStateChanged();
        }
    }
}
