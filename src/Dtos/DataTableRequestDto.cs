using System.Threading;

namespace Stingray.Components.DataTable.Dtos;

/// <summary>
/// Request for one page of table data: paging, the free-text filter and the active sort.
/// </summary>
public sealed class DataTableRequestDto
{
    /// <summary>
    /// 1-based current page.
    /// </summary>
    public int Page { get; set; } = 1;

    /// <summary>
    /// Rows per page.
    /// </summary>
    public int PageSize { get; set; } = 10;

    /// <summary>
    /// 0-based row offset of the first item of <see cref="Page"/> — the value to pass to
    /// <c>.Skip(x)</c>. Always a multiple of <see cref="PageSize"/>.
    /// </summary>
    public int StartIndex => (Page - 1) * PageSize;

    /// <summary>
    /// Free-text filter.
    /// </summary>
    public string Search { get; set; }

    /// <summary>The active sort key.</summary>
    public string SortKey { get; set; }

    /// <summary>Direction of <see cref="SortKey"/>.</summary>
    public bool SortDescending { get; set; }

    /// <summary>
    /// Token for cancelling the request.
    /// </summary>
    public CancellationToken CancellationToken { get; set; }
}
