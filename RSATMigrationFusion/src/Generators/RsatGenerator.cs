/*
 * Imports a folder of RSAT test-case folders and turns each usable one into an RsatTestCase,
 * collecting the unusable ones as skip entries with a reason. Generate fixes the folder order and
 * parses folders in parallel through ParseTestCaseFolder, which loads the recording XML, the
 * optional base XML, the generated code file and the Excel workbook, then hands them to a
 * recording compiler. ParseTestCase walks the recording's RootScope recursively, and ParseNode
 * turns each user node into a step, with a ParserState carrying the previous node and last grid
 * row across nodes, so walk order matters. Once all steps exist, code hints are matched by
 * description and occurrence index, and a noise classifier flags each step.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Xml;
using ClosedXML.Excel;
using NLog;
using RSATMigrationFusion.Generators.NoiseClassification;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.RecordingCompilation;

namespace RSATMigrationFusion.Generators;

/// <summary>
/// Generates a RSAT test case from an RSAT recording
/// </summary>
public static class RsatGenerator
{
    /// <summary>
    /// Matches a line such as `stepName = "Post invoice";` and captures the text between the
    /// quotes, here "Post invoice"; the capture stops at the first double quote, so the text cannot
    /// itself contain one.
    /// </summary>
    private static readonly Regex StepNameAssignmentRegex =
        new("stepName\\s*=\\s*\"(?<text>[^\"]*)\";", RegexOptions.Compiled);

    /// <summary>
    /// Command names whose argument Value elements are collected into a step's SetFilterValues; the
    /// match is ordinal, so case must be exact.
    /// </summary>
    private static readonly HashSet<string> _filterCommands = new(StringComparer.Ordinal)
    {
        "GetFilters",
        "ApplyFiltersForTaskRecorder",
        "ResetFilterCollectionForTaskRecorder",
        "SetSortsForTaskRecorder",
        "ApplyFilterForTaskRecorder"
    };

    /// <summary>
    /// Describes a folder that produced no test case; FolderName holds the test case id, which may
    /// already carry the local title appended in ParseTestCaseFolder.
    /// </summary>
    public sealed class SkippedTestCaseFolder
    {
        public string FolderName { get; init; } = string.Empty;
        public string Reason { get; init; } = string.Empty;
    }

    /// <summary>
    /// Output of Generate: both lists follow the resolved folder order.
    /// </summary>
    public sealed class GenerationResult
    {
        public List<RsatTestCase> TestCases { get; init; } = new();
        public List<SkippedTestCaseFolder> SkippedFolders { get; init; } = new();
    }

    /// <summary>
    /// Parses recordings, builds test cases (from the generated code file), and stores them as a parsed test library in the default location.
    /// </summary>
    public static GenerationResult Generate(string rsatFolder, bool noLocal)
    {
        // A missing root folder is the only case that throws; problems inside single test-case
        // folders become skip entries instead.
        if (!Directory.Exists(rsatFolder))
        {
            throw new Exception($"RSAT folder '{rsatFolder}' could not be opened.");
        }

        NLogger.Logger.Info("Importing all RSAT test cases from '{0}'.", rsatFolder);

        // The resolver's order wins; the fallback lists every subfolder that has an attachments
        // folder, sorted case-insensitively by name.
        var sortedCaseFolders = RsatTestCaseOrderResolver.GetSortedFolders(rsatFolder).ToList();
        var orderedFolderFallback = Directory
            .GetDirectories(rsatFolder)
            .Where(folder => Directory.Exists(Path.Combine(folder, "attachments")))
            .Select(Path.GetFileName)
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Resolver folders come first, then any fallback folders it did not name. Example:
        // resolver [B, A], fallback [A, B, C] gives [B, A, C]. A folder named only by the resolver
        // is kept even without attachments and later becomes a skip entry.
        var folderOrder = sortedCaseFolders.Count == 0
            ? orderedFolderFallback
            : sortedCaseFolders.Concat(orderedFolderFallback.Except(sortedCaseFolders, StringComparer.OrdinalIgnoreCase)).ToList();

        // Results are written by index rather than appended, so parallel iterations never touch
        // the same slot and the output keeps folderOrder's order whatever order the folders finish
        // in.
        var testCases = new RsatTestCase[folderOrder.Count];
        var skippedFolders = new SkippedTestCaseFolder[folderOrder.Count];
        Parallel.For(0, folderOrder.Count, index =>
        {
            var folderPath = Path.Combine(rsatFolder, folderOrder[index]);
            // Each iteration creates its own classifier and compiler, so no instance of either is
            // used by two threads at once.
            var noiseClassifier = RuleBasedNoiseClassifier.CreateFromOptions();
            var recordingCompiler = new RecordingCompiler();
            var folderResult = ParseTestCaseFolder(folderPath, noLocal, noiseClassifier, recordingCompiler);
            testCases[index] = folderResult.TestCase;
            skippedFolders[index] = folderResult.SkippedFolder;
        });

        // A slot is null when that folder produced the other kind of result, or neither when
        // ParseTestCase returned null; filtering keeps the remaining items in folder order.
        var orderedTestCases = testCases.Where(testCase => testCase != null).ToList();
        var orderedSkippedFolders =
            skippedFolders.Where(folder => folder != null).ToList();

        return new GenerationResult
        {
            TestCases = orderedTestCases,
            SkippedFolders = orderedSkippedFolders
        };
    }

    private static ParseTestCaseFolderResult ParseTestCaseFolder(
        string testCaseFolder,
        bool noLocal,
        INoiseClassifier noiseClassifier,
        IRecordingCompiler recordingCompiler)
    {
        NLogger.Logger.Info("Importing '{0}'.", testCaseFolder);

        // Trailing separators are trimmed because GetFileName of a path ending in a separator
        // returns an empty string. Example: a path ending in "123\" yields "123".
        var normalizedFolder = testCaseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        var folderName = Path.GetFileName(normalizedFolder);
        var testCaseId = folderName;

        RsatLocalStorageHelper.RsatLocalTestCaseInfo? localTestCaseInfo = null;
        // With local lookup enabled, the folder name is the key; a non-empty title turns id "123"
        // into "123 Title". With noLocal the info stays null, so TestSuiteTitle is null later.
        if (!noLocal)
        {
            localTestCaseInfo = RsatLocalStorageHelper.GetTestCaseInfoById(testCaseId);
            if (localTestCaseInfo != null && !string.IsNullOrEmpty(localTestCaseInfo.Value.TestCaseTitle))
            {
                testCaseId = testCaseId + " " + localTestCaseInfo.Value.TestCaseTitle;
            }
        }

        // Every later file lookup is confined to this attachments folder.
        var attachmentFolder = Path.Join(testCaseFolder, "attachments");
        if (!Directory.Exists(attachmentFolder))
        {
            NLogger.Logger.Warn(
                "Attachment folder '{AttachmentFolder}' was not found. Skipping test case '{TestCaseId}'.",
                attachmentFolder,
                testCaseId);

            return new ParseTestCaseFolderResult
            {
                SkippedFolder = new SkippedTestCaseFolder
                {
                    FolderName = testCaseId,
                    Reason = "Attachments folder was not found for this RSAT test case"
                }
            };
        }

        // Listing failures, such as access errors, are turned into a skip entry rather than
        // stopping the whole import.
        string[] xmlFiles;
        try
        {
            xmlFiles = Directory.GetFiles(attachmentFolder, "*.xml");
        }
        catch (Exception exception)
        {
            NLogger.Logger.Warn(
                exception,
                "Could not read attachment XML files from '{AttachmentFolder}'. Skipping test case '{TestCaseId}'.",
                attachmentFolder,
                testCaseId);

            return new ParseTestCaseFolderResult
            {
                SkippedFolder = new SkippedTestCaseFolder
                {
                    FolderName = testCaseId,
                    Reason = "Attachment files could not be read from this RSAT test case"
                }
            };
        }

        // NOTE: RSAT recordings usually include '<name>.xml' (recording) and the code-first step definition as '<name>_Base.xml'.
        // Prefer the non-Base file deterministically.
        var recordingXmlFile = xmlFiles
            .FirstOrDefault(x => !x.EndsWith("_Base.xml", StringComparison.OrdinalIgnoreCase));

        // This is reached when the folder holds no XML at all or only files ending in _Base.xml.
        if (string.IsNullOrEmpty(recordingXmlFile))
        {
            NLogger.Logger.Warn("No recording xml file was found. Skipping.");
            return new ParseTestCaseFolderResult
            {
                SkippedFolder = new SkippedTestCaseFolder
                {
                    FolderName = testCaseId,
                    Reason = "Recording XML file not found in the attachment folder(s)"
                }
            };
        }

        // A file that exists but is not well-formed XML is caught here and reported with its file
        // name.
        var recordingXmlDoc = new XmlDocument();
        try
        {
            recordingXmlDoc.Load(recordingXmlFile);
        }
        catch (Exception exception)
        {
            NLogger.Logger.Warn(
                exception,
                "Recording XML file '{RecordingXmlFile}' could not be opened. Skipping test case '{TestCaseId}'.",
                recordingXmlFile,
                testCaseId);

            return new ParseTestCaseFolderResult
            {
                SkippedFolder = new SkippedTestCaseFolder
                {
                    FolderName = testCaseId,
                    Reason = $"Recording XML file could not be opened: {Path.GetFileName(recordingXmlFile)}"
                }
            };
        }

        // A loaded document without a root element cannot hold a RootScope, so the folder is
        // skipped.
        if (recordingXmlDoc.DocumentElement == null)
        {
            NLogger.Logger.Warn("Recording xml file did not contain a root node. Skipping.");
            return new ParseTestCaseFolderResult
            {
                SkippedFolder = new SkippedTestCaseFolder
                {
                    FolderName = testCaseId,
                    Reason = "Recording XML file has no root node"
                }
            };
        }

        // Base XML is required to correlate recording rows & value blocks to code-first step declarations.
        var baseXmlFile = xmlFiles.FirstOrDefault(x => x.EndsWith("_Base.xml", StringComparison.OrdinalIgnoreCase));

        // The base file is optional: when it is absent, fails to load, or has no root, baseXmlDoc
        // stays null and compilation runs on the recording alone.
        XmlDocument? baseXmlDoc = null;
        if (!string.IsNullOrEmpty(baseXmlFile))
        {
            try
            {
                baseXmlDoc = new XmlDocument();
                baseXmlDoc.Load(baseXmlFile);
                if (baseXmlDoc.DocumentElement == null)
                {
                    NLogger.Logger.Warn("Base xml file did not contain a root node. Falling back to recording-only compilation.");
                    baseXmlDoc = null;
                }
            }
            catch (Exception exception)
            {
                NLogger.Logger.Warn(
                    exception,
                    "Base XML file '{BaseXmlFile}' could not be opened. Falling back to recording-only compilation for test case '{TestCaseId}'.",
                    baseXmlFile,
                    testCaseId);
                baseXmlDoc = null;
            }
        }

        // Only the first *_Base.cs file is used; on failure codeFile stays null and
        // ApplyGeneratedCodeHints later returns without changes.
        string? codeFile = null;
        try
        {
            codeFile =
                Directory.GetFiles(attachmentFolder, "*_Base.cs").FirstOrDefault();
        }
        catch (Exception exception)
        {
            NLogger.Logger.Warn(
                exception,
                "Generated code support file could not be read for test case '{TestCaseId}'. Continuing without code hints.",
                testCaseId);
        }

        // Only the first .xlsx file is used; on failure excelFile stays null and no Excel values
        // are read.
        string? excelFile = null;
        try
        {
            excelFile =
                Directory.GetFiles(attachmentFolder, "*.xlsx").FirstOrDefault();
        }
        catch (Exception exception)
        {
            NLogger.Logger.Warn(
                exception,
                "Excel support file could not be read for test case '{TestCaseId}'. Continuing without Excel values.",
                testCaseId);
        }

        // The map stays null when there is no workbook, no sheet named exactly "TestCaseSteps", or
        // opening fails; an empty dictionary means the sheet had no usable FieldId_ ranges.
        Dictionary<string, string>? excelValuesByVariableId = null;
        if (!string.IsNullOrWhiteSpace(excelFile) && File.Exists(excelFile))
        {
            try
            {
                // The workbook is disposed at the end of this block; the map holds only strings,
                // so nothing refers to it afterwards.
                using var workbook = new XLWorkbook(excelFile);
                var excelWorksheet = workbook.Worksheets.FirstOrDefault(w => w.Name == "TestCaseSteps");
                excelValuesByVariableId = BuildExcelValueMap(excelWorksheet);
            }
            catch (Exception exception)
            {
                NLogger.Logger.Warn(
                    exception,
                    "Excel support file '{ExcelFile}' could not be opened. Continuing without Excel values for test case '{TestCaseId}'.",
                    excelFile,
                    testCaseId);
            }
        }

        // The compiled model is the only source of step bindings that ParseNode looks up by
        // description and occurrence index.
        var compilationModel = recordingCompiler.Compile(new RecordingCompilationInput
        {
            RecordingXml = recordingXmlDoc,
            BaseXml = baseXmlDoc,
            ExcelValuesByVariableId = excelValuesByVariableId
        });

        var testCase = ParseTestCase(
            testCaseId,
            recordingXmlDoc,
            compilationModel,
            localTestCaseInfo,
            codeFile,
            noiseClassifier);

        // A null test case means no RootScope was found; the result then carries neither a test
        // case nor a skip entry, so the folder appears in neither output list.
        if (testCase != null)
        {
            testCase.GeneratedCodeFilePath = codeFile;
            var caseName = recordingXmlFile == null ? null : Path.GetFileNameWithoutExtension(recordingXmlFile);
            // The name joins the recording file name without its extension and the id. Example:
            // "Sales.xml" and id "123 Title" give "Sales_123 Title".
            testCase.TestCaseName = caseName == null ? testCaseId ?? "" : caseName + "_" + testCaseId;
        }

        return new ParseTestCaseFolderResult
        {
            TestCase = testCase
        };
    }

    /// <summary>
    /// Parses a RSAT test case into a test case object
    /// </summary>
    private static RsatTestCase? ParseTestCase(
        string testCaseId,
        XmlDocument recordingXmlDoc,
        RecordingCompilationModel compilationModel,
        RsatLocalStorageHelper.RsatLocalTestCaseInfo? testCaseInfo,
        string? generatedCodeFile,
        INoiseClassifier noiseClassifier)
    {
        var testCase = new RsatTestCase
        {
            TestCaseId = testCaseId,
            TestSuiteTitle = testCaseInfo?.SuiteTitle
        };

        // A fresh state per test case keeps the previous node and grid row index from one
        // recording from leaking into another.
        var parserState = new ParserState();

        // Matching by local-name ignores namespace prefixes; the first RootScope anywhere in the
        // document is used.
        var rootScope = recordingXmlDoc.SelectSingleNode("//*[local-name()='RootScope']") as XmlElement;
        if (rootScope == null)
        {
            return null;
        }

        // The order matters: steps must exist before hints are matched against their
        // DescriptionOccurrenceIndex, and the classifier then sees the complete list with hints
        // already applied.
        ParseScope(testCase, rootScope, recordingXmlDoc, compilationModel, parserState);

        ApplyGeneratedCodeHints(testCase, generatedCodeFile);
        ClassifyRecorderNoise(testCase, noiseClassifier);

        return testCase;
    }

    /// <summary>
    /// Parses a scope and all the nodes contained within it
    /// </summary>
    private static void ParseScope(
        RsatTestCase testCase,
        XmlElement scopeNode,
        XmlDocument recordingXmlDoc,
        RecordingCompilationModel compilationModel,
        ParserState parserState)
    {
        // Only direct Children/Node elements of this scope are read; deeper nodes are reached
        // through the recursive calls for nested scopes.
        var childNodes = scopeNode.SelectNodes("*[local-name()='Children']/*[local-name()='Node']");

        if (childNodes == null)
        {
            return;
        }

        // A step group is read differently: its first child is parsed as a node and its second
        // child is recursed into only when it is a Scope; any further children are not visited.
        if (scopeNode["IsStepGroup"]?.InnerText == "true")
        {
            if (childNodes[0] is not XmlElement firstNode)
            {
                return;
            }

            ParseNode(testCase, firstNode, recordingXmlDoc, compilationModel, parserState);
            // PreviousNode is updated even when ParseNode returned early for a system-generated
            // node, so the next step can see a node that never became a step.
            parserState.PreviousNode = firstNode;

            // The XmlNodeList indexer returns null past the end, so a group with one child stops
            // here.
            if (childNodes[1] is not XmlElement secondNode)
            {
                return;
            }

            // The attribute is looked up by its prefixed name "i:type", so the recording must use
            // that exact prefix.
            if ((secondNode.Attributes!["i:type"]?.Value ?? "") == "Scope")
            {
                ParseScope(testCase, secondNode, recordingXmlDoc, compilationModel, parserState);
            }
        }
        else
        {
            foreach (XmlNode child in childNodes)
            {
                if (child is not XmlElement element)
                {
                    continue;
                }

                var nodeType = element.Attributes!["i:type"]?.Value ?? "";
                if (nodeType == "Scope")
                {
                    // A nested Scope never becomes PreviousNode itself; the last node before it
                    // carries into the scope, and the scope's last node carries back out.
                    ParseScope(testCase, element, recordingXmlDoc, compilationModel, parserState);
                    continue;
                }

                ParseNode(testCase, element, recordingXmlDoc, compilationModel, parserState);
                parserState.PreviousNode = element;
            }
        }
    }

    /// <summary>
    /// Parses a single RSAT node into a recorded step
    /// </summary>
    private static void ParseNode(RsatTestCase testCase, XmlElement node,
        XmlDocument recordingXmlDoc, RecordingCompilationModel compilationModel, ParserState parserState)
    {
        // The id is used only in the error log for grid row parsing.
        var nodeId = node.Attributes!["z:Id"]?.Value ?? "";
        var systemGenerated = node.SelectSingleNode("*[local-name()='SystemGenerated']")?.InnerText;
        // Only nodes whose SystemGenerated text is exactly "false" become steps; a missing element
        // or any other text skips the node.
        if (systemGenerated != "false")
        {
            return;
        }

        var commandName = node["CommandName"]?.InnerText;
        // Line feeds are removed from description and label here; NormalizeDescription later also
        // strips carriage returns and whitespace at either end when matching.
        var description = node["Description"]?.InnerText.Replace("\n", "");
        var controlLabel = node["ControlLabel"]?.InnerText.Replace("\n", "");
        var controlName = node["ControlName"]?.InnerText;
        var controlType = node["ControlType"]?.InnerText;
        var propertyName = node["PropertyName"]?.InnerText;
        var userActionType = node["UserActionType"]?.InnerText;
        var listContext = node["ListContext"]?.InnerText;
        var menuItemName = node["MenuItemName"]?.InnerText;
        var formId = node["FormId"]?.InnerText;
        var labelId = node["LabelId"]?.InnerText;
        // The value is taken from the first non-blank of three places: CommandArgument/Value, a
        // direct Value child, then CanonicalUserAction/Value, the same order ExtractNodeValue uses
        // for the previous node.
        var value = string.Empty;
        var hasExplicitGridRowSelection = false;

        if (node["Arguments"] != null)
        {
            if (node["Arguments"]!["CommandArgument"]?["Value"] is { } argumentValue)
            {
                value = argumentValue.InnerText;
            }
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            var directValue = node["Value"];
            if (directValue != null && !string.IsNullOrWhiteSpace(directValue.InnerText))
            {
                value = directValue.InnerText;
            }
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            var canonicalValue = node.SelectSingleNode(".//*[local-name()='CanonicalUserAction']/*[local-name()='Value']");
            if (canonicalValue != null && !string.IsNullOrWhiteSpace(canonicalValue.InnerText))
            {
                value = canonicalValue.InnerText;
            }
        }

        // For filter commands, every element named Value under Arguments, at any depth, is
        // collected in document order.
        var filterValues = new List<string>();
        if (commandName != null && _filterCommands.Contains(commandName))
        {
            if (node["Arguments"] is { } arguments)
            {
                filterValues.AddRange(ExtractArgumentValues(arguments));
            }
        }

        // Apply and Reset filter commands take their control name from a preceding GetFilters
        // node, which is why the previous node is passed.
        var filterControlName = GetFilterControlName(commandName, filterValues, parserState.PreviousNode);

        // A grid selection on the current node sets the row index directly. Example:
        // ChangeSelectedIndexInCache with list context "SalesGrid" and argument "3" sets
        // LastGridRowIndex to 3 and marks the selection explicit.
        if (string.Equals(commandName, "ChangeSelectedIndexInCache", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(listContext) &&
            listContext.Contains("Grid", StringComparison.OrdinalIgnoreCase) &&
            node["Arguments"]?["CommandArgument"]?["Value"] is { } selectedIndexValueNode &&
            int.TryParse(selectedIndexValueNode.InnerText, out var selectedIndex))
        {
            parserState.LastGridRowIndex = selectedIndex;
            hasExplicitGridRowSelection = true;
        }

        // Because && binds tighter than ||, the check reads: either the previous node was a grid
        // ChangeSelectedIndexInCache, or this node is in a grid and the previous node was
        // ExecuteShortcuts. A previous node without Arguments or with a non-numeric index lands in
        // the catch.
        try
        {
            if (parserState.PreviousNode != null &&
                (
                    parserState.PreviousNode["CommandName"]?.InnerText ==
                    "ChangeSelectedIndexInCache" &&
                    parserState.PreviousNode["ListContext"]?.InnerText?.Contains("Grid", StringComparison.OrdinalIgnoreCase) == true ||
                    listContext?.Contains("Grid", StringComparison.OrdinalIgnoreCase) == true &&
                    parserState.PreviousNode["CommandName"]?.InnerText == "ExecuteShortcuts"
                ) &&
                parserState.PreviousNode["Arguments"]!["CommandArgument"] != null)
            {
                // Even when the current node already set an explicit index above, this branch may
                // overwrite it with the previous node's index.
                if (parserState.PreviousNode["CommandName"]?.InnerText == "ChangeSelectedIndexInCache")
                {
                    if (parserState.PreviousNode["Arguments"]!["CommandArgument"]!["Value"] is { } previousIndexValue)
                    {
                        parserState.LastGridRowIndex = Convert.ToInt16(previousIndexValue.InnerText);
                        hasExplicitGridRowSelection = true;
                    }

                    // Writing the row index into this node's ParentSequence changes the loaded
                    // document, so when this ExecuteShortcuts node becomes the previous node, the
                    // branch below reads the index back.
                    if (commandName == "ExecuteShortcuts")
                    {
                        node["ParentSequence"]!.InnerText =
                            Convert.ToString(parserState.LastGridRowIndex);
                    }
                }
                else if (parserState.PreviousNode["CommandName"]?.InnerText == "ExecuteShortcuts")
                {
                    // Convert.ToInt16 returns 0 for a null string, so a missing ParentSequence
                    // yields row 0.
                    parserState.LastGridRowIndex =
                        Convert.ToInt16(parserState.PreviousNode["ParentSequence"]?.InnerText);
                    hasExplicitGridRowSelection = true;
                }
            }
        }
        catch (Exception exception)
        {
            // The index falls back to 0, while hasExplicitGridRowSelection keeps any true value
            // set before the exception.
            NLogger.Logger.Error(exception, "Error parsing grid action row index for node with id '{0}'.", nodeId);
            parserState.LastGridRowIndex = 0;
        }

        // Initializing Previous Node Details to empty
        var previousNodeControlName = string.Empty;
        var previousNodeCommandName = string.Empty;
        var previousNodeListContext = string.Empty;
        var previousStepValue = string.Empty;

        // For the first node these stay empty strings; for a previous node lacking an element the
        // matching value becomes null rather than empty.
        if (parserState.PreviousNode != null)
        {
            previousNodeCommandName = parserState.PreviousNode["CommandName"]?.InnerText;
            previousNodeControlName = parserState.PreviousNode["ControlName"]?.InnerText;
            previousNodeListContext = parserState.PreviousNode["ListContext"]?.InnerText;
            previousStepValue = ExtractNodeValue(parserState.PreviousNode);
        }

        // Menu item actions are always recorded with the command name DisplayMenu; their
        // navigation path comes from the string children in the serialization arrays namespace, in
        // document order.
        var navigationPath = new List<string>();
        if (node.Attributes?["i:type"]?.Value == "MenuItemUserAction")
        {
            commandName = "DisplayMenu";
            if (node["NavigationPath"] is { OwnerDocument: not null } navPath)
            {
                var namespaceManager = new XmlNamespaceManager(navPath.OwnerDocument.NameTable);
                namespaceManager.AddNamespace("d7", "http://schemas.microsoft.com/2003/10/Serialization/Arrays");
                var navNodes = navPath.SelectNodes("d7:string", namespaceManager);
                navigationPath =
                    navNodes?.Cast<XmlNode>().Select(n => n.InnerText).ToList() ?? [];
            }
        }

        // The form name is resolved from the recording's form context entries; a missing or
        // unknown formId gives an empty string.
        var formName = GetFormForStep(formId, recordingXmlDoc);

        var occurrenceIndex = 0;

        // The occurrence index distinguishes repeated steps with the same description; a node
        // without Sequence is treated as sequence 0, so no earlier step is counted for it.
        if (!string.IsNullOrWhiteSpace(description))
        {
            var currentSequence = int.Parse(node["Sequence"]?.InnerText ?? "0");
            occurrenceIndex = GetStepOccurrenceIndex(recordingXmlDoc, description, currentSequence);
        }

        // A recorded value is kept unless the binding is a variable reference with a non-blank
        // value, which then overrides it; a blank recorded value takes the binding's value or
        // stays empty.
        var stepBinding = compilationModel.FindBinding(description, occurrenceIndex);
        if (string.IsNullOrWhiteSpace(value))
        {
            value = stepBinding?.Value ?? string.Empty;
        }
        else if (stepBinding?.IsVariableReference == true && !string.IsNullOrWhiteSpace(stepBinding.Value))
        {
            value = stepBinding.Value;
        }

        // Id is the 1-based position in the step list at the time of adding, so skipped system
        // nodes leave no gaps.
        testCase.Steps.Add(new RsatTestCaseStep
        {
            Id = testCase.Steps.Count + 1,
            Description = description,
            ControlLabel = controlLabel,
            ControlName = controlName,
            ControlType = controlType,
            CommandName = commandName,
            UserActionType = userActionType,
            Value = value,
            MenuItemName = menuItemName,
            PropertyName = propertyName,
            ListContext = listContext,
            FormName = formName,
            NavigationPath = navigationPath,
            LabelId = labelId,
            SetFilterValues = filterValues,
            FilterControlName = filterControlName,
            GridActionRowIndex = parserState.LastGridRowIndex,
            HasExplicitGridRowSelection = hasExplicitGridRowSelection,
            FormId = formId,
            PreviousStepControlName = previousNodeControlName,
            PreviousStepCommandName = previousNodeCommandName,
            PreviousStepValue = previousStepValue,
            PreviousStepListContext = previousNodeListContext,
            DescriptionOccurrenceIndex = occurrenceIndex,
            ShouldGetValueFromVariableBlock = stepBinding?.IsVariableReference == true ||
                                              (value.StartsWith("{{") && value.EndsWith("}}"))
        });
    }

    /// <summary>
    /// Reads named ranges starting with FieldId_ (any case) and maps the rest of the name to the
    /// first cell's value as text. Example: "FieldId_Customer" over a cell holding "US-001" gives
    /// key "Customer", value "US-001". Lookups ignore case, and a later range with the same key
    /// overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string>? BuildExcelValueMap(IXLWorksheet? excelWorksheet)
    {
        if (excelWorksheet == null)
        {
            return null;
        }

        var namedRanges = excelWorksheet.NamedRanges;
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var namedRange in namedRanges)
        {
            if (!namedRange.Name.StartsWith("FieldId_", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var fieldId = namedRange.Name.Substring("FieldId_".Length);
            var fieldCell = namedRange.Ranges.Cells().FirstOrDefault();
            if (fieldCell == null)
            {
                continue;
            }

            result[fieldId] = fieldCell.Value.ToString();
        }

        return result;
    }

    /// <summary>
    /// Sets GeneratedActionSignature on steps whose normalized description and occurrence index
    /// match a hint from the code file; steps with a blank description or no match keep their
    /// current value.
    /// </summary>
    private static void ApplyGeneratedCodeHints(RsatTestCase testCase, string? generatedCodeFile)
    {
        if (string.IsNullOrWhiteSpace(generatedCodeFile) || !File.Exists(generatedCodeFile))
        {
            return;
        }

        var descriptionHints = ParseGeneratedCodeHints(generatedCodeFile);
        if (descriptionHints.Count == 0)
        {
            return;
        }

        foreach (var step in testCase.Steps)
        {
            var normalizedDescription = NormalizeDescription(step.Description);
            if (string.IsNullOrWhiteSpace(normalizedDescription))
            {
                continue;
            }

            if (descriptionHints.TryGetValue((normalizedDescription, step.DescriptionOccurrenceIndex), out var signature))
            {
                step.GeneratedActionSignature = signature;
            }
        }
    }

    /// <summary>
    /// Each stepName assignment opens a window that runs to the next assignment or the end of the
    /// file, and the window's first recognised call becomes the signature. The per-description
    /// counter advances only when a signature is found. Example: two "Click OK" windows both
    /// containing .Click(); give keys ("Click OK", 0) and ("Click OK", 1).
    /// </summary>
    private static Dictionary<(string Description, int OccurrenceIndex), string> ParseGeneratedCodeHints(string generatedCodeFile)
    {
        var lines = File.ReadAllLines(generatedCodeFile);
        // The key dictionary uses the default tuple comparison, so descriptions must match case
        // exactly, while the counter dictionary ignores case.
        var hints = new Dictionary<(string Description, int OccurrenceIndex), string>();
        var occurrencesByDescription = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var stepMatch = StepNameAssignmentRegex.Match(lines[lineIndex]);
            if (!stepMatch.Success)
            {
                continue;
            }

            var description = NormalizeDescription(stepMatch.Groups["text"].Value);
            if (string.IsNullOrWhiteSpace(description))
            {
                continue;
            }

            var codeWindow = new List<string>();
            for (int nextLineIndex = lineIndex + 1; nextLineIndex < lines.Length; nextLineIndex++)
            {
                if (StepNameAssignmentRegex.IsMatch(lines[nextLineIndex]))
                {
                    break;
                }

                codeWindow.Add(lines[nextLineIndex]);
            }

            var signature = GetGeneratedActionSignature(codeWindow);
            if (string.IsNullOrWhiteSpace(signature))
            {
                continue;
            }

            occurrencesByDescription.TryGetValue(description, out var currentOccurrenceIndex);
            hints[(description, currentOccurrenceIndex)] = signature;
            occurrencesByDescription[description] = currentOccurrenceIndex + 1;
        }

        return hints;
    }

    /// <summary>
    /// The first line that matches anything decides, and within one line the checks run in the
    /// order written. Example: a line containing both SelectRecord( and .Click(); returns
    /// "SelectRecord". No match returns an empty string, which the caller skips.
    /// </summary>
    private static string GetGeneratedActionSignature(IEnumerable<string> bodyLines)
    {
        foreach (var raw in bodyLines)
        {
            if (raw.Contains("SwitchToGridView(", StringComparison.Ordinal))
            {
                return "SwitchToGridView";
            }

            if (raw.Contains("SelectRecord(", StringComparison.Ordinal))
            {
                return "SelectRecord";
            }

            if (raw.Contains("ChangeRowInCache(", StringComparison.Ordinal))
            {
                return "ChangeRowInCache";
            }

            if (raw.Contains(".ApplyFilterForTaskRecorder(", StringComparison.Ordinal))
            {
                return "ApplyFilterForTaskRecorder";
            }

            if (raw.Contains(".ApplyFiltersForTaskRecorder(", StringComparison.Ordinal))
            {
                return "ApplyFiltersForTaskRecorder";
            }

            if (raw.Contains(".Activate();", StringComparison.Ordinal))
            {
                return "Activate";
            }

            if (raw.Contains(".Click();", StringComparison.Ordinal))
            {
                return "Click";
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// The classifier receives the whole list plus an index so it can judge a step by its
    /// neighbours; each result is copied onto its step.
    /// </summary>
    private static void ClassifyRecorderNoise(RsatTestCase testCase, INoiseClassifier noiseClassifier)
    {
        for (var stepIndex = 0; stepIndex < testCase.Steps.Count; stepIndex++)
        {
            var step = testCase.Steps[stepIndex];
            var result = noiseClassifier.Evaluate(testCase.Steps, stepIndex);
            step.IsRecorderNoise = result.IsRecorderNoise;
            step.SuppressionSource = result.Source;
            step.SuppressionReason = result.Reason;
            step.SuppressionConfidence = result.Confidence;
        }
    }

    /// <summary>
    /// Trims first, then removes every carriage return and line feed, including inner ones.
    /// Example: " A\r\nB " becomes "AB". Null or blank input gives an empty string.
    /// </summary>
    private static string NormalizeDescription(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return string.Empty;
        }

        return description.Trim().Replace("\r", string.Empty).Replace("\n", string.Empty);
    }

    /// <summary>
    /// Counts earlier user steps with an equal description, case-insensitively, whose Sequence is
    /// lower than the current one. Example: matching steps at sequences 2, 5 and 9, with the
    /// current at 9, give 2. A step sharing the current sequence number is not counted.
    /// </summary>
    private static int GetStepOccurrenceIndex(XmlDocument recordingXml, string description, int currentSequence)
    {
        var normalizedDescription = NormalizeDescription(description);
        var occurrenceIndex = 0;

        // This scans every Sequence element in the document, with no regard to scope. Elements
        // whose parent has no Description, is system generated, or whose text is not numeric, are
        // ignored, as the recording compilers count only user steps.
        var sequenceNodes = recordingXml.SelectNodes("//*[local-name()='Sequence']");
        if (sequenceNodes == null)
        {
            return occurrenceIndex;
        }

        foreach (XmlNode sequenceNode in sequenceNodes)
        {
            if (!int.TryParse(sequenceNode.InnerText, out var sequence) || sequence >= currentSequence)
            {
                continue;
            }

            if (sequenceNode.ParentNode is not XmlElement node)
            {
                continue;
            }

            var previousDescriptionNode = node["Description"];
            if (previousDescriptionNode == null ||
                node.SelectSingleNode("*[local-name()='SystemGenerated']")?.InnerText != "false")
            {
                continue;
            }

            var previousDescription = NormalizeDescription(previousDescriptionNode.InnerText);
            if (string.Equals(previousDescription, normalizedDescription, StringComparison.OrdinalIgnoreCase))
            {
                occurrenceIndex++;
            }
        }

        return occurrenceIndex;
    }

    /// <summary>
    /// Finds the first form context Key whose text equals formId and returns the FormName under its
    /// sibling Value; any missing piece gives an empty string.
    /// </summary>
    private static string GetFormForStep(string formId, XmlDocument recordingXmlDoc)
    {
        if (string.IsNullOrEmpty(formId))
        {
            return "";
        }

        // Search for the specific formId in the form context entries
        var matchingEntry = recordingXmlDoc
            .SelectNodes("//*[local-name()='KeyValueOfstringFormContextyaScvdpM']//*[local-name()='Key']")
            ?.Cast<XmlNode>()
            .FirstOrDefault(keyNode => keyNode.InnerText == formId);

        if (matchingEntry == null)
        {
            return "";
        }

        // Get the FormName from the corresponding Value node
        var formNameNode = matchingEntry.ParentNode?.SelectSingleNode("*[local-name()='Value']/*[local-name()='FormName']");
        return formNameNode?.InnerText ?? "";
    }

    /// <summary>
    /// Extracts all values from the specified XML node.
    /// </summary>
    /// <param name="arguments">The XML element representing the arguments or value container.</param>
    /// <returns>A list of extracted values as strings. Returns an empty list if no 'Value' elements are found.</returns>
    private static List<string> ExtractArgumentValues(XmlElement arguments)
    {
        // GetElementsByTagName matches by qualified name at any depth, so nested Value elements
        // are included and prefixed ones are not.
        var argumentElements = arguments.GetElementsByTagName("Value");
        return argumentElements.Cast<XmlNode>().Select(v => v.InnerText).ToList();
    }

    /// <summary>
    /// Same three-place fallback as ParseNode uses for the current node, applied here to the
    /// previous node.
    /// </summary>
    private static string ExtractNodeValue(XmlElement node)
    {
        if (node == null)
        {
            return string.Empty;
        }

        var argValue = node["Arguments"]?["CommandArgument"]?["Value"];
        if (argValue != null && !string.IsNullOrWhiteSpace(argValue.InnerText))
        {
            return argValue.InnerText;
        }

        var directValue = node["Value"];
        if (directValue != null && !string.IsNullOrWhiteSpace(directValue.InnerText))
        {
            return directValue.InnerText;
        }

        var canonicalValue = node.SelectSingleNode(".//*[local-name()='CanonicalUserAction']/*[local-name()='Value']");
        if (canonicalValue != null && !string.IsNullOrWhiteSpace(canonicalValue.InnerText))
        {
            return canonicalValue.InnerText;
        }

        return string.Empty;
    }

    /// <summary>
    /// GetFilters takes its control name from its own argument values; ApplyFiltersForTaskRecorder
    /// and ResetFilterCollectionForTaskRecorder take it from the previous node, but only when that
    /// node was GetFilters. Every other command gets null.
    /// </summary>
    private static string? GetFilterControlName(
        string? commandName,
        IList<string> filterValues,
        XmlElement? previousNode)
    {
        if (string.Equals(commandName, "GetFilters", StringComparison.Ordinal))
        {
            return ExtractFilterControlName(filterValues);
        }

        if (string.Equals(commandName, "ApplyFiltersForTaskRecorder", StringComparison.Ordinal) ||
            string.Equals(commandName, "ResetFilterCollectionForTaskRecorder", StringComparison.Ordinal))
        {
            return ExtractFilterControlName(previousNode);
        }

        return null;
    }

    /// <summary>
    /// The control name is the second argument value. Example: ["Filter", "CustTable_grid"] gives
    /// "CustTable_grid"; fewer than two values or a blank second value gives null.
    /// </summary>
    private static string? ExtractFilterControlName(IList<string> filterValues)
    {
        if (filterValues.Count < 2 || string.IsNullOrWhiteSpace(filterValues[1]))
        {
            return null;
        }

        return filterValues[1];
    }

    private static string? ExtractFilterControlName(XmlElement? node)
    {
        if (node == null || !string.Equals(node["CommandName"]?.InnerText, "GetFilters", StringComparison.Ordinal))
        {
            return null;
        }

        if (node["Arguments"] is not { } arguments)
        {
            return null;
        }

        return ExtractFilterControlName(ExtractArgumentValues(arguments));
    }

    /// <summary>
    /// Shared by all ParseScope and ParseNode calls for one test case, in document order; one
    /// instance is never used by two folders.
    /// </summary>
    private sealed class ParserState
    {
        /// <summary>
        /// Persists until a later grid selection changes it, so every following step inherits the
        /// last selected row.
        /// </summary>
        public int LastGridRowIndex { get; set; }
        public XmlElement? PreviousNode { get; set; }
    }

    /// <summary>
    /// Holds a test case or a skip entry; both are null when ParseTestCase returns null.
    /// </summary>
    private sealed class ParseTestCaseFolderResult
    {
        public RsatTestCase? TestCase { get; init; }
        public SkippedTestCaseFolder? SkippedFolder { get; init; }
    }
}
