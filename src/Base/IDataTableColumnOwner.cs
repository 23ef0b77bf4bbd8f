namespace Stingray.Components.DataTable.Base;

/// <summary>
/// The table a <see cref="StingrayDataColumn{TItem}"/> registers with. The table cascades itself
/// as this interface to the columns declared in its Columns content.
/// </summary>
public interface IDataTableColumnOwner<TItem>
{
    void AddColumn(StingrayDataColumn<TItem> column);

    void RemoveColumn(StingrayDataColumn<TItem> column);

    /// <summary>Called when a column's header-related parameters change.</summary>
    void NotifyColumnChanged();
}
