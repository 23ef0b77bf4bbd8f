using System.Collections.Generic;

namespace Stingray.Components.DataTable.Dtos;

/// <summary>
/// One page of rows returned by a table data load, with the total row count.
/// </summary>
public sealed class DataTableResultDto<TItem>
{
    /// <summary>
    /// Total number of rows across all pages.
    /// </summary>
    public int TotalCount { get; set; }

    // The rows of the requested page.
    public IEnumerable<TItem> Items { get; set; } = [];
}
