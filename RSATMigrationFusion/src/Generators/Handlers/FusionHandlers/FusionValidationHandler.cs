/*
 * Converts RSAT validation steps into Fusion validate blocks and matching steps-JSON actions,
 * choosing the path by control type. Input, Real and ComboBox controls go through
 * HandleInputValidation, which can also load the expected value from a variable and wire it into
 * the block. CheckBox controls go through HandleCheckboxOrToggleValidation unless the step checks
 * the Enabled property. Any other control type adds nothing. Each path builds a selector locator,
 * adds grid context when ListContext or inferred grid data supply one, creates the block, records
 * it in DeveloperTraceRegistry and appends the JSON action.
 */
using Newtonsoft.Json;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers
{
    internal static class FusionValidationHandler
    {
        private const string InputControlType = "Input";
        private const string RealControlType = "Real";
        private const string ComboBoxControlType = "ComboBox";
        private const string ControlTypeCheckbox = "CheckBox";
        private const string PropertyNameEnabled = "Enabled";
        private const string BrowserActionValidate = "Validate";
        private const string BrowserActionValidateCheckbox = "ValidateCheckbox";
        private const string ExpectedValidValue = "True";

        private const string LocatorFormat = "[data-dyn-controlname=\"{0}\"]";
        private const string QueryType = "SELECTOR";
        private const string LocatorType = "Any";
        private const string TagNameInput = "input";
        private const string TagNameSpan = "span";
        private const string TagNameDiv = "div";
        private const int UnknownIndex = -1;
        private const string GridStrategy = "index";
        private const string DefaultTitle = "Validate";
        private const string TitleFormat = "Validate {0}";
        /// <summary>
        /// Control names such as Fld12_3 (Fld in any case, digits, an underscore, digits) are
        /// treated as toggle switches rather than plain checkboxes.
        /// </summary>
        private const string PatternToggleControl = @"^Fld\d+_\d+$";

        /// <summary>
        /// A null control name or value becomes an empty string before dispatch, so the helpers
        /// below never receive null for either.
        /// </summary>
        internal static void HandleValidation(Guid flowchartId, RsatTestCaseStep step, string d365Url, string tempFolder, Assets assets, D365StepsJSON stepsJSON)
        {
            string control = step.ControlName ?? string.Empty;
            string value = step.Value ?? string.Empty;
            string title = GetTitle(step.ControlLabel);

            if (IsTextLikeValidationControl(step))
            {
                HandleInputValidation(flowchartId, step, control, value, title, assets, stepsJSON);
                return;
            }

            if (IsCheckboxControl(step))
            {
                // A checkbox step on the Enabled property (any case) returns without creating a
                // block or a JSON action.
                if (IsEnabledProperty(step))
                {
                    return;
                }

                HandleCheckboxOrToggleValidation(flowchartId, step, control, value, title, assets, stepsJSON);
            }
        }

        private static void HandleInputValidation(Guid flowchartId, RsatTestCaseStep step, string control, string value, string title, Assets assets, D365StepsJSON stepsJSON)
        {
            FusionLocator locator = CreateLocator(control, TagNameInput, LocatorType, BrowserActionValidate);
            ApplyExplicitGridContext(step, locator);
            BuildingBlock? getVariableBlock = null;

            // When the step takes its value from a variable, the value is read as a variable
            // reference; for example, {{Amount}} loads Amount. The literal expected value passed
            // to the block then becomes empty.
            if (step.ShouldGetValueFromVariableBlock)
            {
                string variableName = GetVariableName(value);
                getVariableBlock = LoadVariableBuildingBlock.Create(flowchartId, "Get variable", variableName, assets);
            }

            string expectedValue = step.ShouldGetValueFromVariableBlock ? string.Empty : value;

            BuildingBlock validateBlock = ValidateD365TextBlock.Create(
                flowchartId,
                title,
                Serialize(locator),
                expectedValue,
                ExpectedValidValue,
                assets);

            // The trace entry ties the new block id back to the source step, with the call path as
            // text.
            DeveloperTraceRegistry.RecordFromStep(
                validateBlock.Id,
                step,
                "FusionValidationHandler",
                "AssetsGenerator.HandleStep -> FusionValidationHandler.HandleInputValidation -> ValidateD365TextBlock.Create");

            // The wire is added only after the validate block exists, because it looks up that
            // block's TokenizedText property by id.
            if (getVariableBlock != null)
            {
                AddValueWire(getVariableBlock, validateBlock, assets);
            }

            // The JSON action keeps the raw step value, such as {{Amount}}, even when the block
            // receives an empty expected value.
            stepsJSON.Actions.Add(CreateJsonStep(step, locator, value));
        }

        private static void HandleCheckboxOrToggleValidation(Guid flowchartId, RsatTestCaseStep step, string control, string value, string title, Assets assets, D365StepsJSON stepsJSON)
        {
            if (Regex.IsMatch(control, PatternToggleControl, RegexOptions.IgnoreCase))
            {
                // The toggle's expected text is Yes when the raw value equals True in any case,
                // otherwise No; for example, true gives Yes and 1 gives No.
                string toggleValue = FormatCheckboxValue(value, isToggle: true);
                FusionLocator locator = CreateLocator(control, TagNameSpan, "ToggleSwitch", BrowserActionValidate);
                ApplyExplicitGridContext(step, locator);
                BuildingBlock validateBlock = ValidateD365TextBlock.Create(flowchartId, title, Serialize(locator), toggleValue, ExpectedValidValue, assets);
                DeveloperTraceRegistry.RecordFromStep(validateBlock.Id, step, "FusionValidationHandler", "AssetsGenerator.HandleStep -> FusionValidationHandler.HandleCheckboxOrToggleValidation -> ValidateD365TextBlock.Create");
                stepsJSON.Actions.Add(CreateJsonStep(step, locator, toggleValue));
                return;
            }

            // Plain checkboxes compare against True or False: True in any case becomes True, and
            // anything else, including an empty value, becomes False.
            string checkboxValue = NormalizeCheckboxValidationValue(value);
            // The checkbox path uses a div tag, the ValidateCheckbox action and a separate
            // checkbox block type, which takes no expected-valid argument.
            FusionLocator checkboxLocator = CreateLocator(control, TagNameDiv, "Checkbox", BrowserActionValidateCheckbox);
            ApplyExplicitGridContext(step, checkboxLocator);
            BuildingBlock checkboxBlock = ValidateD365CheckBoxBlock.Create(flowchartId, title, Serialize(checkboxLocator), checkboxValue, assets);
            DeveloperTraceRegistry.RecordFromStep(checkboxBlock.Id, step, "FusionValidationHandler", "AssetsGenerator.HandleStep -> FusionValidationHandler.HandleCheckboxOrToggleValidation -> ValidateD365CheckBoxBlock.Create");
            stepsJSON.Actions.Add(CreateJsonStep(step, checkboxLocator, checkboxValue));
        }

        private static FusionLocator CreateLocator(string control, string tagName, string type, string action)
        {
            return new FusionLocator
            {
                ControlName = control,
                Id = string.Empty,
                LocatorStrategy = string.Format(LocatorFormat, control),
                QueryType = QueryType,
                Type = type,
                Xpath = string.Empty,
                TagName = tagName,
                BrowserAction = action
            };
        }

        /// <summary>
        /// Every action built here is marked case-sensitive and gets the validation type Validate,
        /// even a checkbox action whose ActionType is ValidateCheckbox.
        /// </summary>
        private static JSONStep CreateJsonStep(RsatTestCaseStep step, FusionLocator locator, string value)
        {
            return new JSONStep
            {
                Description = step.ControlLabel ?? string.Empty,
                Locator = locator,
                ActionType = locator.BrowserAction,
                IsMultiSelectable = false,
                Value = value,
                IsCaseSensitive = true,
                ValidateGetActionType = BrowserActionValidate
            };
        }

        private static string FormatCheckboxValue(string rawValue, bool isToggle)
        {
            bool isValid = rawValue.Equals(ExpectedValidValue, StringComparison.OrdinalIgnoreCase);
            if (!isToggle)
            {
                return isValid ? "Checked" : "UnChecked";
            }

            return isValid ? "Yes" : "No";
        }

        private static string NormalizeCheckboxValidationValue(string rawValue)
        {
            return rawValue.Equals(ExpectedValidValue, StringComparison.OrdinalIgnoreCase) ? ExpectedValidValue : "False";
        }

        /// <summary>
        /// Connects the variable block's Result output to the validate block's TokenizedText input.
        /// If either property is absent from assets, nothing is connected and no error is raised.
        /// </summary>
        private static void AddValueWire(BuildingBlock getVariableBlock, BuildingBlock validateBlock, Assets assets)
        {
            FlowProperty? output = assets.FlowProperties.FirstOrDefault(a => a.ParentBuildingBlockId == getVariableBlock.Id && a.Key == "Result");
            FlowProperty? input = assets.FlowProperties.FirstOrDefault(a => a.ParentBuildingBlockId == validateBlock.Id && a.Key == "TokenizedText");

            if (output != null && input != null)
            {
                assets.FlowPropertyConnections.Add(new FlowPropertyConnection
                {
                    OutputFlowPropertyId = output.Id,
                    InputFlowPropertyId = input.Id
                });
            }
        }

        /// <summary>
        /// Uses the same parsing as the set/get handler: trim whitespace, then quotes, then strip
        /// one {{ }} pair when at least one character lies between them.
        /// </summary>
        private static string GetVariableName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim().Trim('"');
            if (trimmed.StartsWith("{{") && trimmed.EndsWith("}}") && trimmed.Length > 4)
            {
                return trimmed[2..^2];
            }

            return trimmed;
        }

        private static string Serialize(FusionLocator locator)
        {
            return JsonConvert.SerializeObject(locator, Formatting.None);
        }

        /// <summary>
        /// A label of Amount gives "Validate Amount"; a null, empty or whitespace label gives
        /// "Validate".
        /// </summary>
        private static string GetTitle(string? controlLabel)
        {
            if (string.IsNullOrWhiteSpace(controlLabel))
            {
                return DefaultTitle;
            }

            return string.Format(TitleFormat, controlLabel);
        }

        private static bool IsTextLikeValidationControl(RsatTestCaseStep step)
        {
            return string.Equals(step.ControlType, InputControlType, StringComparison.OrdinalIgnoreCase)
                || string.Equals(step.ControlType, RealControlType, StringComparison.OrdinalIgnoreCase)
                || string.Equals(step.ControlType, ComboBoxControlType, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCheckboxControl(RsatTestCaseStep step)
        {
            return string.Equals(step.ControlType, ControlTypeCheckbox, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsEnabledProperty(RsatTestCaseStep step)
        {
            return string.Equals(step.PropertyName, PropertyNameEnabled, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds grid context only when a grid name is found; otherwise the locator stays a plain
        /// selector on the page. The control label fills both the primary-key column and the column
        /// name.
        /// </summary>
        private static void ApplyExplicitGridContext(RsatTestCaseStep step, FusionLocator locator)
        {
            string? gridControlName = GetGridControlName(step);
            if (string.IsNullOrWhiteSpace(gridControlName))
            {
                return;
            }

            locator.Grid = new GridLocator
            {
                ControlName = gridControlName,
                PrimaryKey = string.Empty,
                PrimaryKeyColumn = step.ControlLabel ?? string.Empty,
                Strategy = GridStrategy,
                RowIndex = GetGridRowIndex(step),
                ColumnIndex = UnknownIndex,
                ColumnName = step.ControlLabel ?? string.Empty,
                IsMarkActiveRow = GetGridRowIndex(step) <= 0
            };
        }

        /// <summary>
        /// ListContext wins when it contains Grid in any case. Otherwise the inferred grid name is
        /// used, but only when inference is enabled and the name is not blank; in every other case
        /// the result is null.
        /// </summary>
        private static string? GetGridControlName(RsatTestCaseStep step)
        {
            if (!string.IsNullOrWhiteSpace(step.ListContext) && step.ListContext.Contains("Grid", StringComparison.OrdinalIgnoreCase))
            {
                return step.ListContext;
            }

            return step.UseInferredGridContext && !string.IsNullOrWhiteSpace(step.InferredGridControlName)
                ? step.InferredGridControlName
                : null;
        }

        /// <summary>
        /// An explicit row selection takes precedence over the inferred row, and a non-positive
        /// inferred row falls back to -1. For example, with no explicit selection, inference on and
        /// an inferred row of 3, the result is 3.
        /// </summary>
        private static int GetGridRowIndex(RsatTestCaseStep step)
        {
            if (GridLocatorContextHelper.HasExplicitRowSelection(step))
            {
                return step.GridActionRowIndex;
            }

            return step.UseInferredGridContext && step.InferredGridRowIndex > 0
                ? step.InferredGridRowIndex
                : UnknownIndex;
        }
    }
}
