using System.Collections.ObjectModel;

namespace Stingray.Components.DataTable.Base;

/// <summary>
/// A read-only list over an array, so a published list cannot be cast back and changed.
/// </summary>
internal sealed class ReadOnlyArrayList<T> : ReadOnlyCollection<T>
{
    public ReadOnlyArrayList(T[] items) : base(items)
    {
    }
}
