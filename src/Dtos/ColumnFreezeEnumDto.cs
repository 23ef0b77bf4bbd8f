namespace Stingray.Components.DataTable.Dtos;

/// <summary>
/// The side a column stays pinned to while the table scrolls sideways.
/// </summary>
public enum ColumnFreezeEnumDto
{
    None = 0,
    Start = 1,
    End = 2,
}
