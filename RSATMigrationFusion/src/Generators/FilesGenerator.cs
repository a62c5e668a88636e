/*
 * Builds the on-disk files for an export: a fresh temporary folder with four subfolders, one JSON
 * locator file and one preview image per web element, and a workbook copied from an embedded
 * template and filled with one row per asset on thirteen named worksheets. Generate runs the steps
 * in a fixed order. It checks row limits first, against the assumed template size, so an oversized
 * export fails before the folder is wiped; it then creates the folders, writes the locator files
 * and fills the workbook last. Each worksheet keeps its own row counter, starting after the
 * sheet's last used row. Rows on different sheets are linked only through the Guid values carried
 * on the asset objects.
 */
using static RSATMigrationFusion.NLogger;
using ClosedXML.Excel;
using RSATMigrationFusion.Objects;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RSATMigrationFusion.Generators
{
    /// <summary>
    /// Stateless helper: every method works only on its arguments and the embedded resources, with
    /// nothing kept between calls.
    /// </summary>
    public static class FilesGenerator
    {
        /// <summary>
        /// Excel's hard limit of rows per worksheet; a projected last row above this value makes
        /// the capacity checks throw.
        /// </summary>
        private const int MaxExcelRows = 1048576;
        /// <summary>
        /// Number of rows each template sheet is assumed to already use. It is the fallback last
        /// row for a sheet with no used cells, and the starting row assumed by
        /// ValidateWorkbookCapacity before the template is opened.
        /// </summary>
        private const int TemplateSeedRows = 1;
        /// <summary>
        /// Month/day/year with a 12-hour clock, AM/PM marker and UTC offset; it is always formatted
        /// with the invariant culture, so the text does not change with the machine's locale.
        /// </summary>
        private const string ExcelTimestampFormat = "M/d/yyyy h:mm:ss tt zzz";

        /// <summary>
        /// Order matters here: validation runs before CreateFolderStructure, which deletes any
        /// existing tempFolder, so an export that is too large throws InvalidOperationException
        /// without touching disk. The locator files and the workbook both assume the subfolders
        /// already exist.
        /// </summary>
        public static void Generate(Assets calvanixAssets, string tempFolder)
        {
            Logger.Info("Generating file assets to be zipped. This may take a while.");

            // Cheap pre-check using TemplateSeedRows; WriteExcelFile repeats the check against the
            // real used rows of each opened sheet.
            ValidateWorkbookCapacity(calvanixAssets);

            CreateFolderStructure(tempFolder);
            WriteLocatorFiles(calvanixAssets, tempFolder);
            WriteExcelFile(calvanixAssets, tempFolder);
        }

        /// <summary>
        /// Always starts from an empty folder, so leftovers from an earlier run cannot end up in
        /// the output.
        /// </summary>
        private static void CreateFolderStructure(string tempFolder)
        {
            var dirInfo = new DirectoryInfo(tempFolder);
            // Recursive delete removes all files and subfolders under tempFolder, not just the
            // four recreated below.
            if (dirInfo.Exists)
                dirInfo.Delete(true);

            // CreateDirectory returns the DirectoryInfo used to add the fixed subfolders that
            // WriteLocatorFiles and the assets' file names refer to.
            var root = Directory.CreateDirectory(tempFolder);
            root.CreateSubdirectory("BinaryData");
            root.CreateSubdirectory("DataFiles");
            root.CreateSubdirectory("OriginalImages");
            root.CreateSubdirectory("PreviewImages");
        }

        /// <summary>
        /// For each web element, writes one locator JSON named after StrategyListSource and one
        /// preview PNG named after RawId. These names must match columns C and E of the
        /// WebElementInfo9 rows written later. Two elements with the same StrategyListSource or
        /// RawId write to the same path, and the later one replaces the earlier file.
        /// </summary>
        private static void WriteLocatorFiles(Assets assets, string tempFolder)
        {
            foreach (var item in assets.WebElementInfos)
            {
                // A new Guid is made per element and used only to fill {SpecifierId} in the
                // locator body; it is not stored on the item or written to the workbook.
                Guid guid = Guid.NewGuid();
                string locatorBody;

                // A null or empty XPath selects the parent-based template keyed by the control id;
                // any other XPath uses the XPath template.
                if (string.IsNullOrEmpty(item.XPath))
                {
                    var locatorTemplate = ResourceHelper.ReadTextResource("Resources.LocatorParentBasedTemplate.json");
                    // Plain string replacement is used, so control-id text is inserted into the
                    // JSON template without any escaping.
                    locatorBody = locatorTemplate
                        .Replace("{ControlId}", item.D365ControlId)
                        .Replace("{SpecifierId}", guid.ToString());
                }
                else
                {
                    // The template resource is read again on every iteration rather than once
                    // before the loop.
                    var locatorTemplate = ResourceHelper.ReadTextResource("Resources.LocatorXpathTemplate.json");
                    // The XPath is JSON-escaped, as it may hold quotes or backslashes.
                    locatorBody = locatorTemplate
                        .Replace("{XPath}", JsonEncodedText.Encode(item.XPath, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString())
                        .Replace("{SpecifierId}", guid.ToString());
                }

                // Path.Join only concatenates with separators, so the file lands directly inside
                // BinaryData as long as StrategyListSource contains no separator characters of its
                // own.
                var path = System.IO.Path.Join(tempFolder, "BinaryData", $"{item.StrategyListSource}.json");
                // Encoding.UTF8 used with File.WriteAllText writes a byte-order mark at the start
                // of the file.
                File.WriteAllText(path, locatorBody, Encoding.UTF8);

                var previewImagePath = System.IO.Path.Join(tempFolder, "PreviewImages", $"{item.RawId}.png");
                // The same embedded image bytes are written for every element; only the file name
                // differs.
                var previewImageAsBytes = ResourceHelper.ReadBinaryResource("Resources.ImagePreview.png");
                File.WriteAllBytes(previewImagePath, previewImageAsBytes);
            }
        }

        /// <summary>
        /// Copies the embedded template to disk, opens it with ClosedXML, and appends rows to each
        /// named sheet in turn. Each block finds its sheet by name, checks capacity, takes the last
        /// used row, and pre-increments before every write, so the first item lands one row below
        /// the existing content. The result is saved under a new Guid name and the copied template
        /// is deleted.
        /// </summary>
        private static void WriteExcelFile(Assets calvanixAssets, string tempFolder)
        {
            // The template is written to disk first because the workbook is opened from a file
            // path.
            var workbookAsBytes = ResourceHelper.ReadBinaryResource("Resources.ExcelTemplate.xlsx");
            var templatePath = System.IO.Path.Join(tempFolder, "template.xlsx");
            File.WriteAllBytes(templatePath, workbookAsBytes);

            using var workbook = new XLWorkbook(templatePath);
            // First throws InvalidOperationException when no sheet has this exact name, so a
            // template missing any expected sheet stops the export here.
            var flowTreeHierarchyItem0Sheet = workbook.Worksheets.First(w => w.Name == "FlowTreeHierarchyItem0");
            var hierarchyItemMetadata1Sheet = workbook.Worksheets.First(w => w.Name == "HierarchyItemMetadata1");
            var flowTreeHierarchyItemSortOrder2Sheet = workbook.Worksheets.First(w => w.Name == "FlowTreeHierarchyItemSortOrder2");

            // All three hierarchy sheets receive one row per FlowTreeHierarchy item, so each is
            // checked against the same count.
            EnsureWorksheetCapacity(flowTreeHierarchyItem0Sheet, calvanixAssets.FlowTreeHierarchy.Count, "FlowTreeHierarchyItem0");
            EnsureWorksheetCapacity(hierarchyItemMetadata1Sheet, calvanixAssets.FlowTreeHierarchy.Count, "HierarchyItemMetadata1");
            EnsureWorksheetCapacity(flowTreeHierarchyItemSortOrder2Sheet, calvanixAssets.FlowTreeHierarchy.Count, "FlowTreeHierarchyItemSortOrder2");

            // Each sheet keeps its own counter because the template sheets may not use the same
            // number of rows. For a sheet whose last used row is 1, the first item is written to
            // row 2.
            int flowTreeHierarchyItem0LastRow = GetWorksheetStartRow(flowTreeHierarchyItem0Sheet);
            int hierarchyItemMetadata1LastRow = GetWorksheetStartRow(hierarchyItemMetadata1Sheet);
            int flowTreeHierarchyItemSortOrder2LastRow = GetWorksheetStartRow(flowTreeHierarchyItemSortOrder2Sheet);
            foreach (var item in calvanixAssets.FlowTreeHierarchy)
            {
                //FlowTreeHierarchyItem0 worksheet - used to load the BuildingBlockFlowProperty tree structure in CALVANIX Studio
                flowTreeHierarchyItem0LastRow++;
                // Ids are written as text through ToString, so the cells hold Guid strings rather
                // than values Excel would reformat.
                flowTreeHierarchyItem0Sheet.Cell(flowTreeHierarchyItem0LastRow, "A").Value = item.MetadataId.ToString(); //Metadata Id
                flowTreeHierarchyItem0Sheet.Cell(flowTreeHierarchyItem0LastRow, "B").Value = item.ParentId.ToString(); //Parent Id
                flowTreeHierarchyItem0Sheet.Cell(flowTreeHierarchyItem0LastRow, "C").Value = item.Title; //Title
                flowTreeHierarchyItem0Sheet.Cell(flowTreeHierarchyItem0LastRow, "D").Value = item.Description; //Description
                // Enum.GetName returns null for a value that is not a defined member, which leaves
                // the cell without a type name.
                flowTreeHierarchyItem0Sheet.Cell(flowTreeHierarchyItem0LastRow, "E").Value = Enum.GetName(typeof(FlowTreeHierarchyItemType), item.Type); //Type (FlowTreeHierarchyItemType)
                flowTreeHierarchyItem0Sheet.Cell(flowTreeHierarchyItem0LastRow, "F").Value = "False"; //Disabled
                // DateTime.Now is local time; the zzz part of the format records its offset. Each
                // call reads the clock separately, so CreatedUtc and UpdatedUtc can differ
                // slightly.
                flowTreeHierarchyItem0Sheet.Cell(flowTreeHierarchyItem0LastRow, "G").Value = DateTime.Now.ToString(ExcelTimestampFormat, CultureInfo.InvariantCulture); //CreatedUtc
                flowTreeHierarchyItem0Sheet.Cell(flowTreeHierarchyItem0LastRow, "H").Value = DateTime.Now.ToString(ExcelTimestampFormat, CultureInfo.InvariantCulture); //UpdatedUtc
                // The previous-sibling id here and the pair written to
                // FlowTreeHierarchyItemSortOrder2 carry the ordering of items under the same
                // parent.
                flowTreeHierarchyItem0Sheet.Cell(flowTreeHierarchyItem0LastRow, "I").Value = item.PreviousSiblingId.ToString(); //Previous Sibling Id
                flowTreeHierarchyItem0Sheet.Cell(flowTreeHierarchyItem0LastRow, "J").Value = "RSAT"; //Created by
                flowTreeHierarchyItem0Sheet.Cell(flowTreeHierarchyItem0LastRow, "K").Value = item.Id.ToString(); //Id

                //HierarchyItemMetadata1 worksheet - used to set the Name and IconType in CALVANIX Studio.
                hierarchyItemMetadata1LastRow++;
                // Column E below repeats MetadataId, which ties this row to the
                // FlowTreeHierarchyItem0 row written for the same item.
                hierarchyItemMetadata1Sheet.Cell(hierarchyItemMetadata1LastRow, "A").Value = item.Title; //Name
                hierarchyItemMetadata1Sheet.Cell(hierarchyItemMetadata1LastRow, "B").Value = item.Description; //Description
                hierarchyItemMetadata1Sheet.Cell(hierarchyItemMetadata1LastRow, "C").Value = Enum.GetName(typeof(FlowTreeHierarchyItemType), item.Type); //IconType
                // Folders get "RSAT" as their content; every other item type gets "None".
                hierarchyItemMetadata1Sheet.Cell(hierarchyItemMetadata1LastRow, "D").Value = item.Type == FlowTreeHierarchyItemType.Folder ? "RSAT" : "None"; //Content
                hierarchyItemMetadata1Sheet.Cell(hierarchyItemMetadata1LastRow, "E").Value = item.MetadataId.ToString(); // Folder/BuildingBlock/LiteFlowProperty IDs we've generated

                // One (PreviousSiblingId, Id) pair per hierarchy item, in the same order as the
                // loop.
                flowTreeHierarchyItemSortOrder2LastRow++;
                flowTreeHierarchyItemSortOrder2Sheet.Cell(flowTreeHierarchyItemSortOrder2LastRow, "A").Value = item.PreviousSiblingId.ToString();
                flowTreeHierarchyItemSortOrder2Sheet.Cell(flowTreeHierarchyItemSortOrder2LastRow, "B").Value = item.Id.ToString();
            }

            var flowInfo3Sheet = workbook.Worksheets.First(w => w.Name == "FlowInfo3");
            var flowchart5Sheet = workbook.Worksheets.First(w => w.Name == "Flowchart5");

            // FlowInfo3 and Flowchart5 both get exactly one row per flowchart, joined through
            // item.Id in FlowInfo3 column H and Flowchart5 column J.
            EnsureWorksheetCapacity(flowInfo3Sheet, calvanixAssets.Flowcharts.Count, "FlowInfo3");
            EnsureWorksheetCapacity(flowchart5Sheet, calvanixAssets.Flowcharts.Count, "Flowchart5");

            int flowInfo3LastRow = GetWorksheetStartRow(flowInfo3Sheet);
            int flowchart5LastRow = GetWorksheetStartRow(flowchart5Sheet);
            //Flowcharts Worksheet - used to show the flowcharts when opened in CALVANIX Studio
            foreach (var item in calvanixAssets.Flowcharts)
            {
                flowInfo3LastRow++;
                // Every flowchart row uses the all-zero Guid string as its parent.
                flowInfo3Sheet.Cell(flowInfo3LastRow, "A").Value = Guid.Empty.ToString(); //Parent ID - always empty guid
                flowInfo3Sheet.Cell(flowInfo3LastRow, "B").Value = "600"; //Editor view bottom
                flowInfo3Sheet.Cell(flowInfo3LastRow, "C").Value = "10"; //Zoom level
                flowInfo3Sheet.Cell(flowInfo3LastRow, "D").Value = "True"; //Flowchart is expanded
                flowInfo3Sheet.Cell(flowInfo3LastRow, "E").Value = "HighQuality"; //Image quality
                flowInfo3Sheet.Cell(flowInfo3LastRow, "F").Value = "False"; //Is deployed workflow
                flowInfo3Sheet.Cell(flowInfo3LastRow, "G").Value = "Full"; //Flowchart number display mode
                flowInfo3Sheet.Cell(flowInfo3LastRow, "H").Value = item.Id.ToString(); //Id
                flowInfo3Sheet.Cell(flowInfo3LastRow, "I").Value = ""; //LastDeployedToRobotEngineUtc - always blank
                // A fresh Guid is made for every row, so the runtime flow id differs on each
                // export even for the same input.
                flowInfo3Sheet.Cell(flowInfo3LastRow, "J").Value = Guid.NewGuid().ToString(); //RuntimeFlowId
                flowInfo3Sheet.Cell(flowInfo3LastRow, "K").Value = ""; //TestRunPauseOnErrorTimeout
                flowInfo3Sheet.Cell(flowInfo3LastRow, "L").Value = ""; //Variables
                flowInfo3Sheet.Cell(flowInfo3LastRow, "M").Value = DateTime.Now.ToString(ExcelTimestampFormat, CultureInfo.InvariantCulture); //CreatedUtc
                flowInfo3Sheet.Cell(flowInfo3LastRow, "N").Value = DateTime.Now.ToString(ExcelTimestampFormat, CultureInfo.InvariantCulture); //UpdatedUtc
                flowInfo3Sheet.Cell(flowInfo3LastRow, "O").Value = item.Title; //Title
                flowInfo3Sheet.Cell(flowInfo3LastRow, "P").Value = "Flow"; //Type is always "Flow"
                flowInfo3Sheet.Cell(flowInfo3LastRow, "Q").Value = "False"; //Disabled
                flowInfo3Sheet.Cell(flowInfo3LastRow, "R").Value = item.MetadataId.ToString(); //Metadata Id

                //Used for the editor view - each flowchart can have one editor - ie. one building block type from CALVANIX
                flowchart5LastRow++;
                flowchart5Sheet.Cell(flowchart5LastRow, "A").Value = "Flow"; //BuildingBlockType - always flow
                flowchart5Sheet.Cell(flowchart5LastRow, "B").Value = "90"; //Editor view bottom
                flowchart5Sheet.Cell(flowchart5LastRow, "C").Value = "-3950"; //X location of viewport in editor
                flowchart5Sheet.Cell(flowchart5LastRow, "D").Value = "-4000"; //Y location of viewport in editor
                flowchart5Sheet.Cell(flowchart5LastRow, "E").Value = "10000"; //default height of flowchart editor
                flowchart5Sheet.Cell(flowchart5LastRow, "F").Value = "10000"; //default width of flowchart editor
                // These two cells hold literal .NET generic type-name strings, written as plain
                // text and identical on every row.
                flowchart5Sheet.Cell(flowchart5LastRow, "G").Value = "System.Collections.Generic.List`1[LeapTest.Entities.BuildingBlockInfo]"; //BuildingBlocks - always same value
                flowchart5Sheet.Cell(flowchart5LastRow, "H").Value = "System.Collections.Generic.List`1[LeapTest.Entities.FlowPropertyInfo]"; //FlowProperties - always same value
                flowchart5Sheet.Cell(flowchart5LastRow, "I").Value = "False"; //Disabled
                flowchart5Sheet.Cell(flowchart5LastRow, "J").Value = item.Id.ToString(); //Flowchart ID - reference: FlowInfo3.Id
            }

            var buildingBlockInfo6Sheet = workbook.Worksheets.First(w => w.Name == "BuildingBlockInfo6");
            // Building blocks go on one sheet and point back to their flowchart through column G.
            EnsureWorksheetCapacity(buildingBlockInfo6Sheet, calvanixAssets.BuildingBlocks.Count, "BuildingBlockInfo6");

            int buildingBlockInfo6LastRow = GetWorksheetStartRow(buildingBlockInfo6Sheet);
            //Used for the actions on the canvas - building blocks
            foreach (var item in calvanixAssets.BuildingBlocks)
            {
                buildingBlockInfo6LastRow++;
                buildingBlockInfo6Sheet.Cell(buildingBlockInfo6LastRow, "A").Value = item.Title; //Title
                // The coordinates are turned into text with the current culture's ToString, unlike
                // the timestamps, which use the invariant culture.
                buildingBlockInfo6Sheet.Cell(buildingBlockInfo6LastRow, "B").Value = item.Position.X.ToString(); //Position X
                buildingBlockInfo6Sheet.Cell(buildingBlockInfo6LastRow, "C").Value = item.Position.Y.ToString(); //Position Y
                buildingBlockInfo6Sheet.Cell(buildingBlockInfo6LastRow, "D").Value = "False"; // Disabled
                buildingBlockInfo6Sheet.Cell(buildingBlockInfo6LastRow, "E").Value = "150"; //Building block width (from the editor)
                buildingBlockInfo6Sheet.Cell(buildingBlockInfo6LastRow, "F").Value = ""; //Note - always blank
                buildingBlockInfo6Sheet.Cell(buildingBlockInfo6LastRow, "G").Value = item.FlowchartId.ToString(); //Flowchart ID - reference: FlowInfo3.Id
                buildingBlockInfo6Sheet.Cell(buildingBlockInfo6LastRow, "H").Value = Enum.GetName(typeof(BuildingBlockType), item.Type); //Building block type
                buildingBlockInfo6Sheet.Cell(buildingBlockInfo6LastRow, "I").Value = item.Id.ToString(); //Building Block ID
            }

            var flowPropertyInfo7Sheet = workbook.Worksheets.First(w => w.Name == "FlowPropertyInfo7");
            // One row per flow property; column H points to a value row on one of the four typed
            // entity sheets written below.
            EnsureWorksheetCapacity(flowPropertyInfo7Sheet, calvanixAssets.FlowProperties.Count, "FlowPropertyInfo7");

            int flowPropertyInfo7LastRow = GetWorksheetStartRow(flowPropertyInfo7Sheet);
            //Used for the properties on building blocks
            foreach (var item in calvanixAssets.FlowProperties)
            {
                flowPropertyInfo7LastRow++;
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "A").Value = item.ParentBuildingBlockId.ToString(); //ParentBuildingBlockId
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "B").Value = item.ParentFlowPropertyId.ToString(); //ParentFlowPropertyId
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "C").Value = ""; //ParentKey - always blank
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "D").Value = Enum.GetName(typeof(FlowPropertyType), item.Type); //Property Type;
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "E").Value = item.Key; //Property constant name ("Key" ie. a named constant)
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "F").Value = item.Title; //Property title
                // SortOrder is assigned directly, without ToString, so ClosedXML stores it
                // according to its own type rather than as text.
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "G").Value = item.SortOrder; //Sort order - order left->right on the action.
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "H").Value = item.ValueId.ToString(); //Value Id - reference to either LBooleanEntity23, LNumberEntity27, LTextEntity29 or LWebElementEntity32
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "I").Value = item.LType; //Logical property Type
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "J").Value = item.Value; //Property value
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "K").Value = item.ConnectedTo; //A property connected to this property
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "L").Value = "False"; //Disabled
                flowPropertyInfo7Sheet.Cell(flowPropertyInfo7LastRow, "M").Value = item.Id.ToString(); //Flow Property Id
            }

            // The four typed value sheets share one layout: the value in column A and the entity
            // Id in column B, which FlowPropertyInfo7 column H refers to.
            var lTextEntity29Sheet = workbook.Worksheets.First(w => w.Name == "LTextEntity29");
            EnsureWorksheetCapacity(lTextEntity29Sheet, calvanixAssets.LTextEntities.Count, "LTextEntity29");

            int lTextEntity29LastRow = GetWorksheetStartRow(lTextEntity29Sheet);
            foreach (var item in calvanixAssets.LTextEntities)
            {
                lTextEntity29LastRow++;
                lTextEntity29Sheet.Cell(lTextEntity29LastRow, "A").Value = item.Value;
                lTextEntity29Sheet.Cell(lTextEntity29LastRow, "B").Value = item.Id.ToString();
            }

            var lBooleanEntity23Sheet = workbook.Worksheets.First(w => w.Name == "LBooleanEntity23");
            EnsureWorksheetCapacity(lBooleanEntity23Sheet, calvanixAssets.LBooleanEntities.Count, "LBooleanEntity23");

            int lBooleanEntity23LastRow = GetWorksheetStartRow(lBooleanEntity23Sheet);
            foreach (var item in calvanixAssets.LBooleanEntities)
            {
                lBooleanEntity23LastRow++;
                // The value is assigned without ToString, so ClosedXML stores it according to its
                // own type.
                lBooleanEntity23Sheet.Cell(lBooleanEntity23LastRow, "A").Value = item.Value;
                lBooleanEntity23Sheet.Cell(lBooleanEntity23LastRow, "B").Value = item.Id.ToString();
            }

            var lNumberEntity27Sheet = workbook.Worksheets.First(w => w.Name == "LNumberEntity27");
            EnsureWorksheetCapacity(lNumberEntity27Sheet, calvanixAssets.LNumberEntities.Count, "LNumberEntity27");

            int lNumberEntity27LastRow = GetWorksheetStartRow(lNumberEntity27Sheet);
            foreach (var item in calvanixAssets.LNumberEntities)
            {
                lNumberEntity27LastRow++;
                lNumberEntity27Sheet.Cell(lNumberEntity27LastRow, "A").Value = item.Value;
                lNumberEntity27Sheet.Cell(lNumberEntity27LastRow, "B").Value = item.Id.ToString();
            }

            var lWebElementEntity32Sheet = workbook.Worksheets.First(w => w.Name == "LWebElementEntity32");
            EnsureWorksheetCapacity(lWebElementEntity32Sheet, calvanixAssets.LWebElementEntities.Count, "LWebElementEntity32");

            int lWebElementEntity32LastRow = GetWorksheetStartRow(lWebElementEntity32Sheet);
            //Used for specifying web element locators. This is what assigns a web element to a property on the actions
            foreach (var item in calvanixAssets.LWebElementEntities)
            {
                lWebElementEntity32LastRow++;
                // The web element value is written as text; it links a property value to a
                // WebElementInfo9 row.
                lWebElementEntity32Sheet.Cell(lWebElementEntity32LastRow, "A").Value = item.Value.ToString();
                lWebElementEntity32Sheet.Cell(lWebElementEntity32LastRow, "B").Value = item.Id.ToString();
            }

            var webElementInfo9Sheet = workbook.Worksheets.First(w => w.Name == "WebElementInfo9");
            // One row per web element, in the same order as the locator files written by
            // WriteLocatorFiles.
            EnsureWorksheetCapacity(webElementInfo9Sheet, calvanixAssets.WebElementInfos.Count, "WebElementInfo9");

            int webElementInfo9LastRow = GetWorksheetStartRow(webElementInfo9Sheet);
            //Used for defining web element locators
            foreach (var item in calvanixAssets.WebElementInfos)
            {
                webElementInfo9LastRow++;
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "A").Value = item.Uri; //Uri (Url of the webelement)
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "B").Value = ""; //Note (empty)
                // Must equal the locator file name, without .json, written to BinaryData for this
                // element.
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "C").Value = item.StrategyListSource.ToString(); //StrategyListSource (Locator file name in BinaryData folder)
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "D").Value = "False"; //Disabled
                // Must equal the preview PNG name, without .png, written to PreviewImages for this
                // element.
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "E").Value = item.RawId.ToString(); //RawId (PreviewImage file name in PreviewImages folder)
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "F").Value = item.SelectedStrategyId.ToString(); //SelectedStrategyId
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "G").Value = item.SelectedStrategyHolder; //SelectedStrategyHolder
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "H").Value = ""; //ValidationExpression (empty)
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "I").Value = DateTime.Now.ToString(ExcelTimestampFormat, CultureInfo.InvariantCulture); //CreatedUtc
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "J").Value = DateTime.Now.ToString(ExcelTimestampFormat, CultureInfo.InvariantCulture); //UpdatedUtc
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "K").Value = item.Title; //Title (optional name to refer to this webelement)
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "L").Value = "WebElement"; //Type (fixed value - always "WebElement")
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "M").Value = "False"; //Deprecated
                webElementInfo9Sheet.Cell(webElementInfo9LastRow, "N").Value = item.Id.ToString(); //Id
            }

            var connectedPropertyInfo8Sheet = workbook.Worksheets.First(w => w.Name == "ConnectedPropertyInfo8");
            // Each connection row joins an output flow property to an input flow property through
            // their Ids.
            EnsureWorksheetCapacity(connectedPropertyInfo8Sheet, calvanixAssets.FlowPropertyConnections.Count, "ConnectedPropertyInfo8");

            int connectedPropertyInfo8LastRow = GetWorksheetStartRow(connectedPropertyInfo8Sheet);
            //Used for defining how properties are connected.
            foreach (var connection in calvanixAssets.FlowPropertyConnections)
            {
                connectedPropertyInfo8LastRow++;
                connectedPropertyInfo8Sheet.Cell(connectedPropertyInfo8LastRow, "A").Value = connection.OutputFlowPropertyId.ToString();
                connectedPropertyInfo8Sheet.Cell(connectedPropertyInfo8LastRow, "B").Value = connection.InputFlowPropertyId.ToString();
                connectedPropertyInfo8Sheet.Cell(connectedPropertyInfo8LastRow, "C").Value = connection.Id.ToString();
            }

            // The saved workbook gets a new Guid file name in the root of tempFolder, so the name
            // differs on every run.
            var flowInfoDocumentId = Guid.NewGuid();
            var flowInfoToBeWrittenToPath = System.IO.Path.Join(tempFolder, $"{flowInfoDocumentId}.xlsx");
            workbook.SaveAs(flowInfoToBeWrittenToPath);

            // Only the copied template is removed; the saved workbook, BinaryData and
            // PreviewImages stay for the zipping step.
            File.Delete(templatePath);
        }

        /// <summary>
        /// Checks every sheet against the assumption that it already uses TemplateSeedRows rows,
        /// without opening the template or touching disk. The sheet-to-collection pairs match those
        /// used in WriteExcelFile. Example: 1,048,575 items gives a projected last row of 1 +
        /// 1,048,575 = 1,048,576 and passes; one more item gives 1,048,577 and throws.
        /// </summary>
        public static void ValidateWorkbookCapacity(Assets calvanixAssets)
        {
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.FlowTreeHierarchy.Count, "FlowTreeHierarchyItem0");
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.FlowTreeHierarchy.Count, "HierarchyItemMetadata1");
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.FlowTreeHierarchy.Count, "FlowTreeHierarchyItemSortOrder2");
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.Flowcharts.Count, "FlowInfo3");
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.Flowcharts.Count, "Flowchart5");
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.BuildingBlocks.Count, "BuildingBlockInfo6");
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.FlowProperties.Count, "FlowPropertyInfo7");
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.LTextEntities.Count, "LTextEntity29");
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.LBooleanEntities.Count, "LBooleanEntity23");
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.LNumberEntities.Count, "LNumberEntity27");
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.LWebElementEntities.Count, "LWebElementEntity32");
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.WebElementInfos.Count, "WebElementInfo9");
            EnsureWorksheetCapacity(TemplateSeedRows, calvanixAssets.FlowPropertyConnections.Count, "ConnectedPropertyInfo8");
        }

        /// <summary>
        /// Wraps ValidateWorkbookCapacity for callers that want a result instead of an exception.
        /// On success the message is null; on overflow it is the exception text naming the sheet
        /// and the row counts.
        /// </summary>
        public static bool TryValidateWorkbookCapacity(Assets calvanixAssets, out string overflowMessage)
        {
            try
            {
                ValidateWorkbookCapacity(calvanixAssets);
                overflowMessage = null;
                return true;
            }
            catch (InvalidOperationException exception)
            {
                overflowMessage = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the sheet's real last used row and passes it on to the numeric overload.
        /// </summary>
        private static void EnsureWorksheetCapacity(IXLWorksheet worksheet, int rowsToAdd, string worksheetName)
        {
            // An empty collection returns before reading the sheet.
            if (rowsToAdd <= 0)
                return;

            int currentLastRow = GetWorksheetStartRow(worksheet);
            EnsureWorksheetCapacity(currentLastRow, rowsToAdd, worksheetName);
        }

        /// <summary>
        /// Shared overflow rule: the check passes while the current last row plus the new rows
        /// stays at or below MaxExcelRows.
        /// </summary>
        private static void EnsureWorksheetCapacity(int currentLastRow, int rowsToAdd, string worksheetName)
        {
            if (rowsToAdd <= 0)
                return;

            // Widening to long first keeps the sum from wrapping round. For example, 1,048,576
            // plus int.MaxValue would overflow int and could come out negative, which would then
            // pass the check.
            long projectedLastRow = (long)currentLastRow + rowsToAdd;
            if (projectedLastRow <= MaxExcelRows)
                return;

            throw new InvalidOperationException($"Export cannot continue because worksheet '{worksheetName}' would exceed Excel's row limit. " +
                $"The sheet already uses row {currentLastRow} and needs {rowsToAdd} more rows, but Excel allows a maximum of {MaxExcelRows} rows per sheet.");
        }

        /// <summary>
        /// Despite its name, this returns the last used row, not the first free one; callers
        /// pre-increment before writing. A sheet with no used cells returns TemplateSeedRows, so
        /// data still starts on row 2.
        /// </summary>
        private static int GetWorksheetStartRow(IXLWorksheet worksheet)
        {
            return worksheet.LastRowUsed()?.RowNumber() ?? TemplateSeedRows;
        }
    }
}
