/*
 * Converts a recorded row-selection step into flow building blocks in Assets and matching actions
 * in D365StepsJSON. HandleRowSelection picks a path from the previous step's command, the form id
 * and the description. After a popup request it either rewrites the most recent dropdown block or
 * replaces it with a combo box. After a cache index change on a multi-select grid it adds the
 * value to the most recent combo box. Otherwise it adds an index-based row selection block.
 * Earlier steps must already have created the dropdown or combo box block and the
 * SetComboBoxDynamic action, because these paths locate them with LastOrDefault and leave
 * everything unchanged when nothing is found.
 */
using Newtonsoft.Json;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers
{
    /// <summary>
    /// Holds no state of its own; each method reads and mutates only the Assets and D365StepsJSON
    /// passed to it.
    /// </summary>
    internal static class FusionGridSelectRowHandler
    {
        /// <summary>
        /// Matched case-insensitively inside the step description to choose the index-based row
        /// selection path.
        /// </summary>
        private const string DesiredRecordKeyword = "desired record";
        /// <summary>
        /// Key of the dictionary flow property whose text entity holds the "Options: ...
        /// SelectedValue: ..." string of a dropdown block.
        /// </summary>
        private const string DropdownKey = "DynamicValuesDropdown";
        private const string TitleFormat = "Select Row {0}";
        private const string DefaultTitle = "Select Row";
        /// <summary>
        /// Both row selection locators target the element whose data-dyn-controlname is "Grid",
        /// whatever the step's own control name is.
        /// </summary>
        private const string GridLocatorSelector = "[data-dyn-controlname=\"Grid\"]";
        private const string QueryType = "SELECTOR";
        private const string LocatorTypeAny = "Any";
        private const string TagNameDiv = "div";
        /// <summary>
        /// With this strategy the grid locator selects a row by its RowIndex.
        /// </summary>
        private const string GridStrategy = "index";
        private const string BrowserActionRowSelection = "RowSelection";
        private const string CommandRequestPopup = "RequestPopup";

        /// <summary>
        /// The branches are tested in order and the first match wins. A step that matches none of
        /// them, such as one with no "desired record" in its description, adds no block and no JSON
        /// action.
        /// </summary>
        internal static void HandleRowSelection(
            Guid flowchartId,
            RsatTestCaseStep step,
            string d365Url,
            string tempFolder,
            Assets assets,
            D365StepsJSON stepsJSON)
        {
            // All three previous-step fields must be non-empty, and the command must equal
            // RequestPopup exactly, with case counted.
            if (!string.IsNullOrEmpty(step.PreviousStepCommandName) && 
                !string.IsNullOrEmpty(step.PreviousStepControlName) &&
                !string.IsNullOrEmpty(step.FormId) &&
                step.PreviousStepCommandName == FusionGridSelectRowHandler.CommandRequestPopup)
            {
                // Any form id containing MultiSelectGrid in any case is converted to a combo box.
                // For example, "SysLookupMultiSelectGrid" takes this path, while a form id without
                // that text keeps its dropdown block.
                if (step.FormId.Contains("SysLookupMultiSelectGrid",     System.StringComparison.OrdinalIgnoreCase) || step.FormId.Contains("MultiSelectGrid",     System.StringComparison.OrdinalIgnoreCase))
                {
                    RemoveDropdownBlockAndCreateCombobox(assets, step, stepsJSON, flowchartId);
                    return;
                }
                AddValueToDropdownBlock(assets, step, stepsJSON);
                return;
            }
            else if (!string.IsNullOrEmpty(step.PreviousStepCommandName) && 
                !string.IsNullOrEmpty(step.PreviousStepControlName) &&
                !string.IsNullOrEmpty(step.FormId) &&
                step.PreviousStepCommandName == "ChangeSelectedIndexInCache" && step.FormId.Contains("MultiSelectGrid"))
            {
                AddValuesToCombobox(assets, step, stepsJSON);
                return;
            }
            else if (!string.IsNullOrWhiteSpace(step.Description) && step.Description.Contains(DesiredRecordKeyword, StringComparison.OrdinalIgnoreCase))
            {
                // For example, a label of "Customer" gives "Select Row Customer", and a blank
                // label gives "Select Row".
                string title = !string.IsNullOrWhiteSpace(step.ControlLabel)
                    ? string.Format(TitleFormat, step.ControlLabel)
                    : DefaultTitle;

                // A null value becomes empty, which the grid locator then treats as row 0.
                string rowValue = step.Value ?? string.Empty;

                // Convert.ToInt16 turns a value of "3" into row 3. A non-numeric value throws
                // FormatException, and a number above 32767 throws OverflowException.
                var locator = new FusionLocator
                {
                    ControlName = step.ControlName ?? string.Empty,
                    Id = string.Empty,
                    LocatorStrategy = GridLocatorSelector,
                    QueryType = QueryType,
                    Type = LocatorTypeAny,
                    Xpath = string.Empty,
                    TagName = TagNameDiv,
                    Grid = new GridLocator
                    {
                        RowIndex = Convert.ToInt16(string.IsNullOrEmpty(rowValue) ? "0" : rowValue),
                        Strategy = GridStrategy,
                        ControlName = step.ControlName ?? string.Empty
                    },
                    BrowserAction = BrowserActionRowSelection
                };

                // The serialized locator goes into the block, and the same locator object is also
                // stored on the JSON action below.
                string locatorJson = JsonConvert.SerializeObject(locator);
                var d365SetRowSelectBlock = SetD365SelectRowBlock.Create(
                    flowchartId,
                    title,
                    locatorJson,
                    assets,
                    rowValue);
                DeveloperTraceRegistry.RecordFromStep(
                    d365SetRowSelectBlock.Id,
                    step,
                    nameof(FusionGridSelectRowHandler),
                    "AssetsGenerator.HandleStep -> case \"ChangeSelectedIndexInCache\" -> FusionGridSelectRowHandler.HandleRowSelection -> SetD365SelectRowBlock.Create");

                // The JSON action mirrors the block, with action type RowSelection and the raw row
                // value.
                stepsJSON.Actions.Add(
                    new JSONStep()
                    {
                        Description = step.ControlLabel ?? "",
                        Locator = locator,
                        ActionType = locator.BrowserAction,
                        Value = rowValue
                    });

            }
        }

        /// <summary>
        /// Selects a row by primary key. The column name comes from the description of the last
        /// action already in d365Json, read before the new action is appended. Actions therefore
        /// must not be empty, or the Count - 1 index fails. The block title is always "Select Row".
        /// </summary>
        internal static void AddRowSelectionBlock(RsatTestCaseStep step, Guid flowId, Assets assets, D365StepsJSON d365Json, string value)
        {
            var locator = new FusionLocator
            {
                ControlName = step.ControlName ?? string.Empty,
                Id = string.Empty,
                LocatorStrategy = GridLocatorSelector,
                QueryType = QueryType,
                Type = LocatorTypeAny,
                Xpath = string.Empty,
                TagName = TagNameDiv,
                Grid = new GridLocator
                {
                    ColumnName = d365Json.Actions[d365Json.Actions.Count - 1].Description,
                    Strategy = "primaryKey",
                    ControlName = "Grid"
                },
                BrowserAction = BrowserActionRowSelection
            };

            string locatorJson = JsonConvert.SerializeObject(locator);
            var d365SetRowSelectBlock = SetD365SelectRowBlock.Create(
                flowId,
                DefaultTitle,
                locatorJson,
                assets,
                value);
            DeveloperTraceRegistry.RecordFromStep(
                d365SetRowSelectBlock.Id,
                step,
                nameof(FusionGridSelectRowHandler),
                "AssetsGenerator.HandleStep -> case \"OpenGridView\" -> FusionGridSelectRowHandler.AddRowSelectionBlock -> SetD365SelectRowBlock.Create");

            d365Json.Actions.Add(
                new JSONStep()
                {
                    Description = step.ControlLabel ?? "",
                    Locator = locator,
                    ActionType = locator.BrowserAction,
                    Value = value
                });
        }

        /// <summary>
        /// Works on the most recently added SetD365Dropdown block. A non-numeric preferred value
        /// switches the block to Text mode and stops. A block already in Text mode with a numeric
        /// step value only updates the JSON. Otherwise a non-numeric step value goes into the
        /// options dictionary and a numeric one into the Index text. For example, PreviousStepValue
        /// "Open" with Value "2" promotes the block to Text with "Open".
        /// </summary>
        private static void AddValueToDropdownBlock(Assets assets, RsatTestCaseStep step, D365StepsJSON stepsJSON)
        {
            // This stays null when no dropdown block exists, so the JSON strategy then falls back
            // to IdentifierType of the value.
            string? dropdownInputType = null;
            var preferredDropdownValue = GetPreferredDropdownValue(step);
            var dropdownBlock = assets.BuildingBlocks.LastOrDefault(b => b.Type == BuildingBlockType.SetD365Dropdown);

            if (dropdownBlock != null)
            {
                dropdownInputType = GetDropdownIdentifierType(assets, dropdownBlock.Id);

                // GetPreferredDropdownValue can return a numeric PreviousStepValue such as "5".
                // That value skips this branch and continues to the checks below.
                if (!string.IsNullOrWhiteSpace(preferredDropdownValue) &&
                    !int.TryParse(preferredDropdownValue, out _))
                {
                    PromoteDropdownToText(assets, dropdownBlock.Id, preferredDropdownValue);
                    UpdateDropdownJsonAction(stepsJSON, preferredDropdownValue, "Text");
                    return;
                }

                if (string.Equals(dropdownInputType, "Text", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(step.Value, out _))
                {
                    UpdateDropdownJsonAction(stepsJSON, preferredDropdownValue ?? step.Value ?? string.Empty, dropdownInputType ?? "Text");
                    return;
                }

                // A null or empty step value also fails TryParse and takes this dictionary path.
                // It interpolates as empty text in the options string.
                if (!int.TryParse(step.Value, out _))
                {
                    var flowProp = assets.FlowProperties
                        .FirstOrDefault(x => x.ParentBuildingBlockId == dropdownBlock.Id && x.Type == FlowPropertyType.Dictionary && x.Key == DropdownKey);
                    if (flowProp != null)
                    {
                        var ltext = assets.LTextEntities.FirstOrDefault(x => x.Id == flowProp.ValueId);
                        if (ltext != null)
                            ltext.Value = $"Options: {step.Value}: {step.Value} SelectedValue: {step.Value}";
                            
                    }
                }
                else
                {
                    

                    // A numeric value, such as "2", is written into the tokenized text that hangs
                    // under the block's "Index" text block.
                    var flowProp = assets.FlowProperties.FirstOrDefault(x => x.ParentBuildingBlockId == dropdownBlock.Id && x.Type == FlowPropertyType.TypeTextBlock && 
                     x.Key == "Index");

                    if (flowProp != null)
                    {
                        var tokenizedProp = assets.FlowProperties.FirstOrDefault(x => x.ParentFlowPropertyId == flowProp.Id && x.Type == FlowPropertyType.TokenizedText);
                        if (tokenizedProp != null)
                        {
                            var ltext = assets.LTextEntities.FirstOrDefault(x => x.Id == tokenizedProp.ValueId);
                            if (ltext != null)
                                ltext.Value = step.Value ?? "";
                        }
                    }
                }
            }

            // This runs even when no dropdown block was found, so the last SetComboBoxDynamic
            // action still gets the value.
            string dropdownJsonValue = preferredDropdownValue ?? step.Value ?? string.Empty;
            UpdateDropdownJsonAction(stepsJSON, dropdownJsonValue, dropdownInputType ?? IdentifierType(dropdownJsonValue));
        }
        private static void RemoveDropdownBlockAndCreateCombobox(
            Assets assets,
            RsatTestCaseStep step,
            D365StepsJSON stepsJSON,
            Guid flowchartId)
        {
            // Remove the last SetD365Dropdown block if it exists
            var dropdownBlock = assets.BuildingBlocks.LastOrDefault(b => b.Type == BuildingBlockType.SetD365Dropdown);
            // Starts as the previous control name and is replaced by the dropdown block's title
            // when a block is found.
            var comboBoxTitle = step.PreviousStepControlName;
            if (dropdownBlock != null)
            {
                // The first header, dictionary and text properties of the block are removed,
                // together with the text entities behind the last two, then whatever properties
                // of the block are left (the other dictionary, the index and its tokenized text).
                comboBoxTitle = dropdownBlock.Title; 
                // Remove related FlowProperty and LTextEntity
                var titleProp = assets.FlowProperties.FirstOrDefault(x => x.ParentBuildingBlockId == dropdownBlock.Id && x.Type == FlowPropertyType.Header);
                var flowProp = assets.FlowProperties.FirstOrDefault(x => x.ParentBuildingBlockId == dropdownBlock.Id && x.Type == FlowPropertyType.Dictionary);
                var locatorProp = assets.FlowProperties.FirstOrDefault(x => x.ParentBuildingBlockId == dropdownBlock.Id && x.Type == FlowPropertyType.Text);
                if (titleProp != null)
                {
                    assets.FlowProperties.Remove(titleProp);
                }
                if (flowProp != null)
                {
                    var ltext = assets.LTextEntities.FirstOrDefault(x => x.Id == flowProp.ValueId);
                    assets.LTextEntities.Remove(ltext);
                    assets.FlowProperties.Remove(flowProp);
                }
                if (locatorProp != null)
                {
                    var ltext = assets.LTextEntities.FirstOrDefault(x => x.Id == locatorProp.ValueId);
                    assets.LTextEntities.Remove(ltext);
                    assets.FlowProperties.Remove(locatorProp);
                }
                // The ToList snapshot is needed because FlowProperties is modified inside the
                // loop. Enumerating the lazy query directly while removing items would break the
                // enumeration.
                foreach (var leftoverProp in assets.FlowProperties.Where(x => x.ParentBuildingBlockId == dropdownBlock.Id).ToList())
                {
                    assets.LTextEntities.RemoveAll(x => x.Id == leftoverProp.ValueId);
                    assets.FlowProperties.Remove(leftoverProp);
                }
                // The block itself is removed only after every property that pointed at it.
                assets.BuildingBlocks.Remove(dropdownBlock);
            }

            // Create locator for combobox
            var locator = new FusionLocator
            {
                ControlName = step.PreviousStepControlName,
                Id = string.Empty,
                LocatorStrategy = $"[data-dyn-controlname=\"{step.PreviousStepControlName}\"]",
                QueryType = "SELECTOR",
                Type = "Field",
                Xpath = string.Empty,
                TagName = "Input",
                BrowserAction = "SetComboBoxDynamic"
            };

            // A grid context is added only when the row index is positive and the previous list
            // context is exactly "Grid". Otherwise the locator targets the previous step's control
            // directly.
            if (step.GridActionRowIndex > 0 && step.PreviousStepListContext == "Grid")
            {
                locator.Grid = new GridLocator()
                {
                    RowIndex = step.GridActionRowIndex,
                    Strategy = "index",
                    ControlName = step.ControlName ?? string.Empty
                };
            }

            string locatorJson = JsonConvert.SerializeObject(locator);

            // The mode is derived from the raw value, so a null value is treated as "" and becomes
            // "Index".
            var inputType = IdentifierType(step.Value ?? string.Empty);
            // Create the combo box building block
            Objects.BuildingBlocks.FusionBlocks.D365ComboBoxBuildingBlock.Create(
                flowchartId,
                comboBoxTitle ?? step.PreviousStepControlName,
                locatorJson,
                step.Value ?? "",
                assets,
                inputType);

            // Update the JSON action to reflect the change
            var jsonAction = stepsJSON.Actions.LastOrDefault(a => a.ActionType == "SetComboBoxDynamic");
            // The latest SetComboBoxDynamic action is updated in place; no new action is added.
            // For example, "Blue" sets the strategy to Text and adds "Blue" to Options, while "4"
            // sets it to Index and leaves Options unchanged.
            if (jsonAction != null)
            {
                jsonAction.Value = step.Value ?? string.Empty;
                jsonAction.OptionSelectionStrategy = inputType;
                if (inputType == "Text")
                {
                    jsonAction.Options.Add(step.Value ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Accumulates multi-select values on the most recent SetD365ComboBox block. Text values
        /// join the SelectedValue list inside the ComboBox property text. Index values are appended
        /// with ";" to the tokenized Index text, so "1" followed by "3" gives "1;3".
        /// </summary>
        private static void AddValuesToCombobox(Assets assets, RsatTestCaseStep step, D365StepsJSON stepsJSON)
        {
            var value = step.Value ?? string.Empty;
            var inputType = IdentifierType(value);

            var dropdownBlock = assets.BuildingBlocks.LastOrDefault(b => b.Type == BuildingBlockType.SetD365ComboBox);
            
            if (dropdownBlock != null)
            {
                if (inputType == "Text")
                {
                    var flowProp = assets.FlowProperties.FirstOrDefault(x => x.ParentBuildingBlockId == dropdownBlock.Id && x.Type == FlowPropertyType.ComboBox);
                    if (flowProp != null)
                    {
                        var ltext = assets.LTextEntities.FirstOrDefault(x => x.Id == flowProp.ValueId);
                        // AddToSelectedOnly joins lines with Environment.NewLine. Replacing "\r\n"
                        // stores the text with "\n" line breaks on every platform.
                        if (ltext != null)
                            ltext.Value = AddToSelectedOnly(ltext.Value ?? "", value).Replace("\r\n", "\n");
                    }
                }
                else
                {
                    var flowProp = assets.FlowProperties.FirstOrDefault(x => x.ParentBuildingBlockId == dropdownBlock.Id && x.Type == FlowPropertyType.TypeTextBlock &&
                    x.Key == "Index");
                    if (flowProp != null)
                    {
                        var tokenizedProp = assets.FlowProperties.FirstOrDefault(x => x.ParentFlowPropertyId == flowProp.Id && x.Type == FlowPropertyType.TokenizedText);
                        if (tokenizedProp != null)
                        {
                            var ltext = assets.LTextEntities.FirstOrDefault(x => x.Id == tokenizedProp.ValueId);
                            // Index values are appended without a duplicate check, unlike the JSON
                            // value below.
                            if (ltext != null)
                                ltext.Value = AddIndexValueCombobox(ltext.Value, value);
                        }
                    }
                }
            }

            // Update the JSON action to reflect the change
            var jsonAction = stepsJSON.Actions.LastOrDefault(a => a.ActionType == "SetComboBoxDynamic");
            // The action is flagged multi-selectable, and its value is a ";" list. For example,
            // "A" then "B" gives "A;B", and a second "B" leaves it unchanged.
            if (jsonAction != null)
            {
                jsonAction.IsMultiSelectable = true;
                if (string.IsNullOrWhiteSpace(jsonAction.Value))
                {
                    jsonAction.Value = value;
                }
                else if (!jsonAction.Value.Split(';').Contains(step.Value))
                {
                    jsonAction.Value = jsonAction.Value + ";" + step.Value;
                }

                // Only Text mode records options, and each value is added once.
                if (inputType == "Text" && !jsonAction.Options.Contains(value))
                {
                    jsonAction.Options.Add(value);
                }
            }
        }

        /// <summary>
        /// Returns "Index" for anything int.TryParse accepts, such as "12", "-3" or " 7 ", and also
        /// for "". It returns "Text" for "Red", for whitespace only, and for numbers beyond int
        /// range such as "99999999999".
        /// </summary>
        private static string IdentifierType(string value)
        {
            return int.TryParse(value, out _) || value == string.Empty ? "Index" : "Text";
        }

        /// <summary>
        /// Reads the text entity behind the block's "D365OptionSetValueBy" property, matched by key
        /// only and not by type. Returns null if the property, its value id or its text entity is
        /// missing.
        /// </summary>
        private static string? GetDropdownIdentifierType(Assets assets, Guid blockId)
        {
            var identifierProp = assets.FlowProperties
                .FirstOrDefault(x => x.ParentBuildingBlockId == blockId &&
                    x.Key == "D365OptionSetValueBy");

            if (identifierProp?.ValueId == null)
                return null;

            return assets.LTextEntities
                .FirstOrDefault(x => x.Id == identifierProp.ValueId)
                ?.Value;
        }

        /// <summary>
        /// Does nothing when no SetComboBoxDynamic action exists. Otherwise the action's value is
        /// replaced whether or not it was empty. A blank value in Text mode is never added to
        /// Options, and a value already listed is not added twice.
        /// </summary>
        private static void UpdateDropdownJsonAction(D365StepsJSON stepsJSON, string value, string identifierType)
        {
            var jsonAction = stepsJSON.Actions.LastOrDefault(a => a.ActionType == "SetComboBoxDynamic");
            if (jsonAction == null)
                return;

            if (string.IsNullOrEmpty(jsonAction.Value))
            {
                jsonAction.Value = value;
            }
            else
            {
                jsonAction.Value = value;
            }

            jsonAction.OptionSelectionStrategy = identifierType;

            if (string.Equals(identifierType, "Text", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(value) &&
                !jsonAction.Options.Contains(value))
            {
                jsonAction.Options.Add(value);
            }
        }

        /// <summary>
        /// PreviousStepValue wins whenever it is not blank, even if it is numeric. Failing that, a
        /// non-blank, non-numeric step value is used. For example, blank PreviousStepValue with
        /// Value "Red" gives "Red", and with Value "2" gives null.
        /// </summary>
        private static string? GetPreferredDropdownValue(RsatTestCaseStep step)
        {
            if (!string.IsNullOrWhiteSpace(step.PreviousStepValue))
                return step.PreviousStepValue;

            if (!string.IsNullOrWhiteSpace(step.Value) && !int.TryParse(step.Value, out _))
                return step.Value;

            return null;
        }

        /// <summary>
        /// Marks the block's value-by setting as "Text". If the block already has an options
        /// dictionary, only that text is rewritten. Otherwise the Index block and its tokenized
        /// child are removed together with its text, and a new options dictionary and text entity
        /// are added.
        /// </summary>
        private static void PromoteDropdownToText(Assets assets, Guid blockId, string value)
        {
            var identifierValueId = assets.FlowProperties
                .FirstOrDefault(x => x.ParentBuildingBlockId == blockId &&
                    x.Key == "D365OptionSetValueBy")
                ?.ValueId;

            if (identifierValueId != null)
            {
                var identifierText = assets.LTextEntities.FirstOrDefault(x => x.Id == identifierValueId.Value);
                if (identifierText != null)
                    identifierText.Value = "Text";
            }

            var existingOptionProp = assets.FlowProperties
                .FirstOrDefault(x => x.ParentBuildingBlockId == blockId &&
                    x.Type == FlowPropertyType.Dictionary &&
                    x.Key == DropdownKey);

            if (existingOptionProp != null)
            {
                if (existingOptionProp.ValueId != null)
                {
                    var existingValueId = existingOptionProp.ValueId.Value;
                    var existingText = assets.LTextEntities.FirstOrDefault(x => x.Id == existingValueId);
                    if (existingText != null)
                        existingText.Value = $"Options: {value}: {value} SelectedValue: {value}";
                }

                // An existing dictionary means the block already has its Text shape, so the Index
                // property, if any, is left in place.
                return;
            }

            var indexProp = assets.FlowProperties
                .FirstOrDefault(x => x.ParentBuildingBlockId == blockId &&
                    x.Type == FlowPropertyType.TypeTextBlock &&
                    x.Key == "Index");

            if (indexProp != null)
            {
                var tokenizedProp = assets.FlowProperties
                    .FirstOrDefault(x => x.ParentFlowPropertyId == indexProp.Id &&
                        x.Type == FlowPropertyType.TokenizedText);

                if (tokenizedProp?.ValueId != null)
                {
                    var tokenizedValueId = tokenizedProp.ValueId.Value;
                    var tokenizedText = assets.LTextEntities.FirstOrDefault(x => x.Id == tokenizedValueId);
                    if (tokenizedText != null)
                        assets.LTextEntities.Remove(tokenizedText);

                    assets.FlowProperties.Remove(tokenizedProp);
                }

                assets.FlowProperties.Remove(indexProp);
            }

            // The same new id links the flow property's ValueId to the text entity created below.
            var valueId = Guid.NewGuid();
            assets.FlowProperties.Add(new FlowProperty
            {
                ParentBuildingBlockId = blockId,
                ParentFlowPropertyId = null,
                Type = FlowPropertyType.Dictionary,
                Key = DropdownKey,
                Title = string.Empty,
                SortOrder = "1",
                ValueId = valueId,
                LType = "LText",
                Value = "LeapTest.Entities.LValues.LTextEntity",
                ConnectedTo = string.Empty
            });

            assets.LTextEntities.Add(new LTextEntity
            {
                Id = valueId,
                Value = $"Options: {value}: {value} SelectedValue: {value}"
            });
        }

        /// <summary>
        /// Parses text of the form "Options: &lt;lines&gt; SelectedValue: &lt;a;b&gt;" and returns
        /// it unchanged if either marker is missing. The Substring length assumes "Options:" comes
        /// before "SelectedValue:". For example, "Options: A\nB\nSelectedValue: A" with "B" gives
        /// the same options and "SelectedValue: A;B".
        /// </summary>
        private static string AddToSelectedOnly(string current, string newSelectedValue)
        {
            var optionsIndex = current.IndexOf("Options:", StringComparison.OrdinalIgnoreCase);
            var selectedIndex = current.IndexOf("SelectedValue:", StringComparison.OrdinalIgnoreCase);

            if (optionsIndex == -1 || selectedIndex == -1)
                return current;

            // Extract options block
            var optionsText = current
                .Substring(optionsIndex + "Options:".Length,
                        selectedIndex - optionsIndex - "Options:".Length)
                .Trim();

            // Extract selected values
            var selectedText = current
                .Substring(selectedIndex + "SelectedValue:".Length)
                .Trim();

            // Split options into non-empty lines
            var optionLines = optionsText
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            // Split & normalize selected values (for membership check only)
            var selectedList = selectedText
                .Split([';'], StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim())
                .ToList();

            // Only update if missing
            if (!selectedList.Contains(newSelectedValue))
                selectedList.Add(newSelectedValue);

            // Rebuilt with Environment.NewLine. Selected entries come out trimmed and without
            // empty items, while option lines keep their inner spacing.
            return
                $"Options: {string.Join(Environment.NewLine, optionLines)}{Environment.NewLine}" +
                $"SelectedValue: {string.Join(";", selectedList)}";
        }

        /// <summary>
        /// Blank current text is replaced by the new value; otherwise the value is appended after
        /// ";" with no duplicate check. For example, "2" then "5" gives "2;5".
        /// </summary>
        private static string AddIndexValueCombobox(string current, string newSelectedValue)
        {
            if (string.IsNullOrWhiteSpace(current))
                return newSelectedValue;

            return current + ";" + newSelectedValue;
        }
    }
}
