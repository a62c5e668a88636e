/*
 * Holds part of the Home page component's view state: panel and menu toggles, chosen severity,
 * summary category and block or flow filters, plus the block context menu's target and position.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using RSATMigrationFusion.Services;
using RSATMigrationFusion.Studio.Services;
using System.Text.Json;

namespace RSATMigrationFusion.Studio.Pages;

public partial class Home : ComponentBase, IDisposable
{
    private bool ShowAdvanced, ShowWorkspaceMoreMenu, ShowBlockContextMenu;
    /// <summary>
    /// Nullable, so it starts as null until a value is assigned; the same holds for the summary
    /// category, context menu block and filter fields below.
    /// </summary>
    private DiagnosticSeverity? SelectedSeverity;
    private SummaryCategory? ActiveSummaryCategory;
    private const int MaxRecentlyResolvedFlows = 5;
    private int _lastSeenReviewLoadVersion;
    private BlockReviewItem? ContextMenuBlock;
    private double BlockContextMenuX, BlockContextMenuY;
    private BlockFilter? SelectedBlockFilter;
    private FlowFilter? SelectedFlowFilter;
}
