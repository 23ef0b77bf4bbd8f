// -----------------------------------------------------------------------
// StingrayDataTableOffline — offline DataTable family member.
// Holds the whole Datasource in memory; search / sort / paging run client-side
// over declared columns. Datasource is [EditorRequired] — set it before the
// component initializes. The data shape is defined once by StingrayDataColumn.
// -----------------------------------------------------------------------
using Microsoft.AspNetCore.Components;
using Stingray.Components.DataTable.Base;

namespace Stingray.Components.DataTable
{
    [CascadingTypeParameter(nameof(TItem))]
    public class StingrayDataTableOffline<TItem> : DataTableBase<TItem>
    {
        private IEnumerable<TItem>? _previousDatasource;

        /// <summary>
        /// Client-side sorting reads the Value selector, so columns without one cannot sort.
        /// </summary>
        protected override bool IsColumnSortable(StingrayDataColumn<TItem> column)
            => column.Sortable && column.Value is not null;

        protected override Task LoadPageAsync()
        {
            // A null Datasource is treated as empty.
            var source = Datasource ?? [];
            var (items, total) = ProjectInMemory(source);
            SetPageResult(items, total);

            return Task.CompletedTask;
        }

        protected override async Task OnParametersSetAsync()
        {
            Datasource ??= [];
            // A sequence that is not a collection keeps the previous count, so only a new
            // reference marks it as changed.
            var source = Datasource as ICollection<TItem>;
            var count = source?.Count ?? _previousDatasourceCount;
            // Adding items to the same List instance changes Count and triggers a reload.
            // Replacing items while the size stays the same is not detected.
            var changed = !ReferenceEquals(Datasource, _previousDatasource) || count != _previousDatasourceCount;
            _previousDatasource = Datasource;
            _previousDatasourceCount = count;

            // The grid can exist before the outer model is populated. Reload when
            // a new value was received. Compare identity first, then the
            // collection size for declarations that build new list instances.
            if (changed && InitialLoadDone)
                await ReloadAsync();
        }

        [Parameter]
        [EditorRequired]
        public IEnumerable<TItem> Datasource { get; set; } = [];

        /// <summary>
        /// -1 means nothing has been seen yet, so the first parameter set always counts as changed.
        /// </summary>
        private int _previousDatasourceCount = -1;
    }
}
