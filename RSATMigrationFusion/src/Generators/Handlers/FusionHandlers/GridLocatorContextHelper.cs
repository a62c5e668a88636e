/*
 * Decides how a grid row is targeted from a step. A row counts as explicitly selected only when
 * the step's flag is set and GridActionRowIndex is positive; that index is then returned.
 * Otherwise the index is -1 and UseMarkActiveRow returns true.
 */
using RSATMigrationFusion.Objects;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers
{
    internal static class GridLocatorContextHelper
    {
        internal static bool HasExplicitRowSelection(RsatTestCaseStep step)
        {
            return step.HasExplicitGridRowSelection && step.GridActionRowIndex > 0;
        }

        internal static int GetResolvedRowIndex(RsatTestCaseStep step)
        {
            if (!HasExplicitRowSelection(step))
            {
                return -1;
            }

            return step.GridActionRowIndex;
        }

        internal static bool UseMarkActiveRow(RsatTestCaseStep step)
        {
            return !HasExplicitRowSelection(step);
        }
    }
}
