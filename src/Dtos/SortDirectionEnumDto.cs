namespace Stingray.Components.DataTable.Dtos;

/// <summary>
/// A column's sort direction. The header lower-cases the name into its sdt-sort-… class.
/// </summary>
public enum SortDirectionEnumDto
{
    None = 0,
    Ascending = 1,
    Descending = 2,
}
