/*
 * Turns a frame-option value change into either a checkbox block or a radio-button block, each
 * with a matching JSONStep in stepsJSON.Actions. The handler is chosen by a case-insensitive
 * substring match of the step's LabelId against "CheckBox" and "RadioButton", and only the first
 * match runs. When neither key matches, a warning is logged and nothing is produced. Both handlers
 * build a selector locator on data-dyn-controlname, serialize it for the block, and reuse the same
 * locator in the JSON step.
 */
namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers;

using Newtonsoft.Json;
using NLog;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using System.Text.RegularExpressions;

/// <summary>
/// Handles frame option value changed steps by dispatching to specific handlers based on the LabelId.
/// Supports CheckBox and radio button handlers.
/// </summary>
internal class FusionFrameOptionHandler
{
    private const string TitleFormat = "Set {0}";
    private const string DefaultCheckboxTitle = "Set Checkbox";
    private const string DefaultRadioTitle = "Set RadioButton";
    private const string LocatorTemplate = "[data-dyn-controlname=\"{0}\"]";
    private const string QueryTypeSelector = "SELECTOR";
    private const string LocatorTypeAny = "Any";
    private const string FieldType = "Field";
    private const string TagNameSpan = "span";
    private const string TagNameLabel = "label";
    private const string BrowserActionCheckbox = "CheckmarkCheckbox";
    private const string BrowserActionRadio = "RadioButton";

    /// <summary>
    /// Dispatches frame option value changed steps to the appropriate handler by matching the LabelId against known patterns.
    /// </summary>
    internal static void HandleFrameOptionValueChanged(Guid flowchartId, RsatTestCaseStep step,
        Assets assets, D365StepsJSON stepsJSON)
    {
        // A null LabelId becomes empty, which matches no key and so reaches the warning.
        var labelId = step.LabelId ?? string.Empty;

        var handlers = new Dictionary<string, Action<Guid, RsatTestCaseStep, Assets, D365StepsJSON>>(StringComparer.OrdinalIgnoreCase)
        {
            { "CheckBox", HandleCheckBox },
            { BrowserActionRadio, HandleRadioButton },
        };

        foreach (var kvp in handlers)
        {
            // A substring test rather than a key lookup, so a LabelId such as "MyCheckboxOption"
            // selects the checkbox handler.
            if (labelId.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase))
            {
                kvp.Value(flowchartId, step, assets, stepsJSON);
                return;
            }
        }

        NLogger.Logger.Warn("No frame option handler for LabelId: {LabelId}", labelId);
    }

    /// <summary>
    /// Targets the span whose control name is ControlName + "_FrameOptionCheckBox". The value is
    /// "true" when the description contains "Select", compared case-sensitively, so "Deselect"
    /// gives "false".
    /// </summary>
    private static void HandleCheckBox(Guid flowchartId, RsatTestCaseStep step,
        Assets assets, D365StepsJSON stepsJSON)
    {
        var description = step.Description ?? string.Empty;
        var checkBoxControlName = (step.ControlName ?? string.Empty) + "_FrameOptionCheckBox";
        var title = GetTitle(step.ControlLabel, DefaultCheckboxTitle);
        var value = description.Contains("Select") ? "true" : "false";

        var locator = BuildLocator(checkBoxControlName, TagNameSpan, BrowserActionCheckbox, LocatorTypeAny);

        var locatorJson = JsonConvert.SerializeObject(locator, Formatting.None);
        D365CheckboxBuildingBlock.Create(flowchartId, title, locatorJson, value, assets);

        stepsJSON.Actions.Add(new JSONStep
        {
            Description = step.ControlLabel ?? "",
            Locator = locator,
            ActionType = BrowserActionCheckbox,
            IsMultiSelectable = false,
            Value = value,
        });
    }

    /// <summary>
    /// For a Group control, trailing digits are stripped from the control name and "Group" is
    /// appended, so "Options_1" becomes "Options_Group". The label inside that control is then
    /// clicked with the radio action.
    /// </summary>
    private static void HandleRadioButton(Guid flowchartId, RsatTestCaseStep step,
        Assets assets, D365StepsJSON stepsJSON)
    {
        var controlName = step.ControlName ?? string.Empty;
        var title = GetTitle(step.ControlLabel, DefaultRadioTitle);
        var value = step.Value ?? string.Empty;

        var controlType = step.ControlType ?? "";
        if (controlType == "Group") // when you copy a control that is a group, you get Id._1 + id.Group
        {
            controlName = RemoveTrailingInteger(controlName) + controlType;
        }

        var controlLocatorStrategy = string.Format(LocatorTemplate, controlName);
        var controlLocator = new FusionLocator
        {
            ControlName = controlName,
            Id = string.Empty,
            LocatorStrategy = controlLocatorStrategy,
            QueryType = QueryTypeSelector,
            Type = FieldType,
            Xpath = string.Empty,
            TagName = TagNameLabel,
            BrowserAction = BrowserActionRadio,
        };

        var controlLocatorJson = JsonConvert.SerializeObject(controlLocator, Formatting.None);

        // A numeric or empty value gives "Text", and anything else gives "Index". For a Group
        // control in the Text case, the value is replaced by ControlLabel, which must then be
        // non-null. That final value fills Value and the single-item Options of the JSON step.
        var identifierType = GetIdentifierType(value);
        if (identifierType == "Text" && controlType == "Group")  // When we copy a group, the label will have a unique id based on its order
        {
            value = step.ControlLabel!;
        }
        SetD365RadioBlock.Create(flowchartId, title, controlLocatorJson, value, assets, identifierType);

        stepsJSON.Actions.Add(new JSONStep
        {
            Description = step.ControlLabel ?? "",
            Locator = controlLocator,
            ActionType = BrowserActionRadio,
            IsMultiSelectable = false,
            Value = value,
            Options = [value],
            OptionSelectionStrategy = identifierType
        });
    }

    private static FusionLocator BuildLocator(string controlName, string tagName, string browserAction, string type)
    {
        var locatorStrategy = string.Format(LocatorTemplate, controlName);
        return new FusionLocator
        {
            ControlName = controlName,
            Id = string.Empty,
            LocatorStrategy = locatorStrategy,
            QueryType = QueryTypeSelector,
            Type = type,
            Xpath = string.Empty,
            TagName = tagName,
            BrowserAction = browserAction
        };
    }

    /// <summary>
    /// For example, the label "Posting" gives "Set Posting", while a blank label gives the default
    /// title passed in.
    /// </summary>
    private static string GetTitle(string? label, string defaultTitle) =>
        string.IsNullOrWhiteSpace(label) ? defaultTitle : string.Format(TitleFormat, label);

    /// <summary>
    /// "2" and "" both give "Text"; "Yes" gives "Index".
    /// </summary>
    private static string GetIdentifierType(string value) =>
        int.TryParse(value, out _) || string.IsNullOrEmpty(value) ? "Text" : "Index";

    /// <summary>
    /// Removes only the digits at the very end of the string: "Field12" becomes "Field", and "A1B"
    /// is unchanged. Null or empty input is returned as is.
    /// </summary>
    public static string RemoveTrailingInteger(string input)
    {
        return string.IsNullOrEmpty(input)
            ? input
            : Regex.Replace(input, @"\d+$", "");
    }
}
