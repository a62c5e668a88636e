/*
 * Private helpers of the partial MigrationWorkbenchService. They turn send error text into user
 * guidance and recompute a review block's active-row note, warnings and risk flag. They also
 * gather suppressed steps near a block, locate the producer or consumer block of a variable
 * dependency, and render a plain-text run summary. RefreshAppliedBlockReviewState must run before
 * IsRiskyReviewBlock is read, because the latter only returns the flag the former stores.
 * Dependency lookup tries an exact type-and-name match first and falls back to
 * ScoreDependencyBlock's weighted heuristic.
 */
using RSATMigrationFusion.Services;
using System.Data;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RSATMigrationFusion.Studio.Services;

public sealed partial class MigrationWorkbenchService
{
    /// <summary>
    /// The checks run in order and the first match wins. A message mentioning both "Team ID" and
    /// "folder", for example, gets the Team ID guidance.
    /// </summary>
    private static string GetSendFailureGuidance(string? errorMessage)
    {
        if (string.IsNullOrWhiteSpace(errorMessage))
        {
            return "Send failed. Check Controller URL, Team ID, API key, and target folder, then try again.";
        }

        if (errorMessage.Contains("Please check API key", StringComparison.OrdinalIgnoreCase))
        {
            return "Send failed. Leapwork did not accept the API key. Check that the key is correct and try again.";
        }

        if (errorMessage.Contains("Import/Export and Flow Hierarchy scopes", StringComparison.OrdinalIgnoreCase) ||
            errorMessage.Contains("Import/Export scope", StringComparison.OrdinalIgnoreCase))
        {
            return "Send failed. The API key does not have the required Leapwork permissions. Check the key access and try again.";
        }

        if (errorMessage.Contains("target team", StringComparison.OrdinalIgnoreCase) ||
            errorMessage.Contains("Team ID", StringComparison.OrdinalIgnoreCase) ||
            errorMessage.Contains("\"teamId\"", StringComparison.OrdinalIgnoreCase) ||
            (errorMessage.Contains("teamid", StringComparison.OrdinalIgnoreCase) && errorMessage.Contains("not valid", StringComparison.OrdinalIgnoreCase)))
        {
            return "Send failed. The Team ID could not be validated for this API key. Check the Team ID and try again.";
        }

        // Because && binds tighter than ||, this matches "target folder" on its own, or "folder"
        // together with "hierarchy".
        if (errorMessage.Contains("target folder", StringComparison.OrdinalIgnoreCase) ||
            errorMessage.Contains("folder", StringComparison.OrdinalIgnoreCase) && errorMessage.Contains("hierarchy", StringComparison.OrdinalIgnoreCase))
        {
            return "Send failed. Leapwork could not open or create the target folder. Check the folder name and Team ID, then try again.";
        }

        if (errorMessage.Contains("504", StringComparison.OrdinalIgnoreCase) ||
            errorMessage.Contains("Gateway Timeout", StringComparison.OrdinalIgnoreCase))
        {
            return "Send failed. The cloud gateway timed out while waiting for Leapwork. The import may still have started on the server. Try again with smaller package parts or a longer gateway timeout.";
        }

        if (errorMessage.Contains("Could not perform import in Leapwork", StringComparison.OrdinalIgnoreCase))
        {
            return "Send failed. Leapwork rejected the package. Check recent block edits, locator values, and flow structure.";
        }

        // The fallback text is the same as the one returned for a blank message.
        return "Send failed. Check Controller URL, Team ID, API key, and target folder, then try again.";
    }

    private static void RefreshAppliedBlockReviewState(BlockReviewItem block)
    {
        // The active-row flag is recomputed from the block on every call rather than trusted from
        // an earlier run.
        var isActiveRow = IsActiveRowBlock(block);
        block.IsActiveRowTargeting = isActiveRow;

        // A note that is one of the generated texts is swapped for the current text while the
        // block targets the active row, and cleared otherwise. A non-generated note is only
        // supplemented when it is blank.
        if (IsActiveRowGeneratedNote(block.Notes))
        {
            block.Notes = isActiveRow ? ActiveRowReviewNote : string.Empty;
        }
        else if (isActiveRow && string.IsNullOrWhiteSpace(block.Notes))
        {
            block.Notes = ActiveRowReviewNote;
        }

        // Generated notes and the behaviour warning are stripped first so that repeated calls do
        // not pile up copies. The note then goes first and the behaviour warning last.
        var warnings = block.Warnings
            .Where(warning => !IsActiveRowGeneratedNote(warning) &&
                              !string.Equals(warning, ActiveRowBehaviorWarning, StringComparison.Ordinal))
            .ToList();

        if (!string.IsNullOrWhiteSpace(block.Notes))
        {
            warnings.Insert(0, block.Notes);
        }

        if (isActiveRow)
        {
            warnings.Add(ActiveRowBehaviorWarning);
        }

        // Distinct keeps the first occurrence, so a note that was already among the warnings stays
        // at index 0.
        block.Warnings = warnings
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // A block is risky when it has any note that does not mark it as unmigrated, so the
        // generated active-row note alone makes a block risky.
        block.IsCurrentlyRisky = !IsUnmigratedBlock(block) && !string.IsNullOrWhiteSpace(block.Notes);
    }

