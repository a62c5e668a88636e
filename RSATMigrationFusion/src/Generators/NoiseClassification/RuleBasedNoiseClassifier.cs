/*
 * Decides whether the recorded RSAT step at a given index is recorder noise by running an ordered
 * list of built-in rules against that step, its list neighbours and its own recorded previous
 * command name. CreateFromOptions loads options and hands them to the private constructor, which
 * keeps the global Enabled flag and per-rule settings keyed by rule id. Evaluate walks the rules
 * in order, skips any that a setting switches off, and returns a noise result for the first match.
 * That result takes its reason and confidence from the matching rule's setting when one is given,
 * and from the rule's defaults otherwise; when nothing matches it returns Keep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RSATMigrationFusion.Objects;

namespace RSATMigrationFusion.Generators.NoiseClassification;

/// <summary>
/// The constructor is private, so instances come only from CreateFromOptions, and none of their
/// state changes after construction.
/// </summary>
internal sealed class RuleBasedNoiseClassifier : INoiseClassifier
{
    /// <summary>
    /// Lookup from rule id to its optional setting, case-insensitive, holding only settings whose
    /// RuleId is not blank.
    /// </summary>
    private readonly IReadOnlyDictionary<string, NoiseRuleSetting> _settingsById;
    /// <summary>
    /// Built-in rules in priority order; options can switch a rule off or override its reason and
    /// confidence, but cannot add, remove or reorder rules.
    /// </summary>
    private readonly IReadOnlyList<NoiseRuleDefinition> _rules;

    /// <summary>
    /// A null Rules list in the options is treated as empty, which leaves every rule enabled with
    /// its default reason and confidence.
    /// </summary>
    private RuleBasedNoiseClassifier(NoiseRuleOptions options)
    {
        // Settings with blank RuleIds are dropped, and ids that differ only by case collide, so
        // ToDictionary throws on such duplicates.
        _settingsById = (options.Rules ?? new List<NoiseRuleSetting>())
            .Where(rule => !string.IsNullOrWhiteSpace(rule.RuleId))
            .ToDictionary(rule => rule.RuleId, rule => rule, StringComparer.OrdinalIgnoreCase);
        // When this flag is false, Evaluate returns Keep for every step without running any rule.
        Enabled = options.Enabled;

        // Order matters: Evaluate returns the first enabled match, so an OpenFormPart step always
        // reports the generic OpenFormPart rule unless that rule is disabled in settings.
        _rules =
        [
            new NoiseRuleDefinition(
                Id: "OpenFormPart",
                DefaultReason: "Suppressed as recorder noise: form-part focus step from RSAT recording.",
                DefaultConfidence: 0.98,
                Match: static (steps, index) => string.Equals(steps[index].CommandName, "OpenFormPart", StringComparison.OrdinalIgnoreCase)),
            new NoiseRuleDefinition(
                Id: "OpenFormPartAfterGridNavigation",
                DefaultReason: "Suppressed as recorder noise: form-part focus immediately after grid navigation.",
                DefaultConfidence: 0.96,
                Match: static (steps, index) =>
                {
                    // Each rule first checks the current step's command name, so neighbour checks
                    // run only for the command the rule is about.
                    if (!string.Equals(steps[index].CommandName, "OpenFormPart", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // Neighbours outside the list become null, and null never equals a command
                    // name, so the first and last steps cannot match this rule.
                    var previous = index > 0 ? steps[index - 1] : null;
                    var next = index + 1 < steps.Count ? steps[index + 1] : null;

                    // For example, with steps NavigationAction (Grid), OpenFormPart, OpenGridView,
                    // index 1 matches here, but Evaluate reports this rule only when the earlier
                    // OpenFormPart rule is disabled.
                    return string.Equals(previous?.CommandName, "NavigationAction", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(previous?.ListContext, "Grid", StringComparison.OrdinalIgnoreCase)
                        && (string.Equals(next?.CommandName, "OpenFormPart", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(next?.CommandName, "OpenGridView", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(next?.CommandName, "NavigationAction", StringComparison.OrdinalIgnoreCase));
                }),
            new NoiseRuleDefinition(
                Id: "OpenGridView",
                DefaultReason: "Suppressed as recorder noise: grid-view transition step from RSAT recording.",
                DefaultConfidence: 0.94,
                Match: static (steps, index) =>
                {
                    var step = steps[index];
                    if (!string.Equals(step.CommandName, "OpenGridView", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // A SwitchToGridView signature is suppressed without looking at neighbours.
                    if (string.Equals(step.GeneratedActionSignature, "SwitchToGridView", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    // For example, with steps NavigationAction, OpenGridView, Save, index 1
                    // matches through its previous neighbour. Because this rule runs before the
                    // other OpenGridView rules, they report only when it fails or is disabled.
                    var previous = index > 0 ? steps[index - 1] : null;
                    var next = index + 1 < steps.Count ? steps[index + 1] : null;
                    // Either neighbour being a NavigationAction is enough here, unlike the
                    // stricter rules that follow.
                    return string.Equals(previous?.CommandName, "NavigationAction", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(next?.CommandName, "NavigationAction", StringComparison.OrdinalIgnoreCase);
                }),
            new NoiseRuleDefinition(
                Id: "OpenGridViewAfterOpenFormPart",
                DefaultReason: "Suppressed as recorder noise: grid-view transition immediately after form-part focus.",
                DefaultConfidence: 0.95,
                Match: static (steps, index) =>
                {
                    if (!string.Equals(steps[index].CommandName, "OpenGridView", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    var previous = index > 0 ? steps[index - 1] : null;
                    // For example, with steps OpenFormPart, OpenGridView, Save, index 1 fails the
                    // OpenGridView rule, which finds no SwitchToGridView signature and no
                    // NavigationAction neighbour, and so falls through to this rule.
                    return string.Equals(previous?.CommandName, "OpenFormPart", StringComparison.OrdinalIgnoreCase);
                }),
            new NoiseRuleDefinition(
                Id: "RepeatedOpenGridView",
                DefaultReason: "Suppressed as recorder noise: repeated grid-view transition with no intervening business action.",
                DefaultConfidence: 0.90,
                Match: static (steps, index) =>
                {
                    if (!string.Equals(steps[index].CommandName, "OpenGridView", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    var previous = index > 0 ? steps[index - 1] : null;
                    // Reached with the rules enabled only when the earlier OpenGridView rules did
                    // not match, so neither neighbour is a NavigationAction, the signature is not
                    // SwitchToGridView and the previous step is not OpenFormPart.
                    return string.Equals(previous?.CommandName, "OpenGridView", StringComparison.OrdinalIgnoreCase);
                }),
            new NoiseRuleDefinition(
                Id: "NavigationActionAfterOpenGridView",
                DefaultReason: "Suppressed as recorder noise: repeated grid navigation immediately after OpenGridView.",
                DefaultConfidence: 0.92,
                Match: static (steps, index) =>
                {
                    var step = steps[index];
                    if (!string.Equals(step.CommandName, "NavigationAction", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // Reads the step's own PreviousStepCommandName, not the list neighbour, so it
                    // can still match at index 0.
                    if (!string.Equals(step.PreviousStepCommandName, "OpenGridView", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // A SelectRecord signature skips the ListContext check below.
                    if (string.Equals(step.GeneratedActionSignature, "SelectRecord", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    // For example, a NavigationAction after OpenGridView with signature
                    // SelectRecord matches even without the Grid list context.
                    return string.Equals(step.ListContext, "Grid", StringComparison.OrdinalIgnoreCase);
                }),
            new NoiseRuleDefinition(
                Id: "NavigationActionBetweenOpenFormPartAndOpenGridView",
                DefaultReason: "Suppressed as recorder noise: repeated grid navigation inside a form-part to grid-view transition.",
                DefaultConfidence: 0.91,
                Match: static (steps, index) =>
                {
                    var step = steps[index];
                    if (!string.Equals(step.CommandName, "NavigationAction", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // A NavigationAction outside a Grid list context never matches this rule,
                    // whatever its neighbours are.
                    if (!string.Equals(step.ListContext, "Grid", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    var previous = index > 0 ? steps[index - 1] : null;
                    var next = index + 1 < steps.Count ? steps[index + 1] : null;
                    // Matches only the sandwich OpenFormPart, Grid NavigationAction, OpenGridView.
                    return string.Equals(previous?.CommandName, "OpenFormPart", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(next?.CommandName, "OpenGridView", StringComparison.OrdinalIgnoreCase);
                }),
            new NoiseRuleDefinition(
                Id: "PopupLookupNavigationAction",
                DefaultReason: "Suppressed as recorder noise: popup lookup closes through NavigationAction after row selection.",
                DefaultConfidence: 0.97,
                Match: static (steps, index) =>
                {
                    var step = steps[index];
                    if (!string.Equals(step.CommandName, "NavigationAction", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // Only navigation that follows a row selection in cache counts as a popup
                    // lookup closing.
                    if (!string.Equals(step.PreviousStepCommandName, "ChangeSelectedIndexInCache", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // Any "SysLookup" form id also contains "Lookup", so the first Contains check
                    // decides every match.
                    return ContainsLookupMarker(step.FormId);
                })
        ];
    }

    /// <summary>
    /// Set once from the loaded options; read by Evaluate before any rule runs.
    /// </summary>
    internal bool Enabled { get; }

    /// <summary>
    /// Each call loads the options again and builds a separate classifier, so later option changes
    /// affect only classifiers created after them.
    /// </summary>
    internal static RuleBasedNoiseClassifier CreateFromOptions()
    {
        var options = NoiseRuleOptionsLoader.Load();
        return new RuleBasedNoiseClassifier(options);
    }

    /// <summary>
    /// Out-of-range indexes and a classifier disabled by options return Keep rather than throwing.
    /// </summary>
    public NoiseClassificationResult Evaluate(IReadOnlyList<RsatTestCaseStep> steps, int index)
    {
        // The Enabled check comes first, so a disabled classifier returns Keep without reading the
        // step list.
        if (!Enabled || index < 0 || index >= steps.Count)
        {
            return NoiseClassificationResult.Keep;
        }

        foreach (var rule in _rules)
        {
            // Rules with no setting entry stay active; only an explicit Enabled = false skips one.
            if (_settingsById.TryGetValue(rule.Id, out var setting) && !setting.Enabled)
            {
                continue;
            }

            // Each rule gets the whole list and the index, not just the step, so it can look at
            // neighbours.
            if (!rule.Match(steps, index))
            {
                continue;
            }

            // Source records which rule fired, for example "Rule:OpenGridView". A setting's Reason
            // replaces the default only when it is not blank, and the default confidence is used
            // only when there is no setting or the setting gives no confidence.
            return new NoiseClassificationResult
            {
                IsRecorderNoise = true,
                Source = $"Rule:{rule.Id}",
                Reason = !string.IsNullOrWhiteSpace(setting?.Reason) ? setting.Reason! : rule.DefaultReason,
                Confidence = setting?.Confidence ?? rule.DefaultConfidence
            };
        }

        // Also reached when every rule that would have matched is disabled in settings.
        return NoiseClassificationResult.Keep;
    }

    /// <summary>
    /// Null or whitespace form ids never count as lookups.
    /// </summary>
    private static bool ContainsLookupMarker(string? formId)
    {
        // The checks are ordinal and ignore case, so a form id like "custlookup" also counts.
        return !string.IsNullOrWhiteSpace(formId)
            && (formId.Contains("Lookup", StringComparison.OrdinalIgnoreCase)
                || formId.Contains("SysLookup", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Id is both the key into the settings lookup and the name shown in Source, so renaming a rule
    /// cuts it off from any existing setting for it.
    /// </summary>
    private sealed record NoiseRuleDefinition(
        string Id,
        string DefaultReason,
        double DefaultConfidence,
        Func<IReadOnlyList<RsatTestCaseStep>, int, bool> Match);
}
