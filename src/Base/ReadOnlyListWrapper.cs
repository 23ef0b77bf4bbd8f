using System.Collections.ObjectModel;

namespace Stingray.Components.DataTable.Base;

/// <summary>
/// A read-only view of a list the table built, so a caller cannot cast it back and change it.
/// </summary>
internal sealed class ReadOnlyListWrapper<T> : ReadOnlyCollection<T>
{
    public ReadOnlyListWrapper(List<T> items) : base(items)
    {
    }
}
