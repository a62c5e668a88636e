/*
 * Writes a reviewer's edits from a BlockReviewItem back into the migration assets held in
 * Result.Assets, and holds the reset and login-propagation helpers used around that.
 * ApplyEditsToBlock compares each edited field with its Original snapshot and routes changed
 * values to UpdateBlockTextValue, UpdateDropdownBlockValue, UpdateBlockBooleanValue or a rebuilt
 * locator JSON. It then copies the edited values into the snapshot, so repeating the call writes
 * nothing. Text values live in LTextEntities and boolean values in LBooleanEntities, both keyed by
 * a flow property's ValueId. That id sits on the property itself, on a child property, or on a
 * TokenizedText child for TypeTextBlock properties. Login fields are reshaped by
 * EnsureLoginFieldShape before they are written.
 */
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Services;
using System.Security.Cryptography;
using System.Web;
using Newtonsoft.Json;


namespace RSATMigrationFusion.Studio.Services;

public sealed partial class MigrationWorkbenchService
{
    /// <summary>
    /// Applies one review item to its building block. When there are no assets or no block with the
    /// item's id, only the delete flag is marked as persisted; every other edit keeps differing
    /// from its snapshot and stays pending.
    /// </summary>
    private void ApplyEditsToBlock(BlockReviewItem reviewBlock)
    {
        // Deletion is not written to the assets here; only the snapshot is settled, at the early
        // returns or at the end.
        var shouldPersistDeleteState = reviewBlock.IsDeleted != reviewBlock.OriginalIsDeleted;
        if (Result?.Assets == null)
        {
            if (shouldPersistDeleteState)
            {
                reviewBlock.OriginalIsDeleted = reviewBlock.IsDeleted;
            }
            return;
        }

        // Matched by id with FirstOrDefault, so if ids repeat, the first block in the list
        // receives the edits.
        var block = Result.Assets.BuildingBlocks.FirstOrDefault(b => b.Id == reviewBlock.BuildingBlockId);
        if (block == null)
        {
            if (shouldPersistDeleteState)
            {
                reviewBlock.OriginalIsDeleted = reviewBlock.IsDeleted;
            }
            return;
        }

        // 1. Update Building Block properties
        bool titleChanged = !string.Equals(reviewBlock.Title, reviewBlock.OriginalTitle, StringComparison.Ordinal);
        if (titleChanged)
        {
            // The title lives on the block itself, while the fields below are flow properties
            // reached through UpdateBlockTextValue.
            block.Title = reviewBlock.Title;
        }

        bool variableNameChanged = !string.Equals(reviewBlock.VariableName, reviewBlock.OriginalVariableName, StringComparison.Ordinal);
        if (variableNameChanged)
        {
            // If the block has no "Name" property, UpdateBlockTextValue does nothing, yet the
            // snapshot below is still updated, so the edit counts as persisted.
            UpdateBlockTextValue(block, "Name", reviewBlock.VariableName);
        }

        // 2. Update Flow Properties (TextValue)
        bool dropdownIdentifierTypeChanged = !string.Equals(reviewBlock.DropdownIdentifierType, reviewBlock.OriginalDropdownIdentifierType, StringComparison.Ordinal);
        if (dropdownIdentifierTypeChanged)
        {
            UpdateBlockTextValue(block, "D365OptionSetValueBy", reviewBlock.DropdownIdentifierType);
        }

        bool dropdownValueChanged = !string.Equals(reviewBlock.DropdownValue, reviewBlock.OriginalDropdownValue, StringComparison.Ordinal);
        if (dropdownValueChanged)
        {
            // Uses the current identifier type, which is written just above when it changed too,
            // so "Index" routes the value to the "Index" property and any other type to a dropdown
            // token.
            UpdateDropdownBlockValue(block, reviewBlock.DropdownValue, reviewBlock.DropdownIdentifierType);
        }

        bool textValueChanged = !string.Equals(reviewBlock.TextValue, reviewBlock.OriginalTextValue, StringComparison.Ordinal);
        if (textValueChanged)
        {
            UpdateBlockTextValue(block, "Text", reviewBlock.TextValue);
        }

        bool urlValueChanged = !string.Equals(reviewBlock.UrlValue, reviewBlock.OriginalUrlValue, StringComparison.Ordinal);
        if (urlValueChanged)
        {
            UpdateBlockTextValue(block, "Url", reviewBlock.UrlValue);
        }

        bool browserValueChanged = !string.Equals(reviewBlock.BrowserValue, reviewBlock.OriginalBrowserValue, StringComparison.Ordinal);
        if (browserValueChanged)
        {
            UpdateBlockTextValue(block, "StartAction", reviewBlock.BrowserValue);
        }

        bool usernameValueChanged = !string.Equals(reviewBlock.UsernameValue, reviewBlock.OriginalUsernameValue, StringComparison.Ordinal);
        if (usernameValueChanged)
        {
            // Login fields may be stored under an alias or as a TypeTextBlock with a TokenizedText
            // child; they are reshaped to a plain text "UserName" first so the write below finds
            // the canonical key.
            EnsureLoginFieldShape(block, "UserName", "Username");
            UpdateBlockTextValue(block, "UserName", reviewBlock.UsernameValue);
        }

        bool passwordValueChanged = !string.Equals(reviewBlock.PasswordValue, reviewBlock.OriginalPasswordValue, StringComparison.Ordinal);
        if (passwordValueChanged)
        {
            EnsureLoginFieldShape(block, "Password");
            UpdateBlockTextValue(block, "Password", reviewBlock.PasswordValue);
        }

        bool booleanValueChanged = !string.Equals(reviewBlock.BooleanValue, reviewBlock.OriginalBooleanValue, StringComparison.Ordinal);
        if (booleanValueChanged)
        {
            // Writes to the first of the block's boolean keys that has a value id; see
            // UpdateBlockBooleanValue.
            UpdateBlockBooleanValue(block, reviewBlock.BooleanValue);
        }

        bool panelStateValueChanged = !string.Equals(reviewBlock.PanelStateValue, reviewBlock.OriginalPanelStateValue, StringComparison.Ordinal);
        if (panelStateValueChanged)
        {
            UpdateBlockTextValue(block, "SetPanelState", reviewBlock.PanelStateValue);
        }

        // 3. Update Locators
        bool controlNameChanged = !string.Equals(reviewBlock.ControlName, reviewBlock.OriginalControlName, StringComparison.Ordinal);
        bool strategyChanged = !string.Equals(reviewBlock.LocatorStrategy, reviewBlock.OriginalLocatorStrategy, StringComparison.Ordinal);
        bool useGridLocatorChanged = reviewBlock.UseGridLocator != reviewBlock.OriginalUseGridLocator;
        bool gridControlNameChanged = !string.Equals(reviewBlock.GridControlName, reviewBlock.OriginalGridControlName, StringComparison.Ordinal);
        bool gridColumnNameChanged = !string.Equals(reviewBlock.GridColumnName, reviewBlock.OriginalGridColumnName, StringComparison.Ordinal);
        bool gridColumnIndexChanged = !string.Equals(reviewBlock.GridColumnIndexValue, reviewBlock.OriginalGridColumnIndexValue, StringComparison.Ordinal);
        bool gridPrimaryKeyColumnChanged = !string.Equals(reviewBlock.GridPrimaryKeyColumn, reviewBlock.OriginalGridPrimaryKeyColumn, StringComparison.Ordinal);
        bool gridRowModeChanged = !string.Equals(reviewBlock.GridRowMode, reviewBlock.OriginalGridRowMode, StringComparison.Ordinal);
        bool gridRowIndexChanged = !string.Equals(reviewBlock.GridRowIndexValue, reviewBlock.OriginalGridRowIndexValue, StringComparison.Ordinal);
        bool rowSelectionModeChanged = !string.Equals(reviewBlock.RowSelectionMode, reviewBlock.OriginalRowSelectionMode, StringComparison.Ordinal);
        bool rowIndexChanged = !string.Equals(reviewBlock.RowIndexValue, reviewBlock.OriginalRowIndexValue, StringComparison.Ordinal);
        bool menuSelectorChanged = !string.Equals(reviewBlock.MenuSelector, reviewBlock.OriginalMenuSelector, StringComparison.Ordinal);
        bool displayOrderChanged = reviewBlock.DisplayOrder != reviewBlock.OriginalDisplayOrder;

        // The display order is not part of this test; a change to it only updates its snapshot
        // below.
        if (controlNameChanged || strategyChanged || useGridLocatorChanged || gridControlNameChanged ||
            gridColumnNameChanged || gridColumnIndexChanged || gridPrimaryKeyColumnChanged || gridRowModeChanged ||
            gridRowIndexChanged || rowSelectionModeChanged || rowIndexChanged || menuSelectorChanged)
        {
            // Without stored locator JSON no locator is written, but the locator snapshots below
            // are still updated.
            if (!string.IsNullOrWhiteSpace(reviewBlock.LocatorJson))
            {
                FusionLocator? locator;
                try
                {
                    // Invalid JSON, or JSON that deserializes to null, starts from an empty
                    // locator, so fields not set below are lost from the rewritten JSON.
                    locator = JsonConvert.DeserializeObject<FusionLocator>(reviewBlock.LocatorJson!);
                    if (locator == null) locator = new FusionLocator();
                }
                catch { locator = new FusionLocator(); }

                if (controlNameChanged) locator.ControlName = reviewBlock.ControlName;
                if (strategyChanged) locator.LocatorStrategy = reviewBlock.LocatorStrategy;

                if (menuSelectorChanged) locator.Xpath = reviewBlock.MenuSelector;

                // Compares the block's enum name case-insensitively with SetD365SelectRow.
                var isSelectRowBlock = string.Equals(block.Type.ToString(), nameof(BuildingBlockType.SetD365SelectRow), StringComparison.OrdinalIgnoreCase);
                // Select-row blocks take their own row mode and index when set. Example:
                // RowSelectionMode "index" with RowIndexValue "3" gives rowIndex "3". Other
                // blocks, or a blank select-row mode, fall back to GridRowMode and
                // GridRowIndexValue.
                var rowSelectionMode = isSelectRowBlock && !string.IsNullOrWhiteSpace(reviewBlock.RowSelectionMode)
                    ? reviewBlock.RowSelectionMode
                    : reviewBlock.GridRowMode;
                var rowIndex = isSelectRowBlock && string.Equals(rowSelectionMode, "index", StringComparison.OrdinalIgnoreCase)
                    ? reviewBlock.RowIndexValue
                    : reviewBlock.GridRowIndexValue;

                // While the grid box is ticked, every grid field is rewritten from the review item
                // on any locator change, even if only the control name was edited.
                if (reviewBlock.UseGridLocator)
                {
                    locator.Grid ??= new GridLocator();
                    locator.Grid.ControlName = reviewBlock.GridControlName;
                    locator.Grid.ColumnName = NullIfWhiteSpace(reviewBlock.GridColumnName);
                    locator.Grid.PrimaryKeyColumn = NullIfWhiteSpace(reviewBlock.GridPrimaryKeyColumn);
                    // Select-row blocks keep a blank primary key as null; other blocks turn a
                    // missing key into an empty string.
                    locator.Grid.PrimaryKey = isSelectRowBlock
                        ? NullIfWhiteSpace(locator.Grid.PrimaryKey)
                        : locator.Grid.PrimaryKey ?? string.Empty;
                    locator.Grid.Strategy = "index";
                    // An unparseable column index keeps the locator's previous value.
                    locator.Grid.ColumnIndex = int.TryParse(reviewBlock.GridColumnIndexValue, out var columnIndex)
                        ? columnIndex
                        : locator.Grid.ColumnIndex;
                    // Any mode other than "index" (case-insensitive), null included, marks the
                    // active row. Example: "activeRow" gives RowIndex -1; "index" with "2" gives
                    // 2; "index" with "abc" keeps the previous index.
                    locator.Grid.IsMarkActiveRow = !string.Equals(rowSelectionMode, "index", StringComparison.OrdinalIgnoreCase);
                    locator.Grid.RowIndex = locator.Grid.IsMarkActiveRow
                        ? -1
                        : int.TryParse(rowIndex, out var parsedRowIndex) ? parsedRowIndex : locator.Grid.RowIndex;
                }
                else if (useGridLocatorChanged)
                {
                    // Unticking the grid box removes the grid part of the locator, but only on the
                    // edit that unticks it.
                    locator.Grid = null;
                }

                // The switch is case-sensitive, so a mode such as "Index" matches neither case and
                // only ensures a grid exists.
                if (rowSelectionModeChanged)
                {
                    locator.Grid ??= new GridLocator();
                    switch (reviewBlock.RowSelectionMode)
                    {
                        case "activeRow":
                            locator.Grid.Strategy = "index";
                            locator.Grid.IsMarkActiveRow = true;
                            locator.Grid.RowIndex = -1;
                            // Clears the index fields and mirrors the mode onto the grid row
                            // fields, so the review item matches the written locator.
                            reviewBlock.RowIndexValue = string.Empty;
                            reviewBlock.GridRowMode = "activeRow";
                            reviewBlock.GridRowIndexValue = string.Empty;
                            UpdateBlockTextValue(block, "D365SelectRowTypeValuesDropdown", "Row index");
                            UpdateBlockTextValue(block, "RowIndex", string.Empty);
                            break;

                        case "index":
                            locator.Grid.Strategy = "index";
                            locator.Grid.IsMarkActiveRow = false;
                            // An unparseable row index leaves the grid's existing row index in
                            // place.
                            if (int.TryParse(reviewBlock.RowIndexValue, out var parsedRowIndex))
                            {
                                locator.Grid.RowIndex = parsedRowIndex;
                            }

                            // Mirrors the select-row values onto the grid row fields; their
                            // snapshots are committed further down for select-row blocks.
                            reviewBlock.GridRowMode = "index";
                            reviewBlock.GridRowIndexValue = reviewBlock.RowIndexValue;
                            UpdateBlockTextValue(block, "D365SelectRowTypeValuesDropdown", "Row index");
                            break;
                    }
                }
                else if (rowIndexChanged && string.Equals(reviewBlock.RowSelectionMode, "index", StringComparison.OrdinalIgnoreCase))
                {
                    // A select-row block without a grid (none stored, or the grid unticked in this
                    // same edit and dropped above) reaches this path too, so one is created.
                    locator.Grid ??= new GridLocator();
                    locator.Grid.Strategy = "index";
                    locator.Grid.IsMarkActiveRow = false;
                    if (int.TryParse(reviewBlock.RowIndexValue, out var parsedRowIndex))
                    {
                        locator.Grid.RowIndex = parsedRowIndex;
                    }

                    reviewBlock.GridRowMode = "index";
                    reviewBlock.GridRowIndexValue = reviewBlock.RowIndexValue;
                }

                // The block's "RowIndex" property is written only in index mode; the activeRow
                // case above blanks it instead.
                if ((rowSelectionModeChanged || rowIndexChanged) && string.Equals(reviewBlock.RowSelectionMode, "index", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateBlockTextValue(block, "RowIndex", reviewBlock.RowIndexValue);
                }

                // Runs after every grid path, including grids created here on the fly, so
                // select-row locators never store blank strings for these three fields.
                if (isSelectRowBlock && locator.Grid != null)
                {
                    locator.Grid.ColumnName = NullIfWhiteSpace(locator.Grid.ColumnName);
                    locator.Grid.PrimaryKeyColumn = NullIfWhiteSpace(locator.Grid.PrimaryKeyColumn);
                    locator.Grid.PrimaryKey = NullIfWhiteSpace(locator.Grid.PrimaryKey);
                }

                // The compact JSON is kept on the review item and stored in the block's
                // "HeadlessRecorderLocator" property.
                reviewBlock.LocatorJson = JsonConvert.SerializeObject(locator, Formatting.None);
                UpdateBlockTextValue(block, "HeadlessRecorderLocator", reviewBlock.LocatorJson);
            }
        }

        // Update original snapshot values to mark changes as persisted
        if (titleChanged) reviewBlock.OriginalTitle = reviewBlock.Title;
        if (variableNameChanged) reviewBlock.OriginalVariableName = reviewBlock.VariableName;
        if (dropdownIdentifierTypeChanged) reviewBlock.OriginalDropdownIdentifierType = reviewBlock.DropdownIdentifierType;
        if (dropdownValueChanged) reviewBlock.OriginalDropdownValue = reviewBlock.DropdownValue;
        if (textValueChanged) reviewBlock.OriginalTextValue = reviewBlock.TextValue;
        if (urlValueChanged) reviewBlock.OriginalUrlValue = reviewBlock.UrlValue;
        if (browserValueChanged) reviewBlock.OriginalBrowserValue = reviewBlock.BrowserValue;
        if (usernameValueChanged) reviewBlock.OriginalUsernameValue = reviewBlock.UsernameValue;
        if (passwordValueChanged) reviewBlock.OriginalPasswordValue = reviewBlock.PasswordValue;
        if (booleanValueChanged) reviewBlock.OriginalBooleanValue = reviewBlock.BooleanValue;
        if (panelStateValueChanged) reviewBlock.OriginalPanelStateValue = reviewBlock.PanelStateValue;
        if (controlNameChanged) reviewBlock.OriginalControlName = reviewBlock.ControlName;
        if (strategyChanged) reviewBlock.OriginalLocatorStrategy = reviewBlock.LocatorStrategy;
        if (useGridLocatorChanged) reviewBlock.OriginalUseGridLocator = reviewBlock.UseGridLocator;
        if (gridControlNameChanged) reviewBlock.OriginalGridControlName = reviewBlock.GridControlName;
        if (gridColumnNameChanged) reviewBlock.OriginalGridColumnName = reviewBlock.GridColumnName;
        if (gridColumnIndexChanged) reviewBlock.OriginalGridColumnIndexValue = reviewBlock.GridColumnIndexValue;
        if (gridPrimaryKeyColumnChanged) reviewBlock.OriginalGridPrimaryKeyColumn = reviewBlock.GridPrimaryKeyColumn;
        if (gridRowModeChanged) reviewBlock.OriginalGridRowMode = reviewBlock.GridRowMode;
        // A row mode change also commits the grid row index snapshot, so both grid row fields
        // settle together.
        if (gridRowIndexChanged || gridRowModeChanged) reviewBlock.OriginalGridRowIndexValue = reviewBlock.GridRowIndexValue;
        if (rowSelectionModeChanged) reviewBlock.OriginalRowSelectionMode = reviewBlock.RowSelectionMode;
        if (rowIndexChanged || rowSelectionModeChanged) reviewBlock.OriginalRowIndexValue = reviewBlock.RowIndexValue;
        // Here Type is the review item's string, not the block enum. For select-row blocks the
        // grid row fields were rewritten above from the row-selection edits, which the earlier
        // change flags did not see, so their snapshots are committed here to keep them from
        // showing as pending.
        if ((rowSelectionModeChanged || rowIndexChanged) && string.Equals(reviewBlock.Type, nameof(BuildingBlockType.SetD365SelectRow), StringComparison.OrdinalIgnoreCase))
        {
            reviewBlock.OriginalGridRowMode = reviewBlock.GridRowMode;
            reviewBlock.OriginalGridRowIndexValue = reviewBlock.GridRowIndexValue;
        }
        if (menuSelectorChanged) reviewBlock.OriginalMenuSelector = reviewBlock.MenuSelector;
        if (displayOrderChanged) reviewBlock.OriginalDisplayOrder = reviewBlock.DisplayOrder;
        // The delete flag is committed last, on the same path as the early returns above.
        if (shouldPersistDeleteState) reviewBlock.OriginalIsDeleted = reviewBlock.IsDeleted;
    }

    /// <summary>
    /// Writes a text value to the block's property with this exact key; a missing property or
    /// missing assets make the call a no-op. There are three storage shapes: a TokenizedText child
    /// of a TypeTextBlock, a ValueId on the property itself, or a ValueId on a child property.
    /// </summary>
    private void UpdateBlockTextValue(BuildingBlock block, string key, string value)
    {
        if (Result?.Assets == null) return;

        var prop = Result.Assets.FlowProperties.FirstOrDefault(p => p.ParentBuildingBlockId == block.Id && string.Equals(p.Key, key, StringComparison.Ordinal));
        if (prop == null) return;

        // TypeTextBlock properties keep their text on a TokenizedText child; one is created with a
        // fresh value id when none holds a value.
        if (prop.Type == FlowPropertyType.TypeTextBlock)
        {
            // Only a TokenizedText child that has a value id counts, so a child without one leads
            // to a second child being added next to it.
            var tokenizedChild = Result.Assets.FlowProperties.FirstOrDefault(p =>
                p.ParentBuildingBlockId == block.Id &&
                p.ParentFlowPropertyId == prop.Id &&
                p.Type == FlowPropertyType.TokenizedText &&
                p.ValueId != null);

            if (tokenizedChild == null)
            {
                // The new child gets a fresh value id; the matching LTextEntity is created just
                // below.
                tokenizedChild = new FlowProperty
                {
                    ParentBuildingBlockId = block.Id,
                    ParentFlowPropertyId = prop.Id,
                    Type = FlowPropertyType.TokenizedText,
                    Key = "TokenizedText",
                    Title = string.Empty,
                    SortOrder = "0",
                    ValueId = Guid.NewGuid(),
                    LType = "LText",
                    Value = "LeapTest.Entities.LValues.LTextEntity",
                    ConnectedTo = string.Empty
                };
                Result.Assets.FlowProperties.Add(tokenizedChild);
            }

            // Always true for a child created above, so a value entity is found or added in every
            // TypeTextBlock case.
            if (tokenizedChild.ValueId != null)
            {
                var tokenizedLText = Result.Assets.LTextEntities.FirstOrDefault(t => t.Id == tokenizedChild.ValueId);
                if (tokenizedLText != null)
                {
                    tokenizedLText.Value = value;
                }
                else
                {
                    Result.Assets.LTextEntities.Add(new LTextEntity
                    {
                        Id = tokenizedChild.ValueId.Value,
                        Value = value
                    });
                }
            }

            return;
        }

        if (prop.ValueId != null)
        {
            // If no entity carries the property's value id, one is added under that id, so the
            // link is kept.
            var lText = Result.Assets.LTextEntities.FirstOrDefault(t => t.Id == prop.ValueId);
            if (lText != null)
            {
                lText.Value = value;
            }
            else
            {
                // Create it if missing
                Result.Assets.LTextEntities.Add(new LTextEntity
                {
                    Id = prop.ValueId.Value,
                    Value = value
                });
            }
        }
        else
        {
            // Falls back to the first child of any type that has a value id; with no such child
            // the value is dropped without error.
            var child = Result.Assets.FlowProperties.FirstOrDefault(p => p.ParentBuildingBlockId == block.Id && p.ParentFlowPropertyId == prop.Id && p.ValueId != null);
            if (child?.ValueId != null)
            {
                var lText = Result.Assets.LTextEntities.FirstOrDefault(t => t.Id == child.ValueId);
                if (lText != null)
                {
                    lText.Value = value;
                }
                else
                {
                    Result.Assets.LTextEntities.Add(new LTextEntity
                    {
                        Id = child.ValueId.Value,
                        Value = value
                    });
                }
            }
        }
    }

    /// <summary>
    /// Turns null, "" or "  " into null, and returns any other string unchanged.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Turns a StartD365Browser login property, stored under the canonical key or an alias, into a
    /// plain Text property under the canonical key with its own value id. Other block types,
    /// missing assets or no match return without change. Example: a "Username" property becomes
    /// "UserName".
    /// </summary>
    private void EnsureLoginFieldShape(BuildingBlock block, string canonicalKey, params string[] aliases)
    {
        if (Result?.Assets == null || !string.Equals(block.Type.ToString(), nameof(BuildingBlockType.StartD365Browser), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The first property matching the canonical key or any alias is used; others with these
        // keys are left as they are.
        var prop = Result.Assets.FlowProperties.FirstOrDefault(p =>
            p.ParentBuildingBlockId == block.Id &&
            (string.Equals(p.Key, canonicalKey, StringComparison.Ordinal) ||
             aliases.Any(alias => string.Equals(p.Key, alias, StringComparison.Ordinal))));

        if (prop == null)
        {
            return;
        }

        if (prop.Type != FlowPropertyType.TypeTextBlock)
        {
            // For non-TypeTextBlock properties an existing value id is kept, so the stored text
            // stays linked after the rename.
            prop.Key = canonicalKey;
            prop.Type = FlowPropertyType.Text;
            prop.ParentFlowPropertyId = null;
            prop.LType = "LText";
            prop.Value = "LeapTest.Entities.LValues.LTextEntity";
            prop.ConnectedTo = string.Empty;
            prop.ValueId ??= Guid.NewGuid();
            return;
        }

        var tokenizedChild = Result.Assets.FlowProperties.FirstOrDefault(p =>
            p.ParentBuildingBlockId == block.Id &&
            p.ParentFlowPropertyId == prop.Id &&
            p.Type == FlowPropertyType.TokenizedText);

        // Takes over the TokenizedText child's value id so the existing text entity stays in use,
        // then removes that child so UpdateBlockTextValue treats the property as plain text.
        if (tokenizedChild?.ValueId != null)
        {
            prop.ValueId = tokenizedChild.ValueId;
            Result.Assets.FlowProperties.Remove(tokenizedChild);
        }
        else
        {
            // A child without a value id is left in place, and the property gets an id of its own.
            prop.ValueId ??= Guid.NewGuid();
        }

        prop.Key = canonicalKey;
        prop.Type = FlowPropertyType.Text;
        prop.ParentFlowPropertyId = null;
        prop.LType = "LText";
        prop.Value = "LeapTest.Entities.LValues.LTextEntity";
        prop.ConnectedTo = string.Empty;
    }

    /// <summary>
    /// Writes a dropdown choice. With the "Index" identifier the raw value goes to the "Index"
    /// property; otherwise a token is built for a dropdown property.
    /// </summary>
    private void UpdateDropdownBlockValue(BuildingBlock block, string value, string identifierType)
    {
        if (Result?.Assets == null) return;

        if (string.Equals(identifierType, "Index", StringComparison.OrdinalIgnoreCase))
        {
            UpdateBlockTextValue(block, "Index", value);
            return;
        }

        // Example: value "Yes" gives "Options: Yes: Yes SelectedValue: Yes".
        var valueToken = $"Options: {value}: {value} SelectedValue: {value}";

        // A "DynamicValuesDropdown" property wins; otherwise "ComboboxDropdown" is written, which
        // is a no-op if the block lacks that key too.
        if (Result.Assets.FlowProperties.Any(p => p.ParentBuildingBlockId == block.Id && string.Equals(p.Key, "DynamicValuesDropdown", StringComparison.Ordinal)))
        {
            UpdateBlockTextValue(block, "DynamicValuesDropdown", valueToken);
        }
        else
        {
            UpdateBlockTextValue(block, "ComboboxDropdown", valueToken);
        }
    }

    /// <summary>
    /// Stores the value as a string on the first of the three keys, in array order, whose property
    /// has a value id; later keys are left untouched. A missing entity is added under the
    /// property's value id.
    /// </summary>
    private void UpdateBlockBooleanValue(BuildingBlock block, string value)
    {
        if (Result?.Assets == null) return;

        var booleanKeys = new[] { "CheckBox", "ToggleButton", "IsCaseSensitivity" };

        foreach (var key in booleanKeys)
        {
            var prop = Result.Assets.FlowProperties.FirstOrDefault(p => p.ParentBuildingBlockId == block.Id && string.Equals(p.Key, key, StringComparison.Ordinal));
            // A key present without a value id is skipped and the next key is tried.
            if (prop?.ValueId != null)
            {
                var lBool = Result.Assets.LBooleanEntities.FirstOrDefault(b => b.Id == prop.ValueId);
                if (lBool != null)
                {
                    lBool.Value = value;
                }
                else
                {
                    Result.Assets.LBooleanEntities.Add(new LBooleanEntity
                    {
                        Id = prop.ValueId.Value,
                        Value = value
                    });
                }

                return;
            }
        }
    }

    /// <summary>
    /// Returns the workbench to the Analyze stage with no result, selection, prompt or pending
    /// action. With Result null, ApplyEditsToBlock then only commits delete flags.
    /// </summary>
    private void ResetRunState()
    {
        ErrorMessage = string.Empty;
        ExceptionDetails = string.Empty;
        StatusMessage = "Idle";
        CurrentWorkflowStage = ReviewWorkflowStage.Analyze;
        UserGuidanceMessage = string.Empty;
        ShowUserGuidance = false;
        LastRunDurationText = string.Empty;
        Logs.Clear();
        ValidationMessages.Clear();
        PreflightMessages.Clear();
        Diagnostics.Clear();
        SelectedDiagnostic = null;
        Result = null;
        SelectedFlow = null;
        SelectedBlock = null;
        SelectedSuppressedStep = null;
        HasPendingEditsToExport = false;
        HasExportedCurrentPackage = false;
        ShowLoginPropagationPrompt = false;
        LoginPropagationTargetCount = 0;
        ShowApplySummary = false;
        ShowReviewSessionReplacePrompt = false;
        ShowDeleteBlockPrompt = false;
        ShowZipOverwritePrompt = false;
        PendingReviewSessionSource = string.Empty;
        PendingDeleteBlockTitle = string.Empty;
        PendingZipOverwritePath = string.Empty;
        PendingDeleteWarnings.Clear();
        _pendingReviewSessionPath = null;
        _pendingReviewSession = null;
        _pendingDeleteBlockId = null;
        _pendingOverwriteExportResults.Clear();
        PendingZipOverwritePaths.Clear();
        HasLoadedReviewSession = false;
        HasAppliedPreferencesBadge = false;
        AppliedBlocksSummary.Clear();
        _pendingScrollBlockDomId = null;
    }

    /// <summary>
    /// Prompts only when there is a pending login source block and more than one login block to
    /// share its settings with.
    /// </summary>
    private bool ShouldPromptForLoginPropagation()
    {
        if (GetPendingLoginSettingsSourceBlock() == null)
        {
            return false;
        }

        return GetAllLoginBlocks().Count > 1;
    }

    /// <summary>
    /// Copies the source's URL, browser, user name and password onto every login block. The
    /// targets' snapshots are not touched, so the copied values show as edits and are written to
    /// the assets when ApplyEditsToBlock runs for each block.
    /// </summary>
    private void PropagateSelectedLoginSettingsToAll()
    {
        var sourceBlock = GetPendingLoginSettingsSourceBlock();
        if (sourceBlock == null)
        {
            return;
        }

        foreach (BlockReviewItem loginBlock in GetAllLoginBlocks())
        {
            loginBlock.UrlValue = sourceBlock.UrlValue;
            loginBlock.BrowserValue = sourceBlock.BrowserValue;
            loginBlock.UsernameValue = sourceBlock.UsernameValue;
            loginBlock.PasswordValue = sourceBlock.PasswordValue;
        }
    }
}
