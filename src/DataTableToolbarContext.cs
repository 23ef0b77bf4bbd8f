using Microsoft.AspNetCore.Components;

namespace Stingray.Components.DataTable
{
    /// <summary>
    /// The built-in toolbar controls, handed to a ToolbarTemplate so it can place them itself.
    /// Each fragment renders nothing when its control is switched off.
    /// </summary>
    public sealed record DataTableToolbarContext(
        RenderFragment SearchBox,
        RenderFragment ViewToggle,
        RenderFragment CardTools,
        RenderFragment ColumnChooser,
        RenderFragment ResetColumns);
}
