/*
 * Turns one recorded input step into a building block in assets plus a matching entry in
 * stepsJSON.Actions. HandleInput picks a builder by control type. Each builder formats the control
 * name into a data-dyn-controlname selector and fills a FusionLocator. It serializes that locator
 * into the block, records a developer trace against the new block's id, and hands the same locator
 * object to the JSONStep. The text path also reformats date values, can attach a grid locator,
 * diverts combo boxes to a dropdown block, and can feed a get-variable block's result into the
 * text block. Grid data must be set before serialization, and the value wire must come after the
 * text block exists.
 */
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers
{
    /// <summary>
    /// Converts recorded input steps into set-value blocks and step records, choosing element tag
    /// and browser action by control type.
    /// </summary>
    internal static class FusionInputHandler
    {
        /// <summary>
        /// The switch in HandleInput compares step.ControlType to these constants exactly, with
        /// case. A recorded "checkbox" in lower case therefore goes to HandleTextInput. FormatValue
        /// and the combo box check ignore case.
        /// </summary>
        private const string ControlTypeCheckBox = "CheckBox";
        private const string ControlTypeRadioButton = "RadioButton";
        private const string ControlTypeDateTime = "DateTime";
        private const string ControlTypeDate = "Date";
        private const string ControlTypeComboBox = "ComboBox";
        private const string ControlTypeMultilineInput = "MultilineInput";

        /// <summary>
        /// Every builder formats the control name into this selector. For example, "CustAccount"
        /// gives [data-dyn-controlname="CustAccount"], and a null name gives
        /// [data-dyn-controlname=""].
        /// </summary>
        private const string LocatorTemplate = "[data-dyn-controlname=\"{0}\"]";
        private const string QueryTypeSelector = "SELECTOR";
        private const string LocatorTypeAny = "Any";
        private const string LocatorTypeCheckbox = "Checkbox";

        /// <summary>
        /// Radio, multiline and text locators use "Field" as their Type. Checkboxes use "Checkbox"
        /// and toggles use their browser action.
        /// </summary>
        private const string FieldType = "Field";
        /// <summary>
        /// The tag tells the runner which element to act on: span for checkboxes and toggles, label
        /// for radios, textarea for multiline input, and input for everything else.
        /// </summary>
        private const string TagNameSpan = "span";
        private const string TagNameLabel = "label";
        private const string TagNameTextArea = "textarea";
        private const string TagNameInput = "input";

        /// <summary>
        /// Each of these strings becomes locator.BrowserAction, and JSONStep.ActionType is read
        /// back from that property.
        /// </summary>
        private const string BrowserActionCheckbox = "CheckmarkCheckbox";
        private const string BrowserActionToggle = "ToggleSwitch";
        private const string BrowserActionRadio = "RadioButton";
        private const string BrowserActionTextArea = "TextArea";
        private const string BrowserActionSetText = "SetTextBox";
        private const string BrowserActionSetComboboxStatic = "SetComboBoxStatic";

        /// <summary>
        /// This value is set only by ApplyExplicitGridContext, which identifies the column by its
        /// label instead.
        /// </summary>
        private const int UnknownColumnIndex = -1;
        /// <summary>
        /// Both ways of building a grid locator set this as the strategy.
        /// </summary>
        private const string GridStrategy = "index";
        /// <summary>
        /// A label of "Customer" gives the title "Set Customer".
        /// </summary>
        private const string TitleFormat = "Set {0}";

        /// <summary>
        /// These titles are used only when the control label is null, empty or whitespace.
        /// </summary>
        private const string DefaultCheckboxTitle = "Set Checkbox";
        private const string DefaultRadioTitle = "Set RadioButton";
        private const string DefaultTextTitle = "Type Web Text";
        private const string DefaultToggleTitle = "Set ToggleControl";

        private const string CheckboxLabelKeyword = "Checkbox";
        private const string SliderLabelKeyword = "Slider";
        /// <summary>
        /// Only Date controls use this format; DateTime controls use the invariant default format
        /// instead.
        /// </summary>
        private const string DateFormat = "MM/dd/yyyy";
        private const string TabKey = "%%PC_TAB%%";

        // Entry point: routes to strongly-typed helpers
        internal static void HandleInput(
            Guid flowchartId,
            RsatTestCaseStep step,
            string d365Url,
            string tempFolder,
            Assets assets,
            D365StepsJSON stepsJSON)
        {
            // Only the checkbox, radio and multiline types are matched exactly here; every other
            // type, including date and combo box, goes to HandleTextInput, which checks the type
            // again.
            switch (step.ControlType)
            {
                case ControlTypeCheckBox:
                    HandleCheckBox(flowchartId, step, assets, stepsJSON);
                    break;

                case ControlTypeRadioButton:
                    HandleRadioButton(flowchartId, step, assets, stepsJSON);
                    break;

                case ControlTypeMultilineInput:
                    HandleMultiLineInput(flowchartId, step, assets, stepsJSON);
                    break;

                default:
                    HandleTextInput(flowchartId, step, d365Url, tempFolder, assets, stepsJSON);
                    break;
            }
        }

        /// <summary>
        /// Both checkbox paths share this setup: a control name with nulls replaced, the
        /// lower-cased value and one selector. The label id then decides which block type is made.
        /// </summary>
        private static void HandleCheckBox(
           Guid flowchartId,
           RsatTestCaseStep step,
           Assets assets,
           D365StepsJSON stepsJSON)
        {
            var controlName = step.ControlName ?? string.Empty;
            // Lower-cased so a recorded "True" reaches the block as "true"; a null value becomes
            // an empty string instead of being mapped to false.
            var toggleValue = step.Value?.ToLowerInvariant() ?? string.Empty;
            var labelId = step.LabelId ?? string.Empty;
            // The selector is built once here and passed to whichever path runs.
            var locatorStrategy = string.Format(LocatorTemplate, controlName);

            // A label id containing "Slider" means the checkbox is drawn as a toggle switch and
            // needs the toggle action instead of the checkmark one.
            if (labelId.Contains(SliderLabelKeyword, StringComparison.OrdinalIgnoreCase))
            {
                // Unlike the checkmark path, this path never applies grid context, so a toggle
                // inside a grid gets no row data.
                HandleToggle(flowchartId, step, controlName, toggleValue, locatorStrategy, assets, stepsJSON);
                return;
            }

            HandleTraditionalCheckbox(flowchartId, step, controlName, toggleValue, locatorStrategy, assets, stepsJSON);
        }

        /// <summary>
        /// Builds a toggle locator whose Type and BrowserAction are both "ToggleSwitch", then
        /// creates the toggle block and the matching step record.
        /// </summary>
        private static void HandleToggle(
            Guid flowchartId,
            RsatTestCaseStep step,
            string controlName,
            string toggleValue,
            string locatorStrategy,
            Assets assets,
            D365StepsJSON stepsJSON)
        {
            // A label of "Dark mode" gives "Set Dark mode", and a blank label gives "Set
            // ToggleControl".
            var title = GetTitle(step.ControlLabel, DefaultToggleTitle);

            var locator = new FusionLocator
            {
                ControlName = controlName,
                Id = string.Empty,
                LocatorStrategy = locatorStrategy,
                QueryType = QueryTypeSelector,
                Type = BrowserActionToggle,
                Xpath = string.Empty,
                TagName = TagNameSpan,
                BrowserAction = BrowserActionToggle
            };

            // Formatting.None keeps the locator JSON on one line, with no indentation, inside the
            // block.
            var locatorAsJson = JsonConvert.SerializeObject(locator, Formatting.None);

            var block = SetD365ToggleBlock.Create(flowchartId, title, locatorAsJson, toggleValue, assets);
            // The trace ties the new block's id to its source step and to the call path shown in
            // the string.
            DeveloperTraceRegistry.RecordFromStep(block.Id, step, "FusionInputHandler", "AssetsGenerator.HandleStep -> FusionInputHandler.HandleCheckBox(toggle) -> SetD365ToggleBlock.Create");

            stepsJSON.Actions.Add(new JSONStep
            {
                Description = GetJSONDescription(step.ControlLabel, BrowserActionToggle),
                Locator = locator,
                ActionType = locator.BrowserAction,
                IsMultiSelectable = false,
                Value = toggleValue
            });
        }

        /// <summary>
        /// Handles a checkmark-style checkbox. It is the only checkbox path that can carry grid row
        /// data.
        /// </summary>
        private static void HandleTraditionalCheckbox(
            Guid flowchartId,
            RsatTestCaseStep step,
            string controlName,
            string checkboxValue,
            string locatorStrategy,
            Assets assets,
            D365StepsJSON stepsJSON)
        {
            var title = GetTitle(step.ControlLabel, DefaultCheckboxTitle);

            var locator = new FusionLocator
            {
                ControlName = controlName,
                Id = string.Empty,
                LocatorStrategy = locatorStrategy,
                QueryType = QueryTypeSelector,
                Type = LocatorTypeCheckbox,
                Xpath = string.Empty,
                TagName = TagNameSpan,
                BrowserAction = BrowserActionCheckbox
            };

            // Runs before serialization so the grid data is included in both the block JSON and
            // the step record.
            ApplyExplicitGridContext(step, locator);

            var locatorAsJson = JsonConvert.SerializeObject(locator, Formatting.None);

            // The block receives the lower-cased value prepared by HandleCheckBox, so "True"
            // arrives as "true".
            var block = D365CheckboxBuildingBlock.Create(flowchartId, title, locatorAsJson, checkboxValue, assets);
            DeveloperTraceRegistry.RecordFromStep(block.Id, step, "FusionInputHandler", "AssetsGenerator.HandleStep -> FusionInputHandler.HandleCheckBox -> D365CheckboxBuildingBlock.Create");

            stepsJSON.Actions.Add(new JSONStep
            {
                Description = GetJSONDescription(step.ControlLabel, ControlTypeCheckBox),
                Locator = locator,
                ActionType = locator.BrowserAction,
                IsMultiSelectable = false,
                Value = checkboxValue
            });
        }

        /// <summary>
        /// Builds a label-tag locator for a radio option and passes the same selection strategy to
        /// both the block and the step record.
        /// </summary>
        private static void HandleRadioButton(
            Guid flowchartId,
            RsatTestCaseStep step,
            Assets assets,
            D365StepsJSON stepsJSON)
        {
            var controlName = step.ControlName ?? string.Empty;
            var title = GetTitle(step.ControlLabel, DefaultRadioTitle);
            // Unlike the checkbox value, this value is not lower-cased, because text matching
            // relies on the recorded option text.
            var radiobuttonValue = step.Value ?? string.Empty;

            var locatorStrategy = string.Format(LocatorTemplate, controlName);

            var locator = new FusionLocator
            {
                ControlName = controlName,
                Id = string.Empty,
                LocatorStrategy = locatorStrategy,
                QueryType = QueryTypeSelector,
                Type = FieldType,
                Xpath = string.Empty,
                TagName = TagNameLabel,
                BrowserAction = BrowserActionRadio
            };

            // The radio path has no grid handling, so the serialized locator never contains grid
            // data.
            var locatorAsJson = JsonConvert.SerializeObject(locator, Formatting.None);
            // Numeric or empty values select by index and anything else selects by text; the same
            // strategy is passed to the block and the record so they agree.
            var identifierType = GetIdentifierType(radiobuttonValue);

            var block = SetD365RadioBlock.Create(flowchartId, title, locatorAsJson, radiobuttonValue, assets, identifierType);
            DeveloperTraceRegistry.RecordFromStep(block.Id, step, "FusionInputHandler", "AssetsGenerator.HandleStep -> FusionInputHandler.HandleRadioButton -> SetD365RadioBlock.Create");

            stepsJSON.Actions.Add(new JSONStep
            {
                Description = GetJSONDescription(step.ControlLabel, BrowserActionRadio),
                Locator = locator,
                ActionType = locator.BrowserAction,
                IsMultiSelectable = false,
                Value = radiobuttonValue,
                OptionSelectionStrategy = identifierType
            });
        }

        /// <summary>
        /// Handles a multiline field on a textarea tag. There is no grid context, no date
        /// reformatting and no variable wiring on this path.
        /// </summary>
        private static void HandleMultiLineInput(
            Guid flowchartId,
            RsatTestCaseStep step,
            Assets assets,
            D365StepsJSON stepsJSON)
        {
            var controlName = step.ControlName ?? string.Empty;
            var title = GetTitle(step.ControlLabel, DefaultTextTitle);
            var textareaValue = step.Value ?? string.Empty;

            var locatorStrategy = string.Format(LocatorTemplate, controlName);

            var locator = new FusionLocator
            {
                ControlName = controlName,
                Id = string.Empty,
                LocatorStrategy = locatorStrategy,
                QueryType = QueryTypeSelector,
                Type = FieldType,
                Xpath = string.Empty,
                TagName = TagNameTextArea,
                BrowserAction = BrowserActionTextArea
            };

            var locatorAsJson = JsonConvert.SerializeObject(locator, Formatting.None);

            // SetD365TextBlock.Create takes assets before the value, which is a different argument
            // order from the other block factories here.
            var block = SetD365TextBlock.Create(flowchartId, title, locatorAsJson, assets, textareaValue);
            DeveloperTraceRegistry.RecordFromStep(block.Id, step, "FusionInputHandler", "AssetsGenerator.HandleStep -> FusionInputHandler.HandleMultiLineInput -> SetD365TextBlock.Create");

            stepsJSON.Actions.Add(new JSONStep
            {
                Description = step.ControlLabel ?? "",
                Locator = locator,
                ActionType = locator.BrowserAction,
                IsMultiSelectable = false,
                Value = textareaValue
            });
        }

        /// <summary>
        /// Handles plain text, date, combo box and any other unmatched control type. Grid context
        /// is resolved first, then the step ends either as a dropdown block or as a text block,
        /// optionally fed by a variable.
        /// </summary>
        private static void HandleTextInput(
            Guid flowchartId,
            RsatTestCaseStep step,
            string d365Url,
            string tempFolder,
            Assets assets,
            D365StepsJSON stepsJSON)
        {
            var controlName = step.ControlName ?? string.Empty;
            var controlLabel = step.ControlLabel;
            // This repeats GetTitle's logic: a label "Amount" gives "Set Amount", and a blank
            // label gives "Type Web Text".
            var title = !string.IsNullOrWhiteSpace(controlLabel)
                ? string.Format(TitleFormat, controlLabel)
                : DefaultTextTitle;

            var stepValue = step.Value ?? string.Empty;
            // A null context becomes empty, which fails both the exact "Grid" test and
            // ApplyExplicitGridContext's check, so no grid locator is set.
            var listContext = step.ListContext ?? string.Empty;

            // For ControlType "Date", a value of "2024-03-05" becomes "03/05/2024". Text and combo
            // box values pass through unchanged.
            var textboxValue = FormatValue(stepValue, step.ControlType);

            var locatorStrategy = string.Format(LocatorTemplate, controlName);

            var locator = new FusionLocator
            {
                ControlName = controlName,
                Id = string.Empty,
                LocatorStrategy = locatorStrategy,
                QueryType = QueryTypeSelector,
                Type = FieldType,
                Xpath = string.Empty,
                TagName = TagNameInput,
                BrowserAction = BrowserActionSetText
            };

            // Exact "Grid" context sets a slimmer grid locator keyed on the control name; other
            // contexts that only contain "Grid" fall through to ApplyExplicitGridContext.
            if (!string.IsNullOrEmpty(listContext) && listContext == "Grid")
            {
                // This grid locator sets ControlName to the field's control name, not the list
                // context, and leaves the primary key and column fields unset.
                locator.Grid = new GridLocator
                {
                    RowIndex = GridLocatorContextHelper.GetResolvedRowIndex(step),
                    Strategy = GridStrategy,
                    ControlName = controlName,
                    IsMarkActiveRow = GridLocatorContextHelper.UseMarkActiveRow(step)
                };
            }
            else
            {
                // A context such as "SalesGrid" gets the fuller grid locator; a context without
                // "Grid" leaves locator.Grid untouched.
                ApplyExplicitGridContext(step, locator);
            }


            // Combo boxes reuse the grid-aware locator but switch to the static combo action and
            // return early, so no variable block or text block is created for them.
            if (string.Equals(step.ControlType, ControlTypeComboBox, StringComparison.OrdinalIgnoreCase))
            {
                // Because this change comes after the grid setup, the combo box locator keeps any
                // grid data.
                locator.BrowserAction = BrowserActionSetComboboxStatic;
                var comboLocatorJson = JsonConvert.SerializeObject(locator, Formatting.None);
                // For an input step the combo box strategy is "Text" whenever the value is not
                // blank.
                var comboOptionSelectionMethod = GetDropdownIdentifierType(step, textboxValue);

                var comboBlock = D365DropdownBuildingBlock.Create(flowchartId, title, comboLocatorJson, textboxValue, assets, comboOptionSelectionMethod);
                DeveloperTraceRegistry.RecordFromStep(comboBlock.Id, step, "FusionInputHandler", "AssetsGenerator.HandleStep -> FusionInputHandler.HandleTextInput(combo) -> D365DropdownBuildingBlock.Create");

                stepsJSON.Actions.Add(new JSONStep
                {
                    Description = step.ControlLabel ?? "",
                    Locator = locator,
                    ActionType = locator.BrowserAction,
                    IsMultiSelectable = false,
                    Value = textboxValue,
                    OptionSelectionStrategy = comboOptionSelectionMethod
                });

                return;
            }

            // Reset explicitly, since the shared locator is only changed on the combo path, which
            // has already returned.
            locator.BrowserAction = BrowserActionSetText;
            var locatorAsJson = JsonConvert.SerializeObject(locator, Formatting.None);

            // The variable stays null unless the step asks for its value from a variable block,
            // and in that case no wire is added.
            BuildingBlock? getVariableBlock = null;
            // The get-variable block is made before the text block so that, once both exist, its
            // Result can be wired into the text block's input.
            if (step.ShouldGetValueFromVariableBlock)
            {
                // The get-variable handler receives stepsJSON too, so its own record lands in
                // Actions before the text step's record.
                getVariableBlock = FusionSetGetVariableHandler.HandleGetVariable(
                    flowchartId,
                    step,
                    assets,
                    stepsJSON);
            }


            var block = SetD365TextBlock.Create(flowchartId, title, locatorAsJson, assets, textboxValue);
            DeveloperTraceRegistry.RecordFromStep(block.Id, step, "FusionInputHandler", "AssetsGenerator.HandleStep -> FusionInputHandler.HandleTextInput -> SetD365TextBlock.Create");

            stepsJSON.Actions.Add(new JSONStep
            {
                Description = step.ControlLabel ?? "",
                Locator = locator,
                ActionType = locator.BrowserAction,
                IsMultiSelectable = false,
                Value = textboxValue
            });

            // The wire is added last because AddValueWire looks up the text block's flow
            // properties, which exist only after SetD365TextBlock.Create.
            if (getVariableBlock != null)
            {
                // The wire joins the two blocks' flow properties and adds nothing to stepsJSON.
                AddValueWire(getVariableBlock, block, assets);
            }
        }

        /// <summary>
        /// Links the variable block's "Result" output to the text block's "TokenizedText" input; if
        /// either property is missing, no connection is added.
        /// </summary>
        private static void AddValueWire(
            BuildingBlock getVariableBlock,
            BuildingBlock textBlock,
            Assets assets)
        {
            // FirstOrDefault takes the first matching property, so if a block had two "Result"
            // properties only the first would be wired.
            var resultFlowProperty = assets.FlowProperties
                .Where(a => a.ParentBuildingBlockId == getVariableBlock.Id && a.Key == "Result")
                .FirstOrDefault();

            var tokenizedTextFlowProperty = assets.FlowProperties
                .Where(a => a.ParentBuildingBlockId == textBlock.Id && a.Key == "TokenizedText")
                .FirstOrDefault();

            if (resultFlowProperty != null && tokenizedTextFlowProperty != null)
            {
                var flowPropertyConnection = new FlowPropertyConnection
                {
                    OutputFlowPropertyId = resultFlowProperty.Id,
                    InputFlowPropertyId = tokenizedTextFlowProperty.Id
                };
                // The connection stores only the two flow property ids, output first and input
                // second.
                assets.FlowPropertyConnections.Add(flowPropertyConnection);
            }
        }

        /// <summary>
        /// Normalizes date values. DateTime keeps its raw value when parsing fails; Date returns
        /// empty instead. Example: "2024-03-05" as Date gives "03/05/2024".
        /// </summary>
        private static string FormatValue(string value, string controlType)
        {
            if (string.Equals(controlType, ControlTypeDateTime, StringComparison.OrdinalIgnoreCase))
            {
                // Parsing uses the invariant culture, so "2024-03-05 14:30" gives "03/05/2024
                // 14:30:00" in the invariant default format.
                if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDateTime))
                {
                    // Invariant culture gives the same text for the same step on every host.
                    return parsedDateTime.ToString(CultureInfo.InvariantCulture);
                }
                // An unparseable DateTime value, including an empty one, is passed on exactly as
                // recorded.
                return value;
            }

            if (string.Equals(controlType, ControlTypeDate, StringComparison.OrdinalIgnoreCase))
            {
                // This overload parses with the host's current culture, so an ambiguous input such
                // as "05/03/2024" can be read as day-first or month-first depending on the host.
                if (DateTime.TryParse(value, out var parsedDate))
                {
                    // Invariant culture keeps the slashes literal whatever the host locale is.
                    return parsedDate.ToString(DateFormat, CultureInfo.InvariantCulture);
                }
                // Any unparseable or empty Date value becomes an empty string.
                return string.Empty;
            }

            // Controls that are neither Date nor DateTime, combo boxes included, keep their raw
            // value.
            return value;
        }

        private static string GetTitle(string label, string defaultTitle)
        {
            return string.IsNullOrWhiteSpace(label)
                ? defaultTitle
                : string.Format(TitleFormat, label);
        }

        /// <summary>
        /// The body is the same as GetTitle, but callers pass control type or action names, such as
        /// "RadioButton", as the fallback.
        /// </summary>
        private static string GetJSONDescription(string label, string defaultTitle)
        {
            return string.IsNullOrWhiteSpace(label)
                ? defaultTitle
                : string.Format(TitleFormat, label);
        }

        /// <summary>
        /// Example: "2" gives "Index", "" gives "Index", "Open" gives "Text".
        /// </summary>
        private static string GetIdentifierType(string value)
        {
            // int.TryParse accepts signs, so "-1" gives "Index", while "1.5" and "A1" give "Text".
            return int.TryParse(value, out _) || string.IsNullOrEmpty(value)
                ? "Index"
                : "Text";
        }

        /// <summary>
        /// Combo box input always matches by text unless the value is blank, so a numeric option
        /// label such as "10" is not taken as a position.
        /// </summary>
        private static string GetDropdownIdentifierType(RsatTestCaseStep step, string value)
        {
            // A value of only spaces, such as "   ", gives "Index", the same as an empty value.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Index";
            }

            // HandleTextInput calls this only for combo boxes, so in practice UserActionType
            // decides the result: "Input" gives "Text", and any other action falls through, where
            // "3" would give "Index".
            if (string.Equals(step.UserActionType, "Input", StringComparison.OrdinalIgnoreCase)
                && string.Equals(step.ControlType, ControlTypeComboBox, StringComparison.OrdinalIgnoreCase))
            {
                return "Text";
            }

            // This is the same numeric-or-empty rule used for radio buttons.
            return GetIdentifierType(value);
        }

        /// <summary>
        /// Only runs when ListContext contains "Grid" in any case; the column index stays unknown
        /// (-1) and the column is identified by the control label.
        /// </summary>
        private static void ApplyExplicitGridContext(RsatTestCaseStep step, FusionLocator locator)
        {
            // The check ignores case, so "grid", "LinesGrid" and "GridView" all qualify.
            if (string.IsNullOrWhiteSpace(step.ListContext) ||
                !step.ListContext.Contains("Grid", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Here ControlName holds the list context, while PrimaryKeyColumn and ColumnName both
            // hold the control label. For example, label "Quantity" in context "LinesGrid" sets
            // both column fields to "Quantity".
            locator.Grid = new GridLocator
            {
                PrimaryKey = string.Empty,
                PrimaryKeyColumn = step.ControlLabel ?? string.Empty,
                RowIndex = GridLocatorContextHelper.GetResolvedRowIndex(step),
                Strategy = GridStrategy,
                ControlName = step.ListContext,
                ColumnIndex = UnknownColumnIndex,
                ColumnName = step.ControlLabel ?? string.Empty,
                IsMarkActiveRow = GridLocatorContextHelper.UseMarkActiveRow(step)
            };
        }
    }
}
