/*
 * Describes one table column and renders nothing itself. On initialization it registers with the
 * cascaded owner, and on dispose it removes itself. It keeps a snapshot of the parameters that
 * affect the header, and after each parameter update it notifies the owner only when that snapshot
 * differs. Changes to Value, Template, HeaderTemplate, Format or CellCssClass therefore never
 * trigger a notification.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Stingray.Components.DataTable.Base;
using Stingray.Components.DataTable.Dtos;

namespace Stingray.Components.DataTable
{
    /// <summary>
    /// Child component describing a DataTable column. Registers itself with the owning
    /// Stingray.DataTable via <see cref="IDataTableColumnOwner{TItem}"/>.
    /// </summary>
    public class StingrayDataColumn<TItem> : ComponentBase, IDisposable
    {
        /// <summary>
        /// Record struct equality compares every field, with strings compared by value, so
        /// re-sending identical parameters counts as no change.
        /// </summary>
        private HeaderState _lastHeaderState;

        [CascadingParameter]
        private IDataTableColumnOwner<TItem>? Owner { get; set; }

        [Parameter]
        public string? Name { get; set; }

        /// <summary>
        /// Whitespace-only values are skipped: Name "  " with SortKey "price" gives "price". With
        /// neither set, the Key is Title, which may be "".
        /// </summary>
        public string? Key => !string.IsNullOrWhiteSpace(Name)    ? Name
                              : !string.IsNullOrWhiteSpace(SortKey) ? SortKey
                              :                                       Title;

        [Parameter]
        public Func<TItem, object?>? Value { get; set; }

        [Parameter]
        public string? SortKey { get; set; }

        [Parameter]
        public string? Format { get; set; }

        [Parameter]
        public RenderFragment<TItem>? Template { get; set; }

        [Parameter]
        public RenderFragment? HeaderTemplate { get; set; }

        [Parameter]
        public ColumnFreezeEnumDto Freeze { get; set; }

        [Parameter]
        public string? Width { get; set; }

        [Parameter]
        public string? HeaderCssClass { get; set; }

        [Parameter]
        public string? CellCssClass { get; set; }

        [Parameter]
        public string Title { get; set; } = "";

        [Parameter]
        public bool Sortable { get; set; } = true;

        [Parameter]
        public bool Searchable { get; set; } = true;

        // -------------------------------------------------- lifecycle

        protected override void OnInitialized()
        {
            // Owner comes only from the cascading value of a table, so a column declared elsewhere
            // fails immediately.
            if (Owner is null)
            {
                throw new InvalidOperationException(
                    "StingrayDataColumn must be placed inside the <Columns> content of StingrayDataTable or StingrayDataTableOffline.");
            }

            Owner.AddColumn(this);
            // Snapshotting here means the OnParametersSet that follows initialization sees no
            // change and does not notify a second time.
            _lastHeaderState = CurrentHeaderState;
        }

        protected override void OnParametersSet()
        {
            var headerState = CurrentHeaderState;

            if (headerState == _lastHeaderState)
                return;

            _lastHeaderState = headerState;
            Owner?.NotifyColumnChanged();
        }

        private HeaderState CurrentHeaderState => new(
            Title,
            SortKey,
            Sortable,
            Searchable,
            HeaderCssClass,
            Freeze,
            Width,
            Name);

        private readonly record struct HeaderState(
            string Title,
            string? SortKey,
            bool Sortable,
            bool Searchable,
            string? HeaderCssClass,
            ColumnFreezeEnumDto Freeze,
            string? Width,
            string? Name);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // no visual output; columns only provide metadata.
        }

        /// <summary>
        /// The column is unregistered from the owner's list when it leaves the render tree.
        /// </summary>
        public void Dispose()
        {
            Owner?.RemoveColumn(this);
            GC.SuppressFinalize(this);
        }
    }
}