    private static bool IsUnmigratedBlock(BlockReviewItem block)
    {
        // This is a case-insensitive prefix test on the note text.
        return block.Notes.StartsWith("NOT MIGRATED", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRiskyReviewBlock(BlockReviewItem block)
    {
        // This reflects only the last RefreshAppliedBlockReviewState result and does not recompute
        // anything.
        return block.IsCurrentlyRisky;
    }

    private static bool IsActiveRowGeneratedNote(string? text)
    {
        // Either of the two fixed texts counts as generated, so both are replaced or removed on
        // refresh.
        return string.Equals(text, ActiveRowReviewNote, StringComparison.Ordinal) ||
               string.Equals(text, LegacyActiveRowReviewNote, StringComparison.Ordinal);
    }

    private static List<SuppressedStepReviewItem> FindRelatedSuppressedSteps(FlowReviewItem flow, BlockReviewItem block)
    {
        // Without a trace or any suppressed steps there is nothing to correlate, so an empty list
        // is returned.
        if (block.DeveloperTrace == null || flow.SuppressedSteps.Count == 0)
        {
            return [];
        }

        var sourceStepId = block.DeveloperTrace.SourceStepId;
        // A non-positive step id is treated as absent.
        if (sourceStepId <= 0)
        {
            return [];
        }

        // The window is two steps either side, ordered by distance and then id. With source step
        // 10, the result is 10, 9, 11, 8, 12 when all exist.
        return flow.SuppressedSteps
            .Where(step => Math.Abs(step.StepId - sourceStepId) <= 2)
            .OrderBy(step => Math.Abs(step.StepId - sourceStepId))
            .ThenBy(step => step.StepId)
            .ToList();
    }

    private static BlockReviewItem? FindDependencyBlock(FlowReviewItem flow, DependencyReviewItem dependency, bool preferProducer)
    {
        // The direct match takes the first SaveVariable block (producer) or LoadVariable block
        // (consumer) whose variable name equals the dependency's, ignoring case. Blocks with blank
        // names never match here.
        var directMatch = preferProducer
            ? flow.Blocks.FirstOrDefault(block =>
                string.Equals(block.Type, "SaveVariable", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(block.VariableName) &&
                string.Equals(block.VariableName, dependency.VariableName, StringComparison.OrdinalIgnoreCase))
            : flow.Blocks.FirstOrDefault(block =>
                string.Equals(block.Type, "LoadVariable", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(block.VariableName) &&
                string.Equals(block.VariableName, dependency.VariableName, StringComparison.OrdinalIgnoreCase));

        if (directMatch != null)
        {
            return directMatch;
        }

        // The fallback keeps only positive scores, takes the highest, and breaks ties by title
        // ignoring case. It returns null when no block scores above zero.
        return flow.Blocks
            .Select(block => new
            {
                Block = block,
                Score = ScoreDependencyBlock(block, dependency, preferProducer)
            })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Block.Title, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Block)
            .FirstOrDefault();
    }

    /// <summary>
    /// The weights add up from name, description, step-id and type hints. A consumer that matches
    /// on everything scores 8+4+3+10+20+6+16 = 67, and the producer maximum is 8+4+3+1+1+14 = 31.
    /// </summary>
    private static int ScoreDependencyBlock(BlockReviewItem block, DependencyReviewItem dependency, bool preferProducer)
    {
        var score = 0;
        var variableName = dependency.VariableName ?? string.Empty;
        var stepDescription = dependency.ConsumerStepDescription ?? string.Empty;
        var title = block.Title ?? string.Empty;
        var type = block.Type ?? string.Empty;
        var blockVariableName = block.VariableName ?? string.Empty;
        var sourceStepDescription = block.SourceStep?.Description ?? string.Empty;
        var sourceStepId = block.SourceStep?.StepId ?? 0;

        if (!string.IsNullOrWhiteSpace(blockVariableName) &&
            string.Equals(blockVariableName, variableName, StringComparison.OrdinalIgnoreCase))
        {
            score += 8;
        }

        // An equal name also contains itself, so an exact variable-name match earns 8+4 = 12.
        if (!string.IsNullOrWhiteSpace(blockVariableName) &&
            variableName.Contains(blockVariableName, StringComparison.OrdinalIgnoreCase))
        {
            score += 4;
        }

        if (!string.IsNullOrWhiteSpace(variableName) &&
            title.Contains(variableName, StringComparison.OrdinalIgnoreCase))
        {
            score += 3;
        }

        if (!string.IsNullOrWhiteSpace(stepDescription) &&
            string.Equals(sourceStepDescription, stepDescription, StringComparison.OrdinalIgnoreCase))
        {
            // Description matches weigh far more for consumers, since the description compared
            // here is the consumer step's.
            score += preferProducer ? 1 : 10;
        }

        // Matching the consumer step id is the strongest single signal and applies only when
        // searching for the consumer.
        if (!preferProducer &&
            dependency.ConsumerStepId > 0 &&
            sourceStepId == dependency.ConsumerStepId)
        {
            score += 20;
        }

        // Equal descriptions also pass this Contains test, so an exact description earns 16 for a
        // consumer and 2 for a producer.
        if (!string.IsNullOrWhiteSpace(stepDescription) &&
            sourceStepDescription.Contains(stepDescription, StringComparison.OrdinalIgnoreCase))
        {
            score += preferProducer ? 1 : 6;
        }

        if (preferProducer)
        {
            // These are loose substring hints: any type containing "save", or any title containing
            // "save", counts as producer-like.
            if (string.Equals(type, "SaveVariable", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("save", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("setvariable", StringComparison.OrdinalIgnoreCase) ||
                title.Contains("save", StringComparison.OrdinalIgnoreCase) ||
                title.Contains("set variable", StringComparison.OrdinalIgnoreCase))
            {
                score += 14;
            }
        }
        else if (string.Equals(type, "LoadVariable", StringComparison.OrdinalIgnoreCase) ||
                 type.Contains("load", StringComparison.OrdinalIgnoreCase) ||
                 type.Contains("get", StringComparison.OrdinalIgnoreCase) ||
                 title.Contains("load", StringComparison.OrdinalIgnoreCase) ||
                 title.Contains("get variable", StringComparison.OrdinalIgnoreCase))
        {
            score += 16;
        }

        // Since positive weights total at most 67, a Start block always ends at or below -33. The
        // Score > 0 filter in FindDependencyBlock therefore always drops it.
        if (string.Equals(type, "Start", StringComparison.OrdinalIgnoreCase))
        {
            score -= 100;
        }

        return score;
    }

    /// <summary>
    /// The diagnostics sequence is enumerated once and the section is left out entirely when it is
    /// empty. The target folder is passed in because the review run never carries one.
    /// </summary>
    private static string BuildSummaryText(MigrationRunResult result, string targetFolder, IEnumerable<DiagnosticItem> diagnostics)
    {
        // The header and run paths come first, then the aggregate counts, then one section per
        // flow, each followed by a blank line.
        var builder = new StringBuilder();
        builder.AppendLine("RSATMigrationFusion Summary");
        builder.AppendLine();
        builder.AppendLine($"Input Folder: {result.Request.InputFolder}");
        builder.AppendLine($"Zip File: {result.ZipFilePath}");
        builder.AppendLine($"Temp Folder: {result.TempFolder}");
        // The folder printed here is the caller's argument, not a value read from the result.
        builder.AppendLine($"Target Folder: {targetFolder}");
        builder.AppendLine();
        builder.AppendLine($"Test Cases: {result.Summary.TotalTestCases}");
        builder.AppendLine($"Total Blocks: {result.Summary.TotalBlocks}");
        builder.AppendLine($"Unmigrated Blocks: {result.Summary.UnmigratedBlocks}");
        builder.AppendLine($"Risky Blocks: {result.Summary.RiskyBlocks}");
        builder.AppendLine($"Active Row Selections: {result.Summary.ActiveRowSelections}");
        builder.AppendLine($"Variable Dependencies: {result.Summary.VariableDependencies}");
        builder.AppendLine();

        foreach (var flow in result.Summary.Flows)
        {
            builder.AppendLine(flow.Name);
            builder.AppendLine($"  Blocks: {flow.TotalBlocks}");
            builder.AppendLine($"  Unmigrated: {flow.UnmigratedBlocks}");
            builder.AppendLine($"  Active Row: {flow.ActiveRowSelections}");
            builder.AppendLine($"  Dependencies: {flow.VariableDependencies}");
            // Only blocks with a non-blank note are listed under their flow, each as title, type
            // in brackets, then the note.
            foreach (var block in flow.Blocks.Where(b => !string.IsNullOrWhiteSpace(b.Notes)))
            {
                builder.AppendLine($"    - {block.Title} [{block.Type}] {block.Notes}");
            }
            builder.AppendLine();
        }

        var diagnosticList = diagnostics.ToList();
        if (diagnosticList.Count > 0)
        {
            builder.AppendLine("Diagnostics");
            foreach (var diagnostic in diagnosticList)
            {
                // Each diagnostic becomes one indented line in the form severity, flow / block,
                // then the message.
                builder.AppendLine($"  - {diagnostic.Severity}: {diagnostic.FlowName} / {diagnostic.BlockTitle} - {diagnostic.Message}");
            }
        }

        return builder.ToString();
    }
}
