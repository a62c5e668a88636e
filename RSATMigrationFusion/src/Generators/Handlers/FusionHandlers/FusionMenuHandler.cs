/*
 * Converts a recorded menu navigation step into a series of click blocks, one for each
 * '>'-separated part of the step description. If the navigation path contains "mainmenu", a
 * Modules tree-item click comes first. Each part's title is cleaned by DetermineTitle. The first
 * part is found by a data-dyn-title CSS selector, and each later part by an XPath that chains
 * every earlier title with following::. ExecuteClick serializes each locator into a click block,
 * records a trace, and appends a step record. The bool result says whether the step was handled.
 */
using Newtonsoft.Json;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using System;
using System.Linq;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers
{
    /// <summary>
    /// Expands a recorded "Go to A &gt; B &gt; C" path into one click block per breadcrumb,
    /// optionally starting with a Modules click.
    /// </summary>
    internal static class FusionMenuHandler
    {
        // Constants
        private const string MainLocatorFormat = "[data-dyn-title=\"{0}\"]";
        /// <summary>
        /// Only the Modules click uses this format, which narrows the title match to tree items.
        /// </summary>
        private const string TreeItemLocatorFormat = "[data-dyn-title=\"{0}\"][role=\"treeitem\"]";
        private const string XPathTitleSegmentFormat = "//*[@data-dyn-title={0}]";
        private const string XPathFollowingSegmentFormat = "({0})/following::*[@data-dyn-title={1}][1]";

        private const string QueryTypeSelector = "SELECTOR";
        private const string QueryTypeXPath = "XPATH";

        private const string BrowserActionClick = "Click";
        private const string ElementTreeItem = "treeitem";
        private const string ElementLink = "link";

        private const string TagDiv = "div";
        private const string TagAnchor = "a";

        private const string ModulesItem = "Modules";
        /// <summary>
        /// The navigation path is searched for this key ignoring case, so "MainMenu" also triggers
        /// the Modules click.
        /// </summary>
        private const string MainMenuKey = "mainmenu";

        private const char DotChar = '.';
        private const string EmptyString = "";

        internal static bool HandleDisplayMenu(
            Guid flowchartId,
            RsatTestCaseStep step,
            string d365Url,
            string tempFolder,
            Assets assets,
            D365StepsJSON stepsJSON)
        {
            // Returns false without adding any block so the caller can handle the step another
            // way.
            if (step?.NavigationPath == null || step.NavigationPath.Count == 0)
            {
                return false;
            }

            // Split always returns at least one element for a non-null string, so "Go to Sales"
            // yields a single part and the length check only matters in principle.
            var breadcrumb = step.Description?.Split('>');
            if (breadcrumb == null || breadcrumb.Length == 0)
            {
                return false;
            }

            // The navigation pane must open Modules first when the path starts from the main menu.
            if (step.NavigationPath.Contains(MainMenuKey, StringComparer.OrdinalIgnoreCase))
            {
                HandleModulesClick(flowchartId, d365Url, tempFolder, assets, stepsJSON, step);
            }

            for (int index = 0; index < breadcrumb.Length; index++)
            {
                // Each part's title is cleaned on its own: for "Go to Sales > Orders." the titles
                // are "Sales" and "Orders".
                var title = DetermineTitle(index, breadcrumb);
                var locator = BuildLocator(breadcrumb, index, title);

                // The first segment has a unique title and is found with a CSS selector; later
                // segments need an XPath anchored on the earlier ones.
                var queryType = index == 0 ? QueryTypeSelector : QueryTypeXPath;

                // Xpath is filled only for XPath queries, so a first part keeps an empty Xpath and
                // relies on its CSS selector.
                var actionLocator = new FusionLocator
                {
                    ControlName = title,
                    Id = EmptyString,
                    LocatorStrategy = locator,
                    QueryType = queryType,
                    Type = ElementLink,
                    Xpath = queryType == QueryTypeXPath ? locator : EmptyString,
                    TagName = TagAnchor,
                    BrowserAction = BrowserActionClick
                };


                // The cleaned title serves as both block title and step description, unlike the
                // Modules click, which uses "Click Modules" as its title.
                ExecuteClick(flowchartId, title, title, actionLocator, d365Url, tempFolder, assets, stepsJSON, step);
            }

            return true;
        }

        private static void HandleModulesClick(
            Guid flowchartId,
            string d365Url,
            string tempFolder,
            Assets assets,
            D365StepsJSON stepsJSON,
            RsatTestCaseStep step)
        {
            var locator = new FusionLocator
            {
                ControlName = ModulesItem,
                Id = EmptyString,
                LocatorStrategy = string.Format(TreeItemLocatorFormat, ModulesItem),
                QueryType = QueryTypeSelector,
                Type = ElementTreeItem,
                Xpath = EmptyString,
                TagName = TagDiv,
                BrowserAction = BrowserActionClick
            };

            // The Modules click goes through the same ExecuteClick path, so it too gets a block, a
            // trace and a step record.
            ExecuteClick(
                flowchartId,
                "Click Modules",
                ModulesItem,
                locator,
                d365Url,
                tempFolder,
                assets,
                stepsJSON,
                step);
        }

        /// <summary>
        /// The first part drops the text up to "Go to", when it has one. Dots are removed, so "Go
        /// to Sales." becomes "Sales".
        /// </summary>
        private static string DetermineTitle(int index, string[] descParts)
        {
            // The split on "Go to" is case-sensitive and keeps only the text after its last
            // occurrence; if the phrase is absent the whole part is kept. For example, " Go to
            // Sales." becomes "Sales".
            return index == 0
                ? descParts[0].Split("Go to")[^1].Trim().Replace(DotChar.ToString(), EmptyString)
                : descParts[index].Trim().Replace(DotChar.ToString(), EmptyString);
        }

        private static string BuildLocator(string[] descParts, int index, string title)
        {
            if (index == 0)
            {
                return string.Format(MainLocatorFormat, title);
            }

            string? xpath = null;

            // The XPath is rebuilt from part 0 on every call, each time wrapping the previous
            // expression. The trailing [1] picks the first later element with the next title, so
            // each step is anchored after the one before it.
            for (int i = 0; i <= index; i++)
            {
                var currentTitle = DetermineTitle(i, descParts);

                if (i == 0)
                {
                    // XPathLiteral quotes the title, so the format string has no quotes of its
                    // own.
                    xpath = string.Format(XPathTitleSegmentFormat, XPathHelper.XPathLiteral(currentTitle));
                }
                else
                {
                    xpath = string.Format(XPathFollowingSegmentFormat, xpath, XPathHelper.XPathLiteral(currentTitle));
                }
            }

            return xpath ?? string.Format(MainLocatorFormat, title);
        }

        private static void ExecuteClick(
            Guid flowchartId,
            string title,
            string control,
            FusionLocator locator,
            string d365Url,
            string tempFolder,
            Assets assets,
            D365StepsJSON stepsJSON,
            RsatTestCaseStep step)
        {
            // The locator is stored in the block as compact single-line JSON.
            var locatorAsJson = JsonConvert.SerializeObject(locator, Formatting.None);

            var block = D365ClickBuildingBlock.Create(flowchartId, title, locatorAsJson, assets);
            DeveloperTraceRegistry.RecordFromStep(block.Id, step, "FusionMenuHandler", "AssetsGenerator.HandleStep -> FusionMenuHandler.HandleDisplayMenu -> D365ClickBuildingBlock.Create");

            // Menu step records set only the description, locator and action type; Value and the
            // other JSONStep fields are not assigned here.
            stepsJSON.Actions.Add(new JSONStep
            {
                Description = control,
                Locator = locator,
                ActionType = locator.BrowserAction
            });
        }
    }
}
