/*
 * Turns a folder of recorded test cases into a reviewable migration summary, then packages the
 * generated assets into a zip and optionally imports that package into a remote controller. Run
 * chains the three public stages in order: PrepareForReview parses and generates in memory,
 * ExportPackage writes files and zips them, and ImportPackage uploads the zip. The
 * MigrationRunResult returned by PrepareForReview is the shared state: the later stages read its
 * normalized request and assets and append to its Logs list. BuildSummary builds one ReviewLookup
 * index over the generated assets and test cases. It then turns every building block into a
 * BlockReviewItem, resolving property values through that index.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using RSATMigrationFusion.Generators;
using RSATMigrationFusion.Objects;

namespace RSATMigrationFusion.Services
{
public sealed class MigrationService
    {
        /// <summary>
        /// Captures placeholders like "{{Order_42_Copy}}": variable becomes "Order_42_Copy" and
        /// testCaseId becomes "42". The lazy prefix still reaches the last id before "_Copy", so
        /// "{{A_1_B_42_Copy}}" yields testCaseId "42".
        /// </summary>
        private static readonly Regex VariableDependencyRegex = new(@"\{\{(?<variable>.*?_(?<testCaseId>\d+)_Copy)\}\}", RegexOptions.Compiled);
        /// <summary>
        /// Without Multiline, $ anchors at the end of the whole string, so only a "SelectedValue:"
        /// on the final line matches. For "Mode: List SelectedValue: Blue" the value group is
        /// "Blue".
        /// </summary>
        private static readonly Regex DropdownSelectedValueRegex = new(@"SelectedValue:\s*(?<value>.*)$", RegexOptions.Compiled);

        /// <summary>
        /// Only the import stage is optional, and it is skipped when the trimmed controller URL is
        /// blank. Any exception from an earlier stage stops the later ones, because nothing here
        /// catches it.
        /// </summary>
        public MigrationRunResult Run(MigrationRequest request, Action<string>? log = null)
        {
            var prepared = PrepareForReview(request, log);
            ExportPackage(prepared, log);

            if (!string.IsNullOrWhiteSpace(prepared.Request.ControllerUrl))
            {
                ImportPackage(prepared, log);
            }

            log?.Invoke("Migration completed.");
            return prepared;
        }

        /// <summary>
        /// The returned result carries the normalized request, not the caller's object. All later
        /// stages must use result.Request so that defaults like "temp" and "migrated.zip" apply
        /// consistently.
        /// </summary>
        public MigrationRunResult PrepareForReview(MigrationRequest request, Action<string>? log = null)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Normalizing before validation means a whitespace-only input folder becomes empty and
            // is rejected by the first check below.
            var normalizedRequest = Normalize(request);
            // Messages are kept in this list as well as forwarded, so the result's Logs hold the
            // full history. ExportPackage and ImportPackage later append to the same list.
            var logs = new List<string>();

            void Log(string message)
            {
                logs.Add(message);
                log?.Invoke(message);
                NLogger.Logger.Info(message);
            }

            if (string.IsNullOrWhiteSpace(normalizedRequest.InputFolder))
            {
                throw new InvalidOperationException("Input folder must be provided.");
            }

            if (!Directory.Exists(normalizedRequest.InputFolder))
            {
                throw new DirectoryNotFoundException($"Input folder '{normalizedRequest.InputFolder}' could not be found.");
            }

            Log($"Starting migration for '{normalizedRequest.InputFolder}'.");
            Log("Parsing RSAT test cases.");
            var parseStopwatch = Stopwatch.StartNew();
            var generationResult = RsatGenerator.Generate(normalizedRequest.InputFolder, normalizedRequest.NoLocal);
            parseStopwatch.Stop();
            var testCases = generationResult.TestCases;
            // The mm\:ss format prints only the minutes component, so a run of 1 h 5 min 3 s is
            // shown as "05:03".
            Log($"Parsed {testCases.Count} test case(s) in {parseStopwatch.Elapsed:mm\\:ss}.");
            if (generationResult.SkippedFolders.Count > 0)
            {
                Log($"Skipped {generationResult.SkippedFolders.Count} RSAT folder(s) during parsing.");
                foreach (var skippedFolder in generationResult.SkippedFolders)
                {
                    Log($"Skipped RSAT folder: {skippedFolder.FolderName} - {skippedFolder.Reason}");
                }
            }

            Log("Generating Calvanix assets.");
            var assetsStopwatch = Stopwatch.StartNew();
            // The temp folder is passed here as well as to ExportPackage, so both stages work
            // against the same normalized path.
            var (assets, recorderJsons) = AssetsGenerator.Generate(testCases, normalizedRequest.D365Url, normalizedRequest.TempFolder);
            assetsStopwatch.Stop();
            Log($"Generated Calvanix assets in {assetsStopwatch.Elapsed:mm\\:ss}.");

            Log("Building migration summary.");
            var summaryStopwatch = Stopwatch.StartNew();
            var summary = BuildSummary(testCases, assets, generationResult.SkippedFolders);
            summaryStopwatch.Stop();
            Log($"Built migration summary in {summaryStopwatch.Elapsed:mm\\:ss}.");
            // A test case counts as missing when its name, or its id if it has no name, matches no
            // flowchart title, compared without regard to case.
            if (summary.MissingFlowTestCases.Count > 0)
            {
                Log($"Detected {summary.MissingFlowTestCases.Count} parsed test case(s) that did not produce migrated flows.");
                foreach (var missingFlowTestCase in summary.MissingFlowTestCases)
                {
                    Log($"Missing migrated flow: {missingFlowTestCase}");
                }
            }
            Log("Migration review model prepared.");

            return new MigrationRunResult
            {
                Request = normalizedRequest,
                ZipFilePath = normalizedRequest.ZipFilePath,
                TempFolder = normalizedRequest.TempFolder,
                Summary = summary,
                Logs = logs,
                Assets = assets,
                RecorderJsons = recorderJsons
            };
        }

        /// <summary>
        /// Requires a result from PrepareForReview whose Assets are set. The steps run in a fixed
        /// order: asset files and recorder JSON are written into TempFolder before that folder is
        /// zipped to ZipFilePath.
        /// </summary>
        public void ExportPackage(MigrationRunResult result, Action<string>? log = null)
        {
            // Declared before the null check, but only called after it, so a null result still
            // fails with ArgumentNullException.
            void Log(string message)
            {
                result.Logs.Add(message);
                log?.Invoke(message);
                NLogger.Logger.Info(message);
            }

            ArgumentNullException.ThrowIfNull(result);

            if (result.Assets == null)
            {
                throw new InvalidOperationException("No generated assets are available for export.");
            }

            Log("Writing temporary asset files.");
            FilesGenerator.Generate(result.Assets, result.TempFolder);
            Log("Writing recorder JSON.");
            RecorderJsonFileGenerator.GenerateJsonFile(result.TempFolder, result.RecorderJsons);
            Log("Packaging Calvanix export zip.");
            ZipGenerator.Generate(result.TempFolder, result.ZipFilePath);
        }

        /// <summary>
        /// Expects ExportPackage to have produced ZipFilePath already, because only the path is
        /// passed on. The API key is required only here, so a review-only or export-only run never
        /// needs it.
        /// </summary>
        public void ImportPackage(MigrationRunResult result, Action<string>? log = null)
        {
            ArgumentNullException.ThrowIfNull(result);

            if (string.IsNullOrWhiteSpace(result.Request.ControllerUrl))
            {
                throw new InvalidOperationException("Controller URL must be provided to import the package.");
            }

            if (string.IsNullOrWhiteSpace(result.Request.ApiKey))
            {
                throw new InvalidOperationException("API key must be provided when Controller URL is set.");
            }

            void Log(string message)
            {
                result.Logs.Add(message);
                log?.Invoke(message);
                NLogger.Logger.Info(message);
            }

            // Passing the local Log lets the importer's progress messages land in result.Logs
            // alongside this service's own messages.
            Log("Importing package into Calvanix.");
            Importer.Import(
                result.ZipFilePath,
                result.Request.ApiKey,
                result.Request.ControllerUrl,
                result.Request.TeamId,
                result.Request.TargetFolder,
                result.Request.ControllerTimeoutSeconds,
                Log);
        }

        /// <summary>
        /// Builds a new request and leaves the caller's object unchanged. Strings are trimmed and
        /// null strings become empty. A blank zip path defaults to "migrated.zip" and a blank temp
        /// folder to "temp"; the numeric and boolean options are copied as given.
        /// </summary>
        private static MigrationRequest Normalize(MigrationRequest request)
        {
            return new MigrationRequest
            {
                InputFolder = request.InputFolder?.Trim() ?? string.Empty,
                ZipFilePath = string.IsNullOrWhiteSpace(request.ZipFilePath) ? "migrated.zip" : request.ZipFilePath.Trim(),
                D365Url = request.D365Url?.Trim() ?? string.Empty,
                TempFolder = string.IsNullOrWhiteSpace(request.TempFolder) ? "temp" : request.TempFolder.Trim(),
                ControllerUrl = request.ControllerUrl?.Trim() ?? string.Empty,
                ApiKey = request.ApiKey?.Trim() ?? string.Empty,
                TeamId = request.TeamId?.Trim() ?? string.Empty,
                TargetFolder = request.TargetFolder?.Trim() ?? string.Empty,
                ControllerTimeoutSeconds = request.ControllerTimeoutSeconds,
                NoLocal = request.NoLocal
            };
        }

        /// <summary>
        /// Produces one FlowReviewItem per flowchart, plus totals that are sums over those flows.
        /// For example, two flows with 6 and 4 blocks, of which 1 and 2 are unmigrated, give
        /// TotalBlocks 10, UnmigratedBlocks 3 and MigratedBlocks 7.
        /// </summary>
        private static MigrationSummary BuildSummary(List<RsatTestCase> testCases, Assets assets, IReadOnlyList<RsatGenerator.SkippedTestCaseFolder> skippedFolders)
        {
            var lookup = BuildReviewLookup(testCases, assets);
            var flowReviewItems = new List<FlowReviewItem>();

            var flowNames = assets.Flowcharts
                .Select(flowchart => flowchart.Title)
                .Where(title => !string.IsNullOrWhiteSpace(title))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Keyed by the folder id before any local title, as placeholders name it. If two test
            // cases share an id, the first one is kept, so producer lookup stays deterministic.
            var testCaseById = testCases
                .Where(t => !string.IsNullOrWhiteSpace(t.TestCaseId))
                .GroupBy(t => t.TestCaseId!.Split(' ')[0], StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var flowchart in assets.Flowcharts)
            {
                // A flowchart with no building blocks still gets a flow item, with zero counts.
                var blocks = lookup.BlocksByFlowchartId.TryGetValue(flowchart.Id, out var flowBlocks)
                    ? flowBlocks
                    : new List<BuildingBlock>();
                // Flowcharts are linked to their source test case only by title equal to the test
                // case name, ignoring case. When none matches, testCase and stepsById stay null
                // and the dependency, suppressed-step and source-step details come out empty.
                lookup.TestCaseByName.TryGetValue(flowchart.Title, out var testCase);
                lookup.StepsByTestCaseName.TryGetValue(flowchart.Title, out var stepsById);
                var blockReviewItems = blocks.Select(block => BuildBlockReviewItem(block, lookup, testCase, stepsById)).ToList();
                // Both orders start at the block's position in the asset list, so they are
                // identical until something reorders the items.
                for (var index = 0; index < blockReviewItems.Count; index++)
                {
                    blockReviewItems[index].DisplayOrder = index;
                    blockReviewItems[index].OriginalDisplayOrder = index;
                }

                // Unmigrated blocks are recognized only by the "NOT MIGRATED" prefix on their
                // notes, the same test GetDisplayBlockType uses.
                var unmigratedCount = blockReviewItems.Count(b => b.Notes.StartsWith("NOT MIGRATED", StringComparison.OrdinalIgnoreCase));
                var riskyCount = blockReviewItems.Count(b => b.IsCurrentlyRisky);
                var activeRowSelections = blockReviewItems.Count(b => b.IsActiveRowTargeting);
                var dependencies = BuildDependencies(testCase, flowchart.Title, testCaseById);
                var dependencyCount = dependencies.Count;
                var suppressedSteps = BuildSuppressedSteps(testCase);

                flowReviewItems.Add(new FlowReviewItem
                {
                    Name = flowchart.Title,
                    TotalBlocks = blocks.Count,
                    UnmigratedBlocks = unmigratedCount,
                    RiskyBlocks = riskyCount,
                    ActiveRowSelections = activeRowSelections,
                    VariableDependencies = dependencyCount,
                    Dependencies = dependencies,
                    Blocks = blockReviewItems,
                    SuppressedSteps = suppressedSteps
                });
            }

            // Names are deduplicated without regard to case and sorted, so two test cases named
            // "Order" and "ORDER" give one entry.
            var missingFlowTestCases = testCases
                .Select(testCase => testCase.TestCaseName ?? testCase.TestCaseId ?? string.Empty)
                .Where(name => !string.IsNullOrWhiteSpace(name) && !flowNames.Contains(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return new MigrationSummary
            {
                TotalTestCases = testCases.Count,
                TotalBlocks = flowReviewItems.Sum(f => f.TotalBlocks),
                MigratedBlocks = flowReviewItems.Sum(f => f.TotalBlocks) - flowReviewItems.Sum(f => f.UnmigratedBlocks),
                UnmigratedBlocks = flowReviewItems.Sum(f => f.UnmigratedBlocks),
                RiskyBlocks = flowReviewItems.Sum(f => f.RiskyBlocks),
                ActiveRowSelections = flowReviewItems.Sum(f => f.ActiveRowSelections),
                VariableDependencies = flowReviewItems.Sum(f => f.VariableDependencies),
                MissingFlowTestCases = missingFlowTestCases,
                SkippedTestCases = skippedFolders
                    .Select(skippedFolder => new SkippedTestCaseInfo
                    {
                        FolderName = skippedFolder.FolderName,
                        Reason = skippedFolder.Reason
                    })
                    .OrderBy(skipped => skipped.FolderName, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                Flows = flowReviewItems.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList()
            };
        }

        /// <summary>
        /// Builds the dictionaries that BuildBlockReviewItem and the Get* helpers query for every
        /// block, so each list is scanned once rather than once per block. Where a key repeats, the
        /// first item wins.
        /// </summary>
        private static ReviewLookup BuildReviewLookup(List<RsatTestCase> testCases, Assets assets)
        {
            var blocksByFlowchartId = assets.BuildingBlocks
                .GroupBy(block => block.FlowchartId)
                .ToDictionary(group => group.Key, group => group.ToList());

            var flowPropertiesByBlockId = assets.FlowProperties
                .GroupBy(property => property.ParentBuildingBlockId)
                .ToDictionary(group => group.Key, group => group.ToList());

            // Child properties are indexed by their parent property id; GetBlockTextValue uses
            // this index to reach values nested under a container property.
            var flowPropertiesByParentPropertyId = assets.FlowProperties
                .Where(property => property.ParentFlowPropertyId.HasValue)
                .GroupBy(property => property.ParentFlowPropertyId!.Value)
                .ToDictionary(group => group.Key, group => group.ToList());

            // Entries with an empty Guid id are dropped, and a null value is stored as an empty
            // string, so a lookup hit always yields a non-null string.
            var textValuesById = assets.LTextEntities
                .Where(entity => entity.Id != Guid.Empty)
                .GroupBy(entity => entity.Id)
                .ToDictionary(group => group.Key, group => group.First().Value ?? string.Empty);

            var booleanValuesById = assets.LBooleanEntities
                .Where(entity => entity.Id != Guid.Empty)
                .GroupBy(entity => entity.Id)
                .ToDictionary(group => group.Key, group => group.First().Value ?? string.Empty);

            var testCaseByName = testCases
                .Where(testCase => !string.IsNullOrWhiteSpace(testCase.TestCaseName))
                .GroupBy(testCase => testCase.TestCaseName!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Each matched test case's steps are indexed by step id for BuildSourceStepPreview; if
            // two steps share an id, only the first is reachable.
            var stepsByTestCaseName = testCases
                .Where(testCase => !string.IsNullOrWhiteSpace(testCase.TestCaseName))
                .GroupBy(testCase => testCase.TestCaseName!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.First().Steps
                        .GroupBy(step => step.Id)
                        .ToDictionary(stepGroup => stepGroup.Key, stepGroup => stepGroup.First()),
                    StringComparer.OrdinalIgnoreCase);

            return new ReviewLookup
            {
                BlocksByFlowchartId = blocksByFlowchartId,
                FlowPropertiesByBlockId = flowPropertiesByBlockId,
                FlowPropertiesByParentPropertyId = flowPropertiesByParentPropertyId,
                TextValuesById = textValuesById,
                BooleanValuesById = booleanValuesById,
                TestCaseByName = testCaseByName,
                StepsByTestCaseName = stepsByTestCaseName
            };
        }

        /// <summary>
        /// Finds every "{{..._&lt;id&gt;_Copy}}" placeholder in the consumer's step values and
        /// records which test case produces each variable. An id with no matching test case still
        /// yields an item, but with an empty ProducerFlowName.
        /// </summary>
        private static List<DependencyReviewItem> BuildDependencies(RsatTestCase? consumerTestCase, string consumerFlowName, IReadOnlyDictionary<string, RsatTestCase> testCaseById)
        {
            if (consumerTestCase?.Steps == null || consumerTestCase.Steps.Count == 0)
            {
                return new List<DependencyReviewItem>();
            }

            var dependencies = new List<DependencyReviewItem>();

            foreach (var step in consumerTestCase.Steps)
            {
                if (string.IsNullOrWhiteSpace(step.Value))
                {
                    continue;
                }

                foreach (Match match in VariableDependencyRegex.Matches(step.Value))
                {
                    var variableName = match.Groups["variable"].Value;
                    var producerTestCaseId = match.Groups["testCaseId"].Value;
                    testCaseById.TryGetValue(producerTestCaseId, out var producerTestCase);

                    dependencies.Add(new DependencyReviewItem
                    {
                        VariableName = variableName,
                        ProducerTestCaseId = producerTestCaseId,
                        ProducerFlowName = producerTestCase?.TestCaseName ?? string.Empty,
                        ConsumerFlowName = consumerFlowName,
                        ConsumerStepId = step.Id,
                        ConsumerStepDescription = step.Description ?? string.Empty
                    });
                }
            }

            // Identical entries, such as the same placeholder appearing twice in one step value,
            // collapse into one. The rest are sorted by variable name, then by step description,
            // both ignoring case.
            return dependencies
                .GroupBy(d => new { d.VariableName, d.ProducerTestCaseId, d.ProducerFlowName, d.ConsumerFlowName, d.ConsumerStepId, d.ConsumerStepDescription })
                .Select(g => g.First())
                .OrderBy(d => d.VariableName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(d => d.ConsumerStepDescription, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Lists only steps flagged as recorder noise, sorted by step id. A blank reason is
        /// replaced by a generic message, so every item has some reason text.
        /// </summary>
        private static List<SuppressedStepReviewItem> BuildSuppressedSteps(RsatTestCase? testCase)
        {
            if (testCase?.Steps == null || testCase.Steps.Count == 0)
            {
                return new List<SuppressedStepReviewItem>();
            }

            return testCase.Steps
                .Where(step => step.IsRecorderNoise)
                .Select(step => new SuppressedStepReviewItem
                {
                    StepId = step.Id,
                    Description = step.Description ?? string.Empty,
                    CommandName = step.CommandName ?? string.Empty,
                    PreviousCommandName = step.PreviousStepCommandName ?? string.Empty,
                    GeneratedActionSignature = step.GeneratedActionSignature ?? string.Empty,
                    IsRecorderNoise = step.IsRecorderNoise,
                    SuppressionSource = step.SuppressionSource,
                    SuppressionConfidence = step.SuppressionConfidence,
                    SuppressionReason = string.IsNullOrWhiteSpace(step.SuppressionReason)
                        ? "Suppressed as recorder noise based on classifier output."
                        : step.SuppressionReason
                })
                .OrderBy(step => step.StepId)
                .ToList();
        }

        /// <summary>
        /// Every editable field is paired with an Original* field that starts with the same value.
        /// Each Get* call is therefore made twice per field rather than cached.
        /// </summary>
        private static BlockReviewItem BuildBlockReviewItem(
            BuildingBlock block,
            ReviewLookup lookup,
            RsatTestCase? testCase,
            IReadOnlyDictionary<int, RsatTestCaseStep>? stepsById)
        {
            var locatorJson = FormatLocatorJson(GetBlockTextValue(block, lookup, "HeadlessRecorderLocator"));
            FusionLocator? locator = null;
            // Only Comment blocks read notes from their comment property; every other block type
            // starts with empty notes.
            var notes = block.Type == BuildingBlockType.Comment ? GetCommentValue(block, lookup) : string.Empty;
            var developerTrace = DeveloperTraceRegistry.TryGet(block.Id, out var traceInfo) ? traceInfo : null;
            var actionTypeValue = GetBlockTextValue(block, lookup, "ValidateActionType");

            // The locator is parsed only when the notes are still empty, so a Comment block that
            // has notes never gets locator-derived fields. A parse failure leaves locator null and
            // all locator fields empty, and is not reported.
            if (string.IsNullOrWhiteSpace(notes) && !string.IsNullOrWhiteSpace(locatorJson))
            {
                try
                {
                    locator = JsonConvert.DeserializeObject<FusionLocator>(locatorJson);
                    if (locator?.Grid?.IsMarkActiveRow == true)
                    {
                        // Setting notes here has two effects later: the block gets
                        // IsCurrentlyRisky and this text becomes its first warning.
                        notes = "Uses active grid-row targeting inferred from RSAT migration";
                    }
                }
                catch
                {
                    locator = null;
                }
            }

            var displayBlockType = GetDisplayBlockType(block.Type.ToString(), actionTypeValue, notes);
            var displayBlockTitle = GetDisplayBlockTitle(block.Title ?? string.Empty, block.Type.ToString(), actionTypeValue, notes);
            var warnings = BuildBlockWarnings(notes, locator, developerTrace).ToList();
            var sourceStep = BuildSourceStepPreview(testCase, stepsById, developerTrace);

            return new BlockReviewItem
            {
                BuildingBlockId = block.Id,
                IsDeleted = false,
                OriginalIsDeleted = false,
                Title = displayBlockTitle,
                OriginalTitle = displayBlockTitle,
                Type = displayBlockType,
                LocatorJson = locatorJson,
                Notes = notes,
                LocatorStrategy = locator?.LocatorStrategy ?? string.Empty,
                OriginalLocatorStrategy = locator?.LocatorStrategy ?? string.Empty,
                ControlName = locator?.ControlName ?? string.Empty,
                OriginalControlName = locator?.ControlName ?? string.Empty,
                UseGridLocator = locator?.Grid != null,
                OriginalUseGridLocator = locator?.Grid != null,
                GridControlName = locator?.Grid?.ControlName ?? string.Empty,
                OriginalGridControlName = locator?.Grid?.ControlName ?? string.Empty,
                GridColumnName = locator?.Grid?.ColumnName ?? string.Empty,
                OriginalGridColumnName = locator?.Grid?.ColumnName ?? string.Empty,
                GridColumnIndexValue = FormatGridNumber(locator?.Grid?.ColumnIndex),
                OriginalGridColumnIndexValue = FormatGridNumber(locator?.Grid?.ColumnIndex),
                GridPrimaryKeyColumn = locator?.Grid?.PrimaryKeyColumn ?? string.Empty,
                OriginalGridPrimaryKeyColumn = locator?.Grid?.PrimaryKeyColumn ?? string.Empty,
                GridRowMode = GetGridRowMode(locator),
                OriginalGridRowMode = GetGridRowMode(locator),
                GridRowIndexValue = FormatGridNumber(locator?.Grid?.RowIndex),
                OriginalGridRowIndexValue = FormatGridNumber(locator?.Grid?.RowIndex),
                RowSelectionMode = GetRowSelectionMode(locator, block, lookup),
                OriginalRowSelectionMode = GetRowSelectionMode(locator, block, lookup),
                RowIndexValue = GetBlockTextValue(block, lookup, "RowIndex"),
                OriginalRowIndexValue = GetBlockTextValue(block, lookup, "RowIndex"),
                VariableName = GetBlockTextValue(block, lookup, "Name"),
                OriginalVariableName = GetBlockTextValue(block, lookup, "Name"),
                DropdownIdentifierType = GetBlockTextValue(block, lookup, "D365OptionSetValueBy"),
                OriginalDropdownIdentifierType = GetBlockTextValue(block, lookup, "D365OptionSetValueBy"),
                DropdownValue = GetDropdownValue(block, lookup),
                OriginalDropdownValue = GetDropdownValue(block, lookup),
                ActionTypeValue = actionTypeValue,
                OriginalActionTypeValue = actionTypeValue,
                TextValue = GetBlockTextValue(block, lookup, "Text"),
                OriginalTextValue = GetBlockTextValue(block, lookup, "Text"),
                UrlValue = GetBlockTextValue(block, lookup, "Url"),
                OriginalUrlValue = GetBlockTextValue(block, lookup, "Url"),
                BrowserValue = GetBlockTextValue(block, lookup, "StartAction"),
                OriginalBrowserValue = GetBlockTextValue(block, lookup, "StartAction"),
                UsernameValue = GetBlockTextValue(block, lookup, "UserName", "Username"),
                OriginalUsernameValue = GetBlockTextValue(block, lookup, "UserName", "Username"),
                PasswordValue = GetBlockTextValue(block, lookup, "Password"),
                OriginalPasswordValue = GetBlockTextValue(block, lookup, "Password"),
                BooleanValue = NormalizeBooleanValue(GetBooleanValue(block, lookup)),
                OriginalBooleanValue = NormalizeBooleanValue(GetBooleanValue(block, lookup)),
                PanelStateValue = GetBlockTextValue(block, lookup, "SetPanelState"),
                OriginalPanelStateValue = GetBlockTextValue(block, lookup, "SetPanelState"),
                MenuSelector = locator?.Xpath ?? string.Empty,
                OriginalMenuSelector = locator?.Xpath ?? string.Empty,
                IsActiveRowTargeting = locator?.Grid?.IsMarkActiveRow == true,
                IsCurrentlyRisky = !string.IsNullOrWhiteSpace(notes) && !notes.StartsWith("NOT MIGRATED", StringComparison.OrdinalIgnoreCase),
                Warnings = warnings,
                SourceStep = sourceStep,
                DeveloperTrace = developerTrace
            };
        }

        /// <summary>
        /// Returns "" without a grid locator, otherwise "activeRow" or "index". GetRowSelectionMode
        /// applies the same active-row check but can return other modes.
        /// </summary>
        private static string GetGridRowMode(FusionLocator? locator)
        {
            if (locator?.Grid == null)
            {
                return string.Empty;
            }

            return locator.Grid.IsMarkActiveRow
                ? "activeRow"
                : "index";
        }

        /// <summary>
        /// Null and negative values both print as empty. For example, null and -1 give "" while 3
        /// gives "3", so the review cannot tell an unset index from a negative one.
        /// </summary>
        private static string FormatGridNumber(int? value)
        {
            return value.HasValue && value.Value >= 0
                ? value.Value.ToString()
                : string.Empty;
        }

        /// <summary>
        /// Comment blocks with the unmigrated prefix show as "Unmigrated", and ValidateD365Text
        /// blocks whose action type is "Get" show as "GetD365Text". Every other type is passed
        /// through unchanged.
        /// </summary>
        private static string GetDisplayBlockType(string rawType, string actionTypeValue, string notes)
        {
            if (string.Equals(rawType, "Comment", StringComparison.OrdinalIgnoreCase) &&
                notes.StartsWith("NOT MIGRATED", StringComparison.OrdinalIgnoreCase))
            {
                return "Unmigrated";
            }

            if (string.Equals(rawType, "ValidateD365Text", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(actionTypeValue, "Get", StringComparison.OrdinalIgnoreCase))
            {
                return "GetD365Text";
            }

            return rawType;
        }

        private static string GetDisplayBlockTitle(string rawTitle, string rawType, string actionTypeValue, string notes)
        {
            if (string.Equals(rawType, "Comment", StringComparison.OrdinalIgnoreCase) &&
                notes.StartsWith("NOT MIGRATED", StringComparison.OrdinalIgnoreCase))
            {
                // The slice skips 13 characters, the length of "NOT MIGRATED:". For notes "NOT
                // MIGRATED: Open form" the title becomes "Unmigrated: Open form".
                var notesValue = notes["NOT MIGRATED:".Length..].Trim();
                return string.IsNullOrWhiteSpace(notesValue)
                    ? "Unmigrated step"
                    : $"Unmigrated: {notesValue}";
            }

            if (!string.Equals(rawType, "ValidateD365Text", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(actionTypeValue, "Get", StringComparison.OrdinalIgnoreCase))
            {
                return rawTitle;
            }

            // A title that is just the type name becomes "GetD365Text"; otherwise the type name is
            // replaced inside the title, so "ValidateD365Text Amount" becomes "GetD365Text
            // Amount".
            if (string.Equals(rawTitle, rawType, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawTitle, "ValidateD365Text", StringComparison.OrdinalIgnoreCase))
            {
                return "GetD365Text";
            }

            return rawTitle.Replace("ValidateD365Text", "GetD365Text", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Yields up to three warnings in a fixed order: the notes, the active-row notice, and a
        /// notice for click actions traced back to a "NavigationAction" source command. An
        /// active-row block yields both the active-row notes text and the active-row notice.
        /// </summary>
        private static IEnumerable<string> BuildBlockWarnings(
            string notes,
            FusionLocator? locator,
            DeveloperTraceInfo? developerTrace)
        {
            if (!string.IsNullOrWhiteSpace(notes))
            {
                yield return notes;
            }

            if (locator?.Grid?.IsMarkActiveRow == true)
            {
                yield return "Uses active-row behavior instead of an explicit row selector.";
            }

            if (developerTrace != null &&
                string.Equals(developerTrace.SourceCommand, "NavigationAction", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(locator?.BrowserAction, "Click", StringComparison.OrdinalIgnoreCase))
            {
                yield return "Derived from RSAT grid navigation and should be validated in the target form.";
            }
        }

        /// <summary>
        /// A preview exists only when the block has a developer trace and its SourceStepId is among
        /// the matched test case's steps; otherwise the result is null.
        /// </summary>
        private static SourceStepPreview? BuildSourceStepPreview(
            RsatTestCase? testCase,
            IReadOnlyDictionary<int, RsatTestCaseStep>? stepsById,
            DeveloperTraceInfo? developerTrace)
        {
            if (testCase?.Steps == null || developerTrace == null)
            {
                return null;
            }

            RsatTestCaseStep? step = null;
            stepsById?.TryGetValue(developerTrace.SourceStepId, out step);
            if (step == null)
            {
                return null;
            }

            return new SourceStepPreview
            {
                StepId = step.Id,
                CommandName = step.CommandName ?? string.Empty,
                Description = step.Description ?? string.Empty,
                ControlName = step.ControlName ?? string.Empty,
                ControlLabel = step.ControlLabel ?? string.Empty,
                FormId = step.FormId ?? string.Empty,
                ListContext = step.ListContext ?? string.Empty,
                GeneratedActionSignature = step.GeneratedActionSignature ?? string.Empty
            };
        }

        /// <summary>
        /// Valid JSON is re-serialized with indentation for display. Invalid JSON, and the literal
        /// "null", which deserializes to null, are returned exactly as given.
        /// </summary>
        private static string FormatLocatorJson(string locatorJson)
        {
            if (string.IsNullOrWhiteSpace(locatorJson))
            {
                return string.Empty;
            }

            try
            {
                var token = JsonConvert.DeserializeObject<object>(locatorJson);
                return token == null ? locatorJson : JsonConvert.SerializeObject(token, Formatting.Indented);
            }
            catch
            {
                return locatorJson;
            }
        }

        /// <summary>
        /// Checks in priority order: the locator's active-row flag first, then the block's row-type
        /// dropdown text, which maps "Row identifier" to "rowIdentifier" and "Row index" to
        /// "index". If neither decides, the grid strategy string is returned as-is, or "" when
        /// there is no grid.
        /// </summary>
        private static string GetRowSelectionMode(FusionLocator? locator, BuildingBlock block, ReviewLookup lookup)
        {
            if (locator?.Grid?.IsMarkActiveRow == true)
            {
                return "activeRow";
            }

            var rowSelectionType = GetBlockTextValue(block, lookup, "D365SelectRowTypeValuesDropdown");
            if (!string.IsNullOrWhiteSpace(rowSelectionType))
            {
                if (rowSelectionType.Equals("Row identifier", StringComparison.OrdinalIgnoreCase))
                {
                    return "rowIdentifier";
                }
                if (rowSelectionType.Equals("Row index", StringComparison.OrdinalIgnoreCase))
                {
                    return "index";
                }
            }

            return locator?.Grid?.Strategy ?? string.Empty;
        }

        /// <summary>
        /// Uses the first Comment-type property of the block. The result is empty if the block has
        /// no properties, that property has no value id, or the id has no text entity.
        /// </summary>
        private static string GetCommentValue(BuildingBlock block, ReviewLookup lookup)
        {
            if (!lookup.FlowPropertiesByBlockId.TryGetValue(block.Id, out var properties))
            {
                return string.Empty;
            }

            var commentProperty = properties.FirstOrDefault(property => property.Type == FlowPropertyType.Comment);
            if (commentProperty?.ValueId == null)
            {
                return string.Empty;
            }

            return lookup.TextValuesById.TryGetValue(commentProperty.ValueId.Value, out var commentValue)
                ? commentValue
                : string.Empty;
        }

        /// <summary>
        /// Picks the first property, in list order, whose key exactly matches any of the keys; the
        /// order of the keys does not matter. For a text-block container it prefers a
        /// tokenized-text child's value, then the property's own value, then any child of the same
        /// block that has a value. Every miss yields "".
        /// </summary>
        private static string GetBlockTextValue(BuildingBlock block, ReviewLookup lookup, params string[] keys)
        {
            if (!lookup.FlowPropertiesByBlockId.TryGetValue(block.Id, out var properties))
            {
                return string.Empty;
            }

            var keySet = keys.ToHashSet(StringComparer.Ordinal);
            var matchingProperty = properties.FirstOrDefault(property =>
                property.Key != null && keySet.Contains(property.Key));

            if (matchingProperty == null)
            {
                return string.Empty;
            }

            if (matchingProperty.Type == FlowPropertyType.TypeTextBlock)
            {
                // Children are also filtered by ParentBuildingBlockId, so a child property
                // belonging to another block is never used.
                lookup.FlowPropertiesByParentPropertyId.TryGetValue(matchingProperty.Id, out var childProperties);
                var tokenizedProperty = childProperties?.FirstOrDefault(property =>
                    property.ParentBuildingBlockId == block.Id &&
                    property.Type == FlowPropertyType.TokenizedText &&
                    property.ValueId != null);

                if (tokenizedProperty?.ValueId != null &&
                    lookup.TextValuesById.TryGetValue(tokenizedProperty.ValueId.Value, out var tokenizedValue))
                {
                    return tokenizedValue;
                }
            }

            if (matchingProperty.ValueId != null &&
                lookup.TextValuesById.TryGetValue(matchingProperty.ValueId.Value, out var directValue))
            {
                return directValue;
            }

            lookup.FlowPropertiesByParentPropertyId.TryGetValue(matchingProperty.Id, out var valuedChildProperties);
            var valuedChild = valuedChildProperties?.FirstOrDefault(property =>
                property.ParentBuildingBlockId == block.Id && property.ValueId != null);

            return valuedChild?.ValueId != null &&
                   lookup.TextValuesById.TryGetValue(valuedChild.ValueId.Value, out var childValue)
                ? childValue
                : string.Empty;
        }

        /// <summary>
        /// In "Index" mode the index property is returned as-is. Otherwise it reads the dynamic
        /// dropdown, falls back to the combobox dropdown, and extracts the text after
        /// "SelectedValue:" when present.
        /// </summary>
        private static string GetDropdownValue(BuildingBlock block, ReviewLookup lookup)
        {
            var optionValueType = GetBlockTextValue(block, lookup, "D365OptionSetValueBy");
            if (string.Equals(optionValueType, "Index", StringComparison.OrdinalIgnoreCase))
            {
                return GetBlockTextValue(block, lookup, "Index");
            }

            var dropdownValue = GetBlockTextValue(block, lookup, "DynamicValuesDropdown");
            if (string.IsNullOrWhiteSpace(dropdownValue))
            {
                dropdownValue = GetBlockTextValue(block, lookup, "ComboboxDropdown");
            }

            if (string.IsNullOrWhiteSpace(dropdownValue))
            {
                return string.Empty;
            }

            var match = DropdownSelectedValueRegex.Match(dropdownValue);
            return match.Success
                ? match.Groups["value"].Value.Trim()
                : dropdownValue;
        }

        /// <summary>
        /// Unlike GetBlockTextValue, the key order matters here: a non-blank CheckBox value wins
        /// over ToggleButton, which wins over IsCaseSensitivity. A key whose value id is missing or
        /// unresolved falls through to the next key.
        /// </summary>
        private static string GetBooleanValue(BuildingBlock block, ReviewLookup lookup)
        {
            if (!lookup.FlowPropertiesByBlockId.TryGetValue(block.Id, out var properties))
            {
                return string.Empty;
            }

            var candidateKeys = new[] { "CheckBox", "ToggleButton", "IsCaseSensitivity" };

            foreach (var key in candidateKeys)
            {
                var property = properties.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.Ordinal));
                if (property?.ValueId == null)
                {
                    continue;
                }

                var booleanValue = lookup.BooleanValuesById.TryGetValue(property.ValueId.Value, out var resolved)
                    ? resolved
                    : string.Empty;

                if (!string.IsNullOrWhiteSpace(booleanValue))
                {
                    return booleanValue;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Case-folds exact "true" and "false" to "True" and "False"; any other value is only
        /// trimmed. For example, "TRUE" gives "True", while " true " fails the exact match and
        /// gives "true".
        /// </summary>
        private static string NormalizeBooleanValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
            {
                return "True";
            }

            if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
            {
                return "False";
            }

            return value.Trim();
        }

        /// <summary>
        /// Read-only indexes built once per summary by BuildReviewLookup and shared by all block,
        /// dependency and step lookups in that summary.
        /// </summary>
        private sealed class ReviewLookup
        {
            public Dictionary<Guid, List<BuildingBlock>> BlocksByFlowchartId { get; init; } = new();
            public Dictionary<Guid, List<FlowProperty>> FlowPropertiesByBlockId { get; init; } = new();
            public Dictionary<Guid, List<FlowProperty>> FlowPropertiesByParentPropertyId { get; init; } = new();
            public Dictionary<Guid, string> TextValuesById { get; init; } = new();
            public Dictionary<Guid, string> BooleanValuesById { get; init; } = new();
            /// <summary>
            /// Name-keyed dictionaries ignore case, matching how flowchart titles are compared in
            /// BuildSummary.
            /// </summary>
            public Dictionary<string, RsatTestCase> TestCaseByName { get; init; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, Dictionary<int, RsatTestCaseStep>> StepsByTestCaseName { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        }

    }
}
