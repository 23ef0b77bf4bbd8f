namespace Stingray.Components.DataTable.Dtos;

/// <summary>
/// The state of the select-all checkbox for the selectable rows of the current page.
/// </summary>
public enum SelectAllStateEnumDto
{
    None = 0,
    Some = 1,
    All = 2,
}
