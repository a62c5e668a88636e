namespace RSATMigrationFusion.Objects;

public static class Helpers
{
    /// <summary>
    /// Lays a flowchart's blocks out in the order they are added, on a grid six blocks wide
    /// starting at (4500, 4500), 200 between columns and 350 between rows.
    /// </summary>
    public static IntVector2 CalculateNextBlockPosition(Guid flowchartId, Assets assets)
    {
        var index = assets.BuildingBlocks.Count(block => block.FlowchartId == flowchartId);
        return new IntVector2
        {
            X = (index % 6) * 200 + 4500,
            Y = (index / 6) * 350 + 4500
        };
    }
}

public static class XPathHelper
{
    /// <summary>
    /// Returns text as an XPath string literal with its quotes; text holding both quote kinds
    /// is joined with concat().
    /// </summary>
    public static string XPathLiteral(string text)
    {
        text ??= string.Empty;
        if (!text.Contains('\''))
        {
            return $"'{text}'";
        }

        if (!text.Contains('"'))
        {
            return $"\"{text}\"";
        }

        return "concat('" + text.Replace("'", "', \"'\", '") + "')";
    }
}
