namespace Stingray.Components.DataTable.Dtos;

/// <summary>
/// How a table shows its rows.
/// </summary>
public enum ViewModeEnumDto
{
    Table = 0,
    Cards = 1,
}
