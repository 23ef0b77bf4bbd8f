// -----------------------------------------------------------------------
// StingrayDataTable — online DataTable family member.
// Pulls paginated data through DataConsumer. The data shape is defined once by
// StingrayDataColumn.
// -----------------------------------------------------------------------
using Microsoft.AspNetCore.Components;
using Stingray.Components.DataTable.Base;
using Stingray.Components.DataTable.Dtos;

namespace Stingray.Components.DataTable
{
    /// <summary>
    /// Lets StingrayDataColumn children infer TItem from the table, so it need not be repeated on
    /// each column.
    /// </summary>
    [CascadingTypeParameter(nameof(TItem))]
    public class StingrayDataTable<TItem> : DataTableBase<TItem>
    {
        /// <summary>
        /// Incremented by every load; only the newest load may write results, errors or the loading
        /// flag.
        /// </summary>
        private int _requestId;
        private CancellationTokenSource? _loadCts;

        /// <summary>
        /// Server-side sorting is driven by SortKey, so a column without one cannot be sorted even
        /// if Sortable is set.
        /// </summary>
        protected override bool IsColumnSortable(StingrayDataColumn<TItem> column)
            => column.Sortable && !string.IsNullOrWhiteSpace(column.SortKey);

        protected override async Task LoadPageAsync()
        {
            if (DataConsumer is null)
            {
                SetLoadError("StingrayDataTable requires a DataConsumer.");
                if (OnLoadError.HasDelegate)
                    await OnLoadError.InvokeAsync(new InvalidOperationException(ErrorMessage));
                return;
            }

            var id = ++_requestId;
            // Cancels the previous in-flight request; its OperationCanceledException is then
            // ignored because its own source was cancelled.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            var cts = _loadCts = new CancellationTokenSource();

            SetLoading(true);
            // Renders the loading state before awaiting the consumer.
            StateHasChanged();

            try
            {
                var request = new DataTableRequestDto
                {
                    Page = CurrentPage,
                    PageSize = CurrentPageSize,
                    Search = EffectiveSearch,
                    SortKey = SortColumn?.SortKey,
                    SortDescending = SortDescending,
                    CancellationToken = cts.Token
                };

                var result = await DataConsumer(request);

                // Drops stale responses: if load 1 finishes after load 2 started, 1 != 2 and the
                // result is discarded.
                if (id != _requestId) return;

                // A null result is shown as an empty page with a total of 0.
                if (result is null)
                    SetPageResult([], 0);
                else
                    SetPageResult(result.Items ?? [], result.TotalCount);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Cancelled by a newer load or by Dispose — ignore. Any other cancellation, such
                // as a client's timeout, is a load error below.
            }
            catch (Exception ex)
            {
                // Errors from superseded loads are ignored for the same reason.
                if (id != _requestId) return;

                SetLoadError(ex);

                if (OnLoadError.HasDelegate)
                    await OnLoadError.InvokeAsync(ex);
            }
            finally
            {
                // Only the newest load clears the loading flag, so an older one finishing late
                // cannot hide a newer load's spinner.
                if (id == _requestId)
                {
                    SetLoading(false);
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Cancels any in-flight request before the base cleanup, so its late result never reaches
        /// a disposed table.
        /// </summary>
        public override void Dispose()
        {
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = null;

            base.Dispose();
        }

        [Parameter]
        [EditorRequired]
        public Func<DataTableRequestDto, Task<DataTableResultDto<TItem>>> DataConsumer { get; set; } = default!;
    }
}
