/*
 * Implements a Blazor table component that collects column definitions from child column
 * components, loads one page of root rows at a time through the derived class's LoadPageAsync, and
 * renders them as a table or a card grid with a toolbar, a status region and a pager. Column
 * order, visibility and widths are parameters that the component also rewrites itself and
 * publishes through their Changed callbacks. Cached column lists are dropped after each of those
 * changes. Selection is tracked by ItemKey, expansion by row key, and lazily loaded children sit
 * in a cache that every reload clears. The default sort and the first load run from
 * OnAfterRenderAsync, after the child columns have registered, and a JS module is attached in
 * table mode for column drag and resize.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Stingray.Components.DataTable.Dtos;

namespace Stingray.Components.DataTable.Base;

/// <summary>
/// Base data table component. It owns the row state, the pager, search, sorting, selection, expansion and column
/// configuration, and renders the table, card, toolbar and footer markup.
/// </summary>
/// <typeparam name="TItem">The row type.</typeparam>
public abstract class DataTableBase<TItem> : ComponentBase, IDataTableColumnOwner<TItem>, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Columns in registration order, added by child column components through AddColumn.
    /// OrderedColumns ranks them by ColumnOrder, and BuildColumnList then filters them by
    /// HiddenColumns.
    /// </summary>
    private readonly List<StingrayDataColumn<TItem>> _columns = new List<StingrayDataColumn<TItem>>();
    /// <summary>
    /// The first 8 of the 32 hex digits of a new Guid. It scopes the width CSS variables
    /// (--sdt-w-{id}-{index}) and the data-sdt-id attribute to this one table, so two tables on a
    /// page do not share variables.
    /// </summary>
    private readonly string _instanceId = Guid.NewGuid().ToString("N").Substring(0, 8);

    // Computed once, consumed by several templates; see InvalidateColumnList.
    private List<StingrayDataColumn<TItem>>? _visibleColumns;
    /// <summary>
    /// Freeze class and inline style for each visible column, built in one pass over ColumnList. A
    /// column's sticky offset depends on the widths of its same-side frozen neighbours, so the
    /// values cannot be computed column by column in isolation.
    /// </summary>
    private Dictionary<StingrayDataColumn<TItem>, ColumnPresentation>? _presentation;
    /// <summary>
    /// The order/visibility/width parameter instances the derived column values were built from, so
    /// <see cref="OnParametersSet"/> can tell when one was replaced and rebuild <see cref="ColumnList"/>.
    /// </summary>
    private IReadOnlyList<string>? _lastColumnOrder;
    /// <summary>
    /// These are compared by reference, not by content. The component's own publishers store the
    /// instance they hand out, so when the parent echoes that same list back, OnParametersSet sees
    /// no change. A new list with the same keys still triggers a rebuild.
    /// </summary>
    private IReadOnlyList<string>? _lastHiddenColumns;
    private IReadOnlyDictionary<string, string>? _lastColumnWidths;
    /// <summary>
    /// Set whenever a column registers, unregisters or reports a change. OnAfterRenderAsync
    /// consumes it to retry the default sort, because columns exist only after Columns has
    /// rendered.
    /// </summary>
    private bool _columnsDirty;
    /// <summary>
    /// Guards the step back to the last page in ReloadAsync, so the second LoadPageAsync cannot
    /// start another clamp.
    /// </summary>
    private bool _clamping;
    /// <summary>
    /// Cancels the pending debounce delay when another keystroke arrives. It is replaced on every
    /// input and cancelled in Dispose.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    // The root <table> element, handed to the column drag module.
    private ElementReference _tableElement;
    /// <summary>
    /// The imported JS module, loaded on first need by GetDragModuleAsync and disposed in
    /// DisposeAsync.
    /// </summary>
    private IJSObjectReference? _dragModule;
    /// <summary>
    /// The handle through which JavaScript calls the JSInvokable methods of this instance. It is
    /// created on demand by DragCallbackRef.
    /// </summary>
    private DotNetObjectReference<DataTableBase<TItem>>? _dragCallbackRef;
    /// <summary>
    /// True after the module's init has succeeded on the current table element. SyncDragModuleAsync
    /// compares it with whether table mode is on to decide whether to attach or detach.
    /// </summary>
    private bool _dragAttached;
    // Latches a failed module import so it is not retried on every render.
    private bool _dragModuleUnavailable;
    /// <summary>Minimum typed characters before a search term is applied.</summary>
    private int _minSearchCharacterCount;

    /// <summary>
    /// Used when PageSize is null. It is also the starting value of CurrentPageSize until
    /// OnInitialized copies _pageSize in.
    /// </summary>
    private const int DefaultPageSize = 10;
    /// <summary>
    /// Quiet period in milliseconds that OnSearchInputAsync waits before reloading, used when
    /// SearchDebounceMs is null.
    /// </summary>
    private const int DefaultSearchDebounceMs = 500;
    /// <summary>
    /// Number of page buttons PagerItems shows in its sliding window when MaxPageButtons is null.
    /// </summary>
    private const int DefaultMaxPageButtons = 5;
    /// <summary>
    /// Latches once ApplyDefaultSort has chosen a column. After that, later column changes never
    /// reapply the default over a sort the user picked.
    /// </summary>
    private bool _defaultSortApplied;
    /// <summary>
    /// The SelectedItems instance last received or last published. SyncSelectionFromParameter skips
    /// the rebuild while the parameter is still this same object.
    /// </summary>
    private IReadOnlyCollection<TItem>? _lastSelectedItems;
    /// <summary>
    /// One token source shared by all child loads started since the last ClearChildCache.
    /// Cancelling it abandons every load still in flight at once, for example when the page
    /// reloads.
    /// </summary>
    private CancellationTokenSource? _childCts;
    /// <summary>
    /// Hard cap on child-row depth, a runaway tree that revisits a row above cannot reach this. Real trees are shallow,
    /// so the cap is a backstop, not a feature.
    /// </summary>
    private const int MaxRowDepth = 64;

    /// <summary>
    /// Resolved from PageSize on every parameter pass, but it seeds CurrentPageSize only in
    /// OnInitialized. A later PageSize change therefore affects the options list, not the size in
    /// use.
    /// </summary>
    private int _pageSize = DefaultPageSize;
    /// <summary>
    /// Options for the page-size select. InitializeParameters appends _pageSize when it is missing,
    /// and an empty array hides the select entirely.
    /// </summary>
    private int[] _pageSizeOptions = DefaultPageSizeOptions;
    /// <summary>
    /// Resolved debounce delay, reread on every parameter pass.
    /// </summary>
    private int _searchDebounceMs = DefaultSearchDebounceMs;
    /// <summary>
    /// Resolved button budget. PagerItems raises it to at least 1.
    /// </summary>
    private int _maxPageButtons = DefaultMaxPageButtons;
    /// <summary>
    /// When false, BuildFooter leaves out the range summary span.
    /// </summary>
    private bool _showPaginationInformation = true;
    /// <summary>
    /// Resolved placeholder, also used as the search input's aria-label, so it must not end up
    /// empty.
    /// </summary>
    private string _searchPlaceholder = "";
    /// <summary>
    /// Selected rows keyed by ItemKey, each holding the latest object seen for its key. Keys
    /// persist across paging, so rows on other pages stay selected.
    /// </summary>
    private readonly Dictionary<object, TItem> _selected = new Dictionary<object, TItem>();
    /// <summary>
    /// Keys of expanded rows, as produced by RowKey. ReloadAsync clears it, so expansion does not
    /// survive paging, sorting or a search.
    /// </summary>
    private readonly HashSet<object> _expanded = new HashSet<object>();
    /// <summary>
    /// Load state and children for each row key, filled by ChildrenLoader. An entry exists from the
    /// moment a load starts, which is how concurrent loads for the same row are refused.
    /// </summary>
    private readonly Dictionary<object, ChildLoad> _childCache = new Dictionary<object, ChildLoad>();

    /// <summary>
    /// Used when PageSizeOptions is null.
    /// </summary>
    private static readonly int[] DefaultPageSizeOptions = { 10, 25, 50 };

    /// <summary>
    /// Fixed icon fragments. The integer passed to each builder call is a render-tree sequence
    /// number; it must stay constant for its call site so the diff can match frames between
    /// renders.
    /// </summary>
    private static readonly RenderFragment EmptyIcon = builder =>
        builder.AddMarkupContent(272, "<svg class=\"sdt-state-icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><rect x=\"3\" y=\"4.5\" width=\"18\" height=\"15\" rx=\"2\" stroke=\"currentColor\" stroke-width=\"1.4\"></rect>\n        <path d=\"M3 9.5h18M9 9.5v10M15 9.5v10\" stroke=\"currentColor\" stroke-width=\"1.4\"></path></svg>");

    /// <summary>
    /// Shown by EmptyStateContent instead of EmptyIcon when a search term is in effect and no
    /// template is given.
    /// </summary>
    private static readonly RenderFragment NoResultsIcon = builder =>
        builder.AddMarkupContent(273, "<svg class=\"sdt-state-icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"10.5\" cy=\"10.5\" r=\"6.5\" stroke=\"currentColor\" stroke-width=\"1.4\"></circle>\n        <path d=\"m15.5 15.5 5.5 5.5\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\"></path></svg>");

    /// <summary>
    /// Shown by ErrorStateContent when no ErrorTemplate is given.
    /// </summary>
    private static readonly RenderFragment ErrorIcon = builder =>
        builder.AddMarkupContent(274, "<svg class=\"sdt-state-icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"8.5\" stroke=\"currentColor\" stroke-width=\"1.4\"></circle>\n        <path d=\"M12 7.5v5.5\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\"></path>\n        <circle cx=\"12\" cy=\"16.25\" r=\".85\" fill=\"currentColor\"></circle></svg>");

    #region Parameters

    /// <summary>
    /// Markup holding the column components. BuildRenderTree renders it inside a cascading value of
    /// this table, so each column can register itself through IDataTableColumnOwner.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public RenderFragment? Columns { get; set; }

    /// <summary>
    /// Replaces the generated row in table mode. When it is set, BuildTable renders one template
    /// per page item, with no selection cell, expand cell, detail row or child rows.
    /// </summary>
    [Parameter] public RenderFragment<TItem>? RowTemplate { get; set; }
    /// <summary>
    /// Replaces only the label and value list inside each card. The checkbox, expand toggle, detail
    /// and nested child cards still render around it.
    /// </summary>
    [Parameter] public RenderFragment<TItem>? CardTemplate { get; set; }
    /// <summary>
    /// Two-way bound with ViewModeChanged. SetViewModeAsync also writes it locally, so the view
    /// switches even when no handler is bound.
    /// </summary>
    [Parameter] public ViewModeEnumDto ViewMode { get; set; }
    [Parameter] public EventCallback<ViewModeEnumDto> ViewModeChanged { get; set; }
    /// <summary>
    /// Shows the table and card buttons in the toolbar and counts toward ToolbarControlsVisible.
    /// </summary>
    [Parameter] public bool ShowViewToggle { get; set; }
    /// <summary>
    /// Only has an effect when ColumnChooserAvailable is true, meaning both popup delegates are
    /// cascaded.
    /// </summary>
    [Parameter] public bool ShowColumnChooser { get; set; }
    /// <summary>
    /// Passed through unchanged as the --_sdt-card-min-width variable.
    /// </summary>
    [Parameter] public string? CardMinWidth { get; set; }
    /// <summary>
    /// Written as the --_sdt-card-max-per-row variable and raised to at least 1 by RootStyle.
    /// </summary>
    [Parameter] public int? MaxCardCountPerRow { get; set; }
    /// <summary>
    /// Shown when the page has no rows and no search applies, or as the fallback when
    /// NoResultsTemplate is missing.
    /// </summary>
    [Parameter] public RenderFragment? EmptyTemplate { get; set; }
    /// <summary>
    /// Used for an empty result while EffectiveSearch is non-null. It falls back to EmptyTemplate,
    /// then to the built-in icon and text.
    /// </summary>
    [Parameter] public RenderFragment? NoResultsTemplate { get; set; }
    /// <summary>
    /// Replaces the built-in error icon, message and retry button.
    /// </summary>
    [Parameter] public RenderFragment? ErrorTemplate { get; set; }
    /// <summary>
    /// In this class it is raised only when a ChildrenLoader call fails, after the row has been
    /// marked Failed.
    /// </summary>
    [Parameter] public EventCallback<Exception> OnLoadError { get; set; }
    /// <summary>
    /// Replaces the default toolbar layout. It receives the search box, view toggle, card tools,
    /// chooser button and reset button as fragments that the template places itself.
    /// </summary>
    [Parameter] public RenderFragment<DataTableToolbarContext>? ToolbarTemplate { get; set; }
    /// <summary>
    /// Rendered in a full-width row below an expanded row, or inside an expanded card.
    /// </summary>
    [Parameter] public RenderFragment<TItem>? RowDetailTemplate { get; set; }
    /// <summary>
    /// Synchronous children taken from the host's own data. When it returns non-null for a row,
    /// ChildrenLoader is never called for that row.
    /// </summary>
    [Parameter] public Func<TItem, IEnumerable<TItem>>? ChildrenSelector { get; set; }
    /// <summary>
    /// Asynchronous children, fetched on first expand and cached until the next reload. The token
    /// is cancelled when the cache is cleared.
    /// </summary>
    [Parameter] public Func<TItem, CancellationToken, Task<IEnumerable<TItem>>>? ChildrenLoader { get; set; }
    /// <summary>
    /// Consulted only for rows without already known children. Returning false hides the chevron
    /// and stops a lazy load; leaving it null allows every row.
    /// </summary>
    [Parameter] public Func<TItem, bool>? IsRowExpandable { get; set; }
    /// <summary>
    /// Column keys in display order. Keys not listed keep declaration order after the listed ones;
    /// listed keys that match no column are ignored.
    /// </summary>
    [Parameter] public IReadOnlyList<string>? ColumnOrder { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> ColumnOrderChanged { get; set; }
    /// <summary>
    /// Keys of columns left out of ColumnList, matched against each column's Key.
    /// </summary>
    [Parameter] public IReadOnlyList<string>? HiddenColumns { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> HiddenColumnsChanged { get; set; }
    /// <summary>
    /// Also gates header dragging, MoveColumnAsync and MoveColumnToAsync, not only the chooser's
    /// buttons.
    /// </summary>
    [Parameter] public bool AllowColumnReorder { get; set; } = true;
    /// <summary>
    /// Switches cell widths to per-index CSS variables and adds a resize handle to each header
    /// while the table is enabled.
    /// </summary>
    [Parameter] public bool AllowColumnResize { get; set; }
    /// <summary>
    /// Width overrides by column key, as CSS lengths. A blank value falls back to the column's
    /// declared Width.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<string, string>? ColumnWidths { get; set; }
    [Parameter] public EventCallback<IReadOnlyDictionary<string, string>> ColumnWidthsChanged { get; set; }
    /// <summary>
    /// Effective only when InjectedCellsAllowed is true; SyncSelectionFromParameter throws when it
    /// is on without ItemKey.
    /// </summary>
    [Parameter] public bool ShowSelectionColumn { get; set; }
    /// <summary>
    /// Stable identity for a row. Selection requires it. Without it, expansion and the child cache
    /// fall back to object identity through ReferenceKey.
    /// </summary>
    [Parameter] public Func<TItem, object>? ItemKey { get; set; }
    /// <summary>
    /// Read by reference: only a new collection instance replaces the internal selection, as
    /// described on SyncSelectionFromParameter.
    /// </summary>
    [Parameter] public IReadOnlyCollection<TItem>? SelectedItems { get; set; } = Array.Empty<TItem>();
    [Parameter] public EventCallback<IReadOnlyCollection<TItem>> SelectedItemsChanged { get; set; }
    /// <summary>
    /// Rows for which this returns false get a disabled checkbox and are skipped both by select-all
    /// and by the header state count.
    /// </summary>
    [Parameter] public Func<TItem, bool>? IsRowSelectable { get; set; }
    /// <summary>
    /// Null means DefaultPageSize.
    /// </summary>
    [Parameter] public int? PageSize { get; set; }
    /// <summary>
    /// Null means DefaultPageSizeOptions; an empty array hides the page-size select.
    /// </summary>
    [Parameter] public int[]? PageSizeOptions { get; set; }
    /// <summary>
    /// Matched case-insensitively against each column's SortKey first, then its Title. If
    /// IsColumnSortable rejects the match, the table stays unsorted.
    /// </summary>
    [Parameter] public string? DefaultSortKey { get; set; }
    [Parameter] public bool DefaultSortDescending { get; set; }
    /// <summary>
    /// When false, SearchBox yields an empty fragment, including the one handed to ToolbarTemplate.
    /// </summary>
    [Parameter] public bool ShowSearch { get; set; } = true;
    [Parameter] public string? SearchPlaceHolder { get; set; }
    /// <summary>
    /// Null means DefaultSearchDebounceMs.
    /// </summary>
    [Parameter] public int? SearchDebounceMs { get; set; }

    /// <summary>Minimum typed characters before a search term is applied. Shorter terms load the unfiltered data.</summary>
    [Parameter] public int? MinSearchCharacterCount { get; set; }

    /// <summary>
    /// Null means true.
    /// </summary>
    [Parameter] public bool? ShowPaginationInformation { get; set; }
    /// <summary>
    /// Null means DefaultMaxPageButtons.
    /// </summary>
    [Parameter] public int? MaxPageButtons { get; set; }
    /// <summary>
    /// Invoked with the clicked row or card's item. Clicks in the selection and expand cells stop
    /// propagating, so they never reach it.
    /// </summary>
    [Parameter] public EventCallback<TItem> OnRowClick { get; set; }
    /// <summary>
    /// Extra classes for each row or card, joined with the built-in state classes.
    /// </summary>
    [Parameter] public Func<TItem, string>? RowClass { get; set; }
    /// <summary>
    /// Appended to the root element's class list.
    /// </summary>
    [Parameter] public string? CssClass { get; set; } = "";
    /// <summary>
    /// Appended to the table element's class list.
    /// </summary>
    [Parameter] public string? TableCssClass { get; set; } = "";
    /// <summary>
    /// Non-blank text adds a screen-reader caption and turns the scroll wrapper into a labelled
    /// region.
    /// </summary>
    [Parameter] public string? Caption { get; set; }
    /// <summary>
    /// Height and MaxHeight are passed through RootStyle as CSS variables.
    /// </summary>
    [Parameter] public string? Height { get; set; }
    [Parameter] public string? MaxHeight { get; set; }
    /// <summary>
    /// Disables controls in the markup and also makes the handlers return early. A programmatic
    /// SortByAsync, GoToPageAsync, SetPageSizeAsync or SetExpandedAsync therefore does nothing
    /// while it is set.
    /// </summary>
    [Parameter] public bool IsDisabled { get; set; }

    /// <summary>
    /// Optional. GetDisplayString returns the English key text when this is missing or has no
    /// entry.
    /// </summary>
    [CascadingParameter] protected IStringLocalizer? Loc { get; set; }

    /// <summary>
    /// Used in this class only to import the drag module.
    /// </summary>
    [Inject] protected IJSRuntime JSRuntime { get; set; } = null!;

    /// <summary>The popup host's content setter, by cascade name first, then by type.</summary>
    protected Action<RenderFragment, string>? SetRenderFragment => NamedSetRenderFragment ?? TypedSetRenderFragment;

    /// <summary>The popup host's visibility toggle, by cascade name first, then by type.</summary>
    protected Action<bool>? ToggleDialog => NamedToggleDialog ?? TypedToggleDialog;

    /// <summary>
    /// SetRenderFragment prefers this named cascade over the unnamed one below, so a layout that
    /// cascades several delegates of this type can mark the one meant for the table.
    /// </summary>
    [CascadingParameter(Name = "StingrayDataTable.SetRenderFragment")]
    private Action<RenderFragment, string>? NamedSetRenderFragment { get; set; }

    /// <summary>
    /// Matched by type alone, so any cascaded Action&lt;RenderFragment, string&gt; in scope fills
    /// it.
    /// </summary>
    [CascadingParameter]
    private Action<RenderFragment, string>? TypedSetRenderFragment { get; set; }

    /// <summary>
    /// Preferred over the unnamed cascade below by ToggleDialog.
    /// </summary>
    [CascadingParameter(Name = "StingrayDataTable.ToggleDialog")]
    private Action<bool>? NamedToggleDialog { get; set; }

    /// <summary>
    /// Matched by type alone, like the unnamed content setter.
    /// </summary>
    [CascadingParameter]
    private Action<bool>? TypedToggleDialog { get; set; }

    #endregion

    /// <summary>
    /// The current visible page, fetched by whichever mode this component is in. Everything downstream of the fetch
    /// (formatting, templates, selection) reads this rather than distinguishing local from server.
    /// </summary>
    public IReadOnlyList<TItem> CurrentPageItems => PageItems;

    /// <summary>
    /// Fetches the current page into <see cref="PageItems"/> and <see cref="TotalCount"/>. Implemented by the derived
    /// component, which decides whether it fetches from a local collection or a callback.
    /// </summary>
    protected abstract Task LoadPageAsync();

    /// <summary>The total number of records matching the current search, across all pages.</summary>
    public int TotalCount { get; protected set; }

    /// <summary>The column the data is currently sorted by, or <c>null</c> when unsorted.</summary>
    public StingrayDataColumn<TItem>? SortColumn { get; private set; }

    /// <summary>Whether sorting is descending.</summary>
    public bool SortDescending { get; private set; }

    /// <summary>The 1-based page currently being displayed.</summary>
    public int CurrentPage { get; protected set; } = 1;

    /// <summary>The number of rows shown per page.</summary>
    public int CurrentPageSize { get; protected set; } = DefaultPageSize;

    /// <summary>
    /// Only the root rows of the current page. Child rows are added at render time by VisibleRows
    /// or CardFor.
    /// </summary>
    protected List<TItem> PageItems { get; private set; } = new List<TItem>();

    /// <summary>
    /// Raw text of the search box. EffectiveSearch decides whether it actually filters.
    /// </summary>
    protected string SearchValue { get; set; } = "";

    /// <summary>
    /// Set by the derived class through SetLoading. It drives the overlay, the busy classes and the
    /// loading text in the empty state.
    /// </summary>
    protected bool IsLoading { get; private set; }
    /// <summary>
    /// Non-null means the error state renders in place of the rows.
    /// </summary>
    protected string? ErrorMessage { get; private set; }
    /// <summary>
    /// Kept for the exception overload of SetLoadError, and cleared when the string overload or
    /// SetPageResult runs.
    /// </summary>
    protected Exception? LoadException { get; private set; }

    /// <summary>
    /// Set just before the first ReloadAsync in OnAfterRenderAsync. Nothing loads until after a
    /// render, when the column components have registered.
    /// </summary>
    protected bool InitialLoadDone { get; private set; }

    /// <summary>A short id unique to this instance, used to scope the column width CSS variables.</summary>
    protected string InstanceId => _instanceId;

    /// <summary>Whether the table is showing as cards instead of as a table.</summary>
    protected bool CardsMode => ViewMode == ViewModeEnumDto.Cards;

    #region Columns

    /// <summary>The visible columns in their effective order.</summary>
    protected IReadOnlyList<StingrayDataColumn<TItem>> ColumnList => _visibleColumns ??= BuildColumnList();

    /// <summary>
    /// Filters OrderedColumns by HiddenColumns. With no hidden keys it returns the ordered list as
    /// it is.
    /// </summary>
    private List<StingrayDataColumn<TItem>> BuildColumnList()
    {
        var hidden = HiddenColumns;
        return hidden is { Count: > 0 }
            ? OrderedColumns().Where(c => !hidden.Contains(c.Key)).ToList()
            : OrderedColumns();
    }

    /// <summary>
    /// Built lazily from ColumnList on the first FreezeCssClass or CellStyleFor call of a render
    /// pass.
    /// </summary>
    private Dictionary<StingrayDataColumn<TItem>, ColumnPresentation> Presentation =>
        _presentation ??= BuildPresentation(ColumnList);

    /// <summary>
    /// Each column's position in the visible list is passed along, because both the edge test and
    /// the sticky offset sum depend on it.
    /// </summary>
    private Dictionary<StingrayDataColumn<TItem>, ColumnPresentation> BuildPresentation(IReadOnlyList<StingrayDataColumn<TItem>> visible)
    {
        var presentation = new Dictionary<StingrayDataColumn<TItem>, ColumnPresentation>(visible.Count);
        for (var i = 0; i < visible.Count; i++)
        {
            presentation[visible[i]] = new ColumnPresentation(
                BuildFreezeCssClass(visible, visible[i], i),
                BuildCellStyle(visible, visible[i], i));
        }
        return presentation;
    }

    /// <summary>
    /// Drops both caches. Presentation depends on the visible list and on the widths, so any change
    /// to columns, order, visibility or widths must call this.
    /// </summary>
    private void InvalidateColumnList()
    {
        _visibleColumns = null;
        _presentation = null;
    }

    /// <summary>
    /// For a column that is not visible, this falls back to an index-less build, which gives the
    /// plain freeze class without the edge class, or null when the column is unfrozen.
    /// </summary>
    protected string? FreezeCssClass(StingrayDataColumn<TItem> column) =>
        Presentation.TryGetValue(column, out var presentation)
            ? presentation.CssClass
            : BuildFreezeCssClass(ColumnList, column, -1);

    /// <summary>
    /// The same fallback as FreezeCssClass. Index -1 gives a plain width declaration and a zero
    /// sticky offset.
    /// </summary>
    protected string? CellStyleFor(StingrayDataColumn<TItem> column) =>
        Presentation.TryGetValue(column, out var presentation)
            ? presentation.Style
            : BuildCellStyle(ColumnList, column, -1);

    /// <summary>
    /// A start-frozen column gets the edge class only if no start-frozen column follows it; an
    /// end-frozen column only if none precedes it. E.g. [A start, B start, C, D end]: A gets no
    /// edge, B gets sdt-frozen-edge-start, D gets sdt-frozen-edge-end.
    /// </summary>
    private static string? BuildFreezeCssClass(IReadOnlyList<StingrayDataColumn<TItem>> visible, StingrayDataColumn<TItem> column, int index)
    {
        if (column.Freeze == ColumnFreezeEnumDto.None) return null;

        var start = column.Freeze == ColumnFreezeEnumDto.Start;
        var side = start ? "start" : "end";
        // The innermost frozen column of a side gets the edge class.
        return index >= 0 && !AnyFrozen(visible, column.Freeze, start ? index + 1 : 0, start ? visible.Count : index)
            ? "sdt-frozen sdt-frozen-" + side + " sdt-frozen-edge-" + side
            : "sdt-frozen sdt-frozen-" + side;
    }

    /// <summary>
    /// A non-blank override from ColumnWidths wins; otherwise the column's declared Width is used,
    /// which may itself be null or blank.
    /// </summary>
    private string? EffectiveWidth(StingrayDataColumn<TItem> column)
    {
        return ColumnWidths is { Count: > 0 }
               && ColumnWidths.TryGetValue(column.Key, out var width)
               && !string.IsNullOrWhiteSpace(width)
            ? width
            : column.Width;
    }

    /// <summary>
    /// Without resizing, or without an index, this is the plain width or null. With resizing, the
    /// width becomes the fallback of an instance- and index-scoped CSS variable that overrides it
    /// once set. E.g. instance ab12cd34, index 2, width 120px gives var(--sdt-w-ab12cd34-2,120px),
    /// with auto when no width is known.
    /// </summary>
    private string? WidthExpression(StingrayDataColumn<TItem> column, int index)
    {
        var width = EffectiveWidth(column);
        var hasWidth = !string.IsNullOrWhiteSpace(width);
        if (!AllowColumnResize || index < 0) return hasWidth ? width : null;
        return $"var(--sdt-w-{_instanceId}-{index},{(hasWidth ? width : "auto")})";
    }

    /// <summary>
    /// Returns null when a column has neither a width nor a freeze. With resizing only width is
    /// written; without it, width and min-width get the same value.
    /// </summary>
    private string? BuildCellStyle(IReadOnlyList<StingrayDataColumn<TItem>> visible, StingrayDataColumn<TItem> column, int index)
    {
        var width = WidthExpression(column, index);
        if (width == null && column.Freeze == ColumnFreezeEnumDto.None) return null;

        var declarations = new List<string>(2);
        if (width != null)
            declarations.Add(AllowColumnResize && index >= 0 ? "width:" + width : "width:" + width + ";min-width:" + width);

        // A sticky column's inset is the sum of the widths of same-side frozen columns between it
        // and its edge: those before it for start, those after it for end. Columns without a known
        // width add nothing. E.g. start-frozen A (100px), B (no width), C: C gets
        // inset-inline-start:calc(100px), and A gets 0px.
        if (column.Freeze != ColumnFreezeEnumDto.None)
        {
            var start = column.Freeze == ColumnFreezeEnumDto.Start;
            var offsets = new List<string>();
            if (index >= 0)
            {
                var from = start ? 0 : index + 1;
                var to = start ? index : visible.Count;
                for (var i = from; i < to; i++)
                {
                    if (visible[i].Freeze != column.Freeze) continue;
                    if (string.IsNullOrWhiteSpace(EffectiveWidth(visible[i]))) continue;
                    offsets.Add(WidthExpression(visible[i], i)!);
                }
            }
            // Several widths are added inside one calc(), e.g. calc(100px + 80px). Under resizing
            // they are var() expressions, so the offset follows a resized neighbour.
            var offset = offsets.Count == 0 ? "0px" : "calc(" + string.Join(" + ", offsets) + ")";
            declarations.Add(start ? "inset-inline-start:" + offset : "inset-inline-end:" + offset);
        }
        return string.Join(";", declarations);
    }

    /// <summary>
    /// Checks the half-open range from &lt;= i &lt; to for a column frozen to the given side.
    /// </summary>
    private static bool AnyFrozen(IReadOnlyList<StingrayDataColumn<TItem>> visible, ColumnFreezeEnumDto freeze, int from, int to)
    {
        for (var i = from; i < to; i++)
        {
            if (visible[i].Freeze == freeze) return true;
        }
        return false;
    }

    /// <summary>Whether a popup host is cascaded to show the column chooser in.</summary>
    public bool ColumnChooserAvailable => SetRenderFragment != null && ToggleDialog != null;

    /// <summary>
    /// Throws rather than doing nothing, because the panel has nowhere to render without both host
    /// delegates. It hands over the panel with a localized title, then asks the host to show it.
    /// </summary>
    public void OpenColumnChooser()
    {
        if (!ColumnChooserAvailable)
        {
            throw new InvalidOperationException(
                $"{GetType().Name}.{nameof(OpenColumnChooser)}() needs a popup host. Cascade " +
                "Action<RenderFragment, string> as \"StingrayDataTable.SetRenderFragment\" and " +
                "Action<bool> as \"StingrayDataTable.ToggleDialog\" from your layout — the " +
                "component hands the panel to the first and calls the second to show it. Both are matched unnamed by type as well. The README's \"Column configuration\" section has the layout snippet.");
        }
        SetRenderFragment!.Invoke(ColumnChooserContent, GetDisplayString("Columns"));
        ToggleDialog!.Invoke(true);
    }

    /// <summary>
    /// Count of columns currently shown, after ordering and hiding.
    /// </summary>
    public int VisibleColumnCount => ColumnList.Count;

    /// <summary>Re-renders the chooser panel in the popup host, if there is one.</summary>
    public void RefreshColumnChooser()
    {
        // Hands the host a fresh panel fragment, so an open chooser reflects changes made
        // elsewhere, such as a header drag. Without a host it does nothing.
        SetRenderFragment?.Invoke(ColumnChooserContent, GetDisplayString("Columns"));
    }

    /// <summary>
    /// Null HiddenColumns means every column is shown.
    /// </summary>
    public bool IsColumnVisible(StingrayDataColumn<TItem> column) =>
        HiddenColumns == null || !HiddenColumns.Contains(column.Key);

    /// <summary>Shows or hides a column. The last visible column cannot be hidden.</summary>
    public Task SetColumnVisibleAsync(StingrayDataColumn<TItem> column, bool visible)
    {
        // All column configuration is refused while two columns share a key, because the hidden,
        // order and width data are keyed by Key and would apply to both columns.
        if (DuplicateColumnKey() != null) return Task.CompletedTask;
        // Keeps at least one column visible; a request to hide the last one is ignored.
        if (!visible && ColumnList.Count <= 1) return Task.CompletedTask;

        // Works on a fresh ordinal set, so the parent's list is never mutated and a repeated key
        // collapses to one.
        var hidden = new HashSet<string>(HiddenColumns ?? Array.Empty<string>(), StringComparer.Ordinal);
        if (visible)
            hidden.Remove(column.Key);
        else
            hidden.Add(column.Key);

        // The new instance is stored both as the parameter and as _lastHiddenColumns, so the
        // parent echoing it back does not count as a change.
        IReadOnlyList<string> published = [.. hidden];
        HiddenColumns = published;
        _lastHiddenColumns = published;
        InvalidateColumnList();
        // Renders locally so the change shows even when no HiddenColumnsChanged handler is bound.
        StateHasChanged();
        return HiddenColumnsChanged.HasDelegate ? HiddenColumnsChanged.InvokeAsync(published) : Task.CompletedTask;
    }

    /// <summary>Swaps a column with its nearest neighbour of the same freeze side in <paramref name="direction"/>.</summary>
    public Task MoveColumnAsync(StingrayDataColumn<TItem> column, int direction)
    {
        // Refused when reordering is off or keys are ambiguous, the same as the other column
        // configuration methods.
        if (!AllowColumnReorder || DuplicateColumnKey() != null) return Task.CompletedTask;

        // Works on all declared columns, hidden ones included, and publishes the complete key
        // order.
        var order = OrderedColumns();
        var target = SwapTargetIndex(order, column, direction);
        if (target < 0) return Task.CompletedTask;

        var index = order.IndexOf(column);
        (order[index], order[target]) = (order[target], order[index]);
        return PublishColumnOrder(order);
    }

    /// <summary>
    /// Tests the same swap MoveColumnAsync would perform, on all declared columns.
    /// </summary>
    public bool CanMoveColumn(StingrayDataColumn<TItem> column, int direction) =>
        SwapTargetIndex(OrderedColumns(), column, direction) >= 0;

    /// <summary>
    /// A header is draggable only when another visible column shares its freeze side, since
    /// MoveColumnToAsync refuses moves across sides.
    /// </summary>
    protected bool CanDragHeader(StingrayDataColumn<TItem> column) =>
        AllowColumnReorder && HasFreezePeer(ColumnList, column);

    /// <summary>
    /// Steps from the column by direction until it finds a column with the same Freeze. E.g. [A
    /// start, B none, C none, D start]: +1 from A returns 3, +1 from B returns 2, +1 from C returns
    /// -1. A zero direction is rejected because the loop would never advance.
    /// </summary>
    internal static int SwapTargetIndex(List<StingrayDataColumn<TItem>> order, StingrayDataColumn<TItem> column, int direction)
    {
        if (direction == 0) return -1;
        var index = order.IndexOf(column);
        if (index < 0) return -1;

        for (var i = index + direction; i >= 0 && i < order.Count; i += direction)
        {
            if (order[i].Freeze == column.Freeze) return i;
        }
        return -1;
    }

    /// <summary>
    /// True if any other column in the list, compared by reference, has the same freeze side.
    /// </summary>
    private static bool HasFreezePeer(IReadOnlyList<StingrayDataColumn<TItem>> columns, StingrayDataColumn<TItem> column)
    {
        for (var i = 0; i < columns.Count; i++)
        {
            if (!ReferenceEquals(columns[i], column) && columns[i].Freeze == column.Freeze) return true;
        }
        return false;
    }

    /// <summary>Moves a column to the position of <paramref name="target"/>, within the same freeze side.</summary>
    public Task MoveColumnToAsync(StingrayDataColumn<TItem> column, StingrayDataColumn<TItem> target)
    {
        // Refuses moves onto itself and moves across freeze sides, so frozen and unfrozen groups
        // stay intact.
        if (ReferenceEquals(column, target) || column.Freeze != target.Freeze) return Task.CompletedTask;
        if (!AllowColumnReorder || DuplicateColumnKey() != null) return Task.CompletedTask;

        var order = OrderedColumns();
        var from = order.IndexOf(column);
        var to = order.IndexOf(target);
        if (from < 0 || to < 0) return Task.CompletedTask;

        // Removing and then inserting at the target's original index puts the column after the
        // target when moving right and before it when moving left. E.g. [A,B,C,D], A onto C gives
        // [B,C,A,D]; D onto B gives [A,D,B,C].
        order.RemoveAt(from);
        order.Insert(to, column);
        return PublishColumnOrder(order);
    }

    /// <summary>
    /// Entry point for JavaScript through DragCallbackRef. Keys are matched ordinally against the
    /// declared columns, and an unknown key ends the call.
    /// </summary>
    [JSInvokable]
    public async Task MoveColumnToKeyAsync(string columnKey, string targetKey)
    {
        if (DuplicateColumnKey() != null) return;
        var column = _columns.FirstOrDefault(c => string.Equals(c.Key, columnKey, StringComparison.Ordinal));
        var target = _columns.FirstOrDefault(c => string.Equals(c.Key, targetKey, StringComparison.Ordinal));
        if (column == null || target == null) return;

        await MoveColumnToAsync(column, target);
        // Refreshes the chooser after the move, because this call comes from script rather than
        // from the chooser itself.
        RefreshColumnChooser();
    }

    /// <summary>Sets a column's width; an empty width removes the override.</summary>
    public Task SetColumnWidthAsync(StingrayDataColumn<TItem> column, string? width)
    {
        // Refused while keys are ambiguous, like the other configuration methods.
        if (DuplicateColumnKey() != null) return Task.CompletedTask;

        // Copies into a new ordinal dictionary, so the parent's dictionary is never changed in
        // place.
        var widths = ColumnWidths == null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(ColumnWidths, StringComparer.Ordinal);
        // A blank width removes the key, so EffectiveWidth falls back to the declared Width.
        if (string.IsNullOrWhiteSpace(width))
            widths.Remove(column.Key);
        else
            widths[column.Key] = width;
        return PublishColumnWidths(widths);
    }

    /// <summary>
    /// JavaScript entry point for a pixel width, rounded to whole pixels: e.g. 123.6 becomes
    /// "124px". A null width clears the override.
    /// </summary>
    [JSInvokable]
    public Task SetColumnWidthByKeyAsync(string columnKey, double? widthPx)
    {
        if (DuplicateColumnKey() != null) return Task.CompletedTask;

        var column = _columns.FirstOrDefault(c => string.Equals(c.Key, columnKey, StringComparison.Ordinal));
        if (column == null) return Task.CompletedTask;

        var width = widthPx is { } px ? $"{Math.Round(px)}px" : null;
        return SetColumnWidthAsync(column, width);
    }

    /// <summary>
    /// Same order as the other publishers: set the parameter, remember the instance so
    /// OnParametersSet sees no change, drop the caches, render, then notify.
    /// </summary>
    private Task PublishColumnWidths(Dictionary<string, string> widths)
    {
        ColumnWidths = widths;
        _lastColumnWidths = widths;
        InvalidateColumnList();
        StateHasChanged();
        return ColumnWidthsChanged.HasDelegate ? ColumnWidthsChanged.InvokeAsync(widths) : Task.CompletedTask;
    }

    /// <summary>
    /// Publishes every declared key, hidden ones included, so the stored order stays complete.
    /// </summary>
    private Task PublishColumnOrder(List<StingrayDataColumn<TItem>> order)
    {
        var keys = order.Select(c => c.Key).ToList();
        ColumnOrder = keys;
        _lastColumnOrder = keys;
        InvalidateColumnList();
        StateHasChanged();
        return ColumnOrderChanged.HasDelegate ? ColumnOrderChanged.InvokeAsync(keys) : Task.CompletedTask;
    }

    /// <summary>Whether the order, visibility or widths differ from the declared columns.</summary>
    public bool ColumnsRearranged =>
        ColumnOrder is { Count: > 0 } || HiddenColumns is { Count: > 0 } || ColumnWidths is { Count: > 0 };

    /// <summary>
    /// Clears all three overrides locally first, then notifies each bound parent in turn. The
    /// parents receive empty collections rather than null, and ColumnsRearranged treats empty and
    /// null alike.
    /// </summary>
    public async Task ResetColumnsAsync()
    {
        ColumnOrder = null;
        HiddenColumns = null;
        ColumnWidths = null;
        _lastColumnOrder = null;
        _lastHiddenColumns = null;
        _lastColumnWidths = null;
        InvalidateColumnList();
        StateHasChanged();

        if (ColumnOrderChanged.HasDelegate) await ColumnOrderChanged.InvokeAsync(Array.Empty<string>());
        if (HiddenColumnsChanged.HasDelegate) await HiddenColumnsChanged.InvokeAsync(Array.Empty<string>());
        if (ColumnWidthsChanged.HasDelegate)
            await ColumnWidthsChanged.InvokeAsync(new Dictionary<string, string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// Plain text for attributes, since a HeaderTemplate cannot go into an attribute. It falls back
    /// to the key when the title is blank.
    /// </summary>
    internal static string ColumnLabelText(StingrayDataColumn<TItem> column) =>
        string.IsNullOrWhiteSpace(column.Title) ? column.Key : column.Title;

    /// <summary>All declared columns, ranked by <see cref="ColumnOrder"/>; unlisted ones follow in declaration order.</summary>
    public List<StingrayDataColumn<TItem>> OrderedColumns()
    {
        // Returns a fresh list every time, so callers such as MoveColumnAsync may reorder it in
        // place.
        if (ColumnOrder is not { Count: > 0 }) return _columns.ToList();

        // TryAdd keeps the first position of a repeated key. E.g. ColumnOrder [c, a] with declared
        // [a, b, c]: c ranks 0, a ranks 1, b is unlisted and ranks int.MaxValue, giving [c, a, b].
        var rank = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < ColumnOrder.Count; i++)
            rank.TryAdd(ColumnOrder[i], i);

        return _columns
            .Select((c, declared) => (Column: c, Declared: declared))
            .OrderBy(x => rank.TryGetValue(x.Column.Key, out var position) ? position : int.MaxValue)
            .ThenBy(x => x.Declared)
            .Select(x => x.Column)
            .ToList();
    }

    /// <summary>The first key shared by more than one column, or <c>null</c>. Column configuration is off while one exists.</summary>
    internal string? DuplicateColumnKey() =>
        _columns.GroupBy(c => c.Key, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1)?.Key;

    /// <summary>
    /// Ignores a second registration of the same instance. Marking the columns dirty lets the next
    /// OnAfterRenderAsync retry the default sort.
    /// </summary>
    void IDataTableColumnOwner<TItem>.AddColumn(StingrayDataColumn<TItem> column)
    {
        if (_columns.Contains(column)) return;
        _columns.Add(column);
        _columnsDirty = true;
        InvalidateColumnList();
    }

    void IDataTableColumnOwner<TItem>.RemoveColumn(StingrayDataColumn<TItem> column)
    {
        if (!_columns.Remove(column)) return;
        // Clears the sort when its column leaves, so the sort never points at a column that is no
        // longer registered.
        if (SortColumn == column) SortColumn = null;
        _columnsDirty = true;
        InvalidateColumnList();
    }

    /// <summary>
    /// Any reported change to a column may affect keys, widths, freeze or sortability, so both
    /// caches and the dirty flag are reset.
    /// </summary>
    void IDataTableColumnOwner<TItem>.NotifyColumnChanged()
    {
        _columnsDirty = true;
        InvalidateColumnList();
    }

    #endregion

    /// <summary>
    /// Inline settings on the root element, <c>Height</c> and <c>MaxHeight</c> pin the sticky header, <c>CardMinWidth</c>
    /// and <c>MaxCardCountPerRow</c> shape the card grid. They are passed as CSS variables. <c>null</c> when none is given.
    /// </summary>
    protected string? RootStyle
    {
        // Returns null, which drops the style attribute, when no setting is given. E.g. Height
        // 400px and MaxCardCountPerRow 0 give --_sdt-height:400px;--_sdt-card-max-per-row:1.
        get
        {
            if (Height == null && MaxHeight == null && CardMinWidth == null && MaxCardCountPerRow == null)
                return null;

            var declarations = new List<string>(4);
            if (Height != null) declarations.Add("--_sdt-height:" + Height);
            if (MaxHeight != null) declarations.Add("--_sdt-max-height:" + MaxHeight);
            if (CardMinWidth != null) declarations.Add("--_sdt-card-min-width:" + CardMinWidth);
            if (MaxCardCountPerRow is { } max)
                declarations.Add($"--_sdt-card-max-per-row:{Math.Max(1, max)}");

            return string.Join(";", declarations);
        }
    }

    /// <summary>
    /// Whether the selection and expand cells can be drawn: always in cards mode, and in table mode only when no
    /// <c>RowTemplate</c> replaces the row.
    /// </summary>
    protected bool InjectedCellsAllowed => CardsMode || RowTemplate == null;

    /// <summary>The selection control sits in its own leftmost column, but never beside a row template, which draws its own cells.</summary>
    protected bool SelectionColumnVisible => ShowSelectionColumn && InjectedCellsAllowed;

    /// <summary>The header checkbox's state for the current page.</summary>
    public SelectAllStateEnumDto SelectAllState => SelectAllStateFor(PageItems);

    /// <summary>
    /// The header checkbox's state, derived from whether <em>every</em> selectable row in <paramref name="rows"/> is
    /// selected. Rows the host cannot select count toward neither, otherwise a disabled row would leave the header
    /// unable to ever read All.
    /// </summary>
    protected SelectAllStateEnumDto SelectAllStateFor(IReadOnlyList<TItem> rows)
    {
        // E.g. five rows, one not selectable, and three of the other four selected gives Some; all
        // four selected gives All; a page of only unselectable rows gives None.
        var selectable = 0;
        var selected = 0;
        foreach (var item in rows)
        {
            if (!CanSelect(item)) continue;
            selectable++;
            if (IsSelected(item)) selected++;
        }
        return selectable == 0 || selected == 0 ? SelectAllStateEnumDto.None
            : selected == selectable ? SelectAllStateEnumDto.All
            : SelectAllStateEnumDto.Some;
    }

    /// <summary>The expand column shows for tables with detail content, hierarchy or both.</summary>
    protected bool ExpandColumnVisible =>
        (RowDetailTemplate != null || ChildrenSelector != null || ChildrenLoader != null)
        && InjectedCellsAllowed;

    /// <summary>The visible columns that participate in sorting.</summary>
    protected IReadOnlyList<StingrayDataColumn<TItem>> SortableColumns => [.. ColumnList.Where(IsColumnSortable)];

    /// <summary>Whether <paramref name="column"/> participates in sorting. Sortability is a policy of the table rather than of the column.</summary>
    protected abstract bool IsColumnSortable(StingrayDataColumn<TItem> column);

    /// <summary>
    /// Every visible row depth first. This is what the table renders.
    /// </summary>
    protected IEnumerable<RowRenderInfo> VisibleRows
    {
        get
        {
            // Each root starts at depth 0 with an empty ancestor chain. The sequence is lazy, so a
            // caller that needs it twice should materialise it, as BuildRenderTree does.
            foreach (var root in PageItems)
            {
                foreach (var row in Flatten(root, 0, AncestorChain.Empty))
                    yield return row;
            }
        }
    }

    /// <summary>
    /// The wrapper's maximum child-row depth, as a CSS custom property, so the child-row rules in the stylesheet can
    /// read it per table.
    /// </summary>
    protected static string TableWrapperStyle(IReadOnlyList<RowRenderInfo> rows)
    {
        // E.g. rows at depths 0, 1, 2, 1 give --sdt-max-depth:2; an empty list gives 0.
        var maxDepth = 0;
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i].Depth > maxDepth) maxDepth = rows[i].Depth;
        }
        return $"--sdt-max-depth:{maxDepth}";
    }

    /// <summary>
    /// The children of <paramref name="item"/>. A host that models the hierarchy in its collection passes
    /// <see cref="ChildrenSelector"/>; otherwise this reads the cache <see cref="ChildrenLoader"/> fills.
    /// </summary>
    protected IReadOnlyList<TItem> ChildrenOf(TItem item)
    {
        // ChildrenSelector is invoked on every call and its result copied. Null from it falls
        // through to the cache, while an empty sequence means no children.
        var selected = ChildrenSelector?.Invoke(item);
        if (selected != null) return [.. selected];
        // The cache is keyed by RowKey, so without ItemKey a refetched copy of a row finds no
        // entry.
        return _childCache.TryGetValue(RowKey(item), out var load) ? load.Children : Array.Empty<TItem>();
    }

    /// <summary>Whether this row is loading lazily loaded children. False for hosts that model the hierarchy in their collection.</summary>
    protected bool ChildrenLoading(TItem item) =>
        _childCache.TryGetValue(RowKey(item), out var load) && load.State == ChildLoadState.Loading;

    /// <summary>Whether this row's lazily loaded children failed to load.</summary>
    protected bool ChildrenFailed(TItem item) =>
        _childCache.TryGetValue(RowKey(item), out var load) && load.State == ChildLoadState.Failed;

    /// <summary>Retries a failed child load. A no-op while one is already in flight for this row.</summary>
    protected Task RetryChildrenAsync(TItem item) => IsDisabled
        ? Task.CompletedTask
        : EnsureChildrenLoadedAsync(item, RowKey(item));

    /// <summary>
    /// Cancelling the shared token lets loads still awaiting see it and skip writing into the
    /// cleared cache. The next load creates a new source.
    /// </summary>
    protected void ClearChildCache()
    {
        _childCache.Clear();
        _childCts?.Cancel();
        _childCts?.Dispose();
        _childCts = null;
    }

    private async Task EnsureChildrenLoadedAsync(TItem item, object key)
    {
        // Nothing is loaded without a loader, or when the selector already supplies this row's
        // children.
        if (ChildrenLoader == null || ChildrenSelector?.Invoke(item) != null)
            return;
        // A Failed entry falls through, which is how RetryChildrenAsync reloads. A Loading or
        // Loaded entry returns, so a repeated click does not start a second request.
        if (_childCache.TryGetValue(key, out var existing) && existing.State is ChildLoadState.Loading or ChildLoadState.Loaded)
            return;

        // Captured locally, so if ClearChildCache replaces _childCts during the await, this load
        // still checks its own, now cancelled, source.
        _childCts ??= new CancellationTokenSource();
        var cts = _childCts;
        // The Loading entry is written and rendered before awaiting, so the row shows its loading
        // status while the request runs.
        _childCache[key] = new ChildLoad(ChildLoadState.Loading, Array.Empty<TItem>());
        StateHasChanged();
        try
        {
            var loaded = await ChildrenLoader(item, cts.Token);
            // Discards a result that arrives after a reload or dispose, because the cache it
            // belongs to has already been cleared.
            if (cts.IsCancellationRequested) return;
            // A null result from the loader is stored as an empty list of children.
            _childCache[key] = new ChildLoad(ChildLoadState.Loaded,
                loaded != null ? [.. loaded] : []);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Only cancellation from this load's own token is silent. A cancellation exception
            // from elsewhere falls to the next catch and counts as a failure.
            return;
        }
        catch (Exception ex)
        {
            // A failure after cancellation is dropped for the same reason a late result is.
            if (cts.IsCancellationRequested) return;
            // The Failed state makes the row show ChildRetry and lets a retry pass the guard at
            // the top.
            _childCache[key] = new ChildLoad(ChildLoadState.Failed, Array.Empty<TItem>());
            if (OnLoadError.HasDelegate) await OnLoadError.InvokeAsync(ex);
        }
        // Renders the loaded children or the failure once the await completes.
        StateHasChanged();
    }

    /// <summary>
    /// Yields the row, then, only when it is expanded and allowed to descend, each child one level
    /// deeper with this row's key added to the ancestors. HasChildren carries canDescend, so a row
    /// cut off by the guard reports no children.
    /// </summary>
    private IEnumerable<RowRenderInfo> Flatten(TItem item, int depth, AncestorChain ancestors)
    {
        var key = RowKey(item);
        var children = ChildrenOf(item);
        var canDescend = CanDescendInto(children, key, depth, ancestors);

        yield return new RowRenderInfo(item, depth, canDescend);
        if (!canDescend || !IsExpanded(item)) yield break;

        var below = ancestors.With(key);
        foreach (var child in children)
        {
            foreach (var row in Flatten(child, depth + 1, below))
                yield return row;
        }
    }

    /// <summary>
    /// E.g. A→B→A: A at depth 0 and B at depth 1 both descend. A appears again at depth 2, but its
    /// key is already in the chain, so that copy gets HasChildren false and stops. Rows at depth 64
    /// are yielded but never descend.
    /// </summary>
    private static bool CanDescendInto(IReadOnlyList<TItem> children, object key, int depth, AncestorChain ancestors) =>
        children.Count > 0 && depth < MaxRowDepth && !ancestors.Contains(key);

    /// <summary>Whether <paramref name="item"/> has children to descend into without exceeding the depth cap or revisiting an ancestor.</summary>
    protected bool CanDescend(IReadOnlyList<TItem> children, TItem item, int depth, AncestorChain ancestors) =>
        CanDescendInto(children, RowKey(item), depth, ancestors);

    /// <summary>
    /// <c>true</c> when <see cref="Caption"/> holds non-whitespace text, gating the region role and the inner
    /// <c>&lt;caption class="sdt-sr-only"&gt;</c> element.
    /// </summary>
    protected bool HasCaption => !string.IsNullOrWhiteSpace(Caption);

    /// <summary>Whether <paramref name="item"/>'s detail and children are shown.</summary>
    public bool IsExpanded(TItem item) => _expanded.Contains(RowKey(item));

    /// <summary>
    /// Whether the host can expand <paramref name="item"/>. Decides whether a row or card gets the chevron, so the
    /// test must be exactly <see cref="SetExpandedAsync"/>'s.
    /// </summary>
    protected bool CanExpandRow(TItem item, bool hasChildren) =>
        hasChildren || ((RowDetailTemplate != null || ChildrenLoader != null) && IsRowExpandable?.Invoke(item) != false);

    /// <summary>Expands or collapses <paramref name="item"/>'s detail row, and its children for a hierarchy.</summary>
    public async Task SetExpandedAsync(TItem item, bool expanded)
    {
        if (IsDisabled) return;
        var key = RowKey(item);
        // Collapsing is unconditional and keeps the child cache, so expanding again shows the
        // loaded children without another request.
        if (!expanded)
        {
            _expanded.Remove(key);
            StateHasChanged();
            return;
        }
        // Already expanded, so there is nothing to add and no second load call.
        if (_expanded.Contains(key)) return;
        // Expandable comes before the load, so a lazy tree does not ask its server for every row's children on
        // every page load.
        if (!CanExpandRow(item, ChildrenOf(item).Count > 0)) return;

        // Marked expanded before the await, so BuildRow renders the loading status row while the
        // children load.
        _expanded.Add(key);
        await EnsureChildrenLoadedAsync(item, key);
        // Renders again in case the load returned early without rendering, such as when children
        // are already known.
        StateHasChanged();
    }

    /// <summary>
    /// Inverts the current expansion state through SetExpandedAsync, so the same disabled and
    /// expandability checks apply.
    /// </summary>
    protected Task ToggleExpandedAsync(TItem item) => SetExpandedAsync(item, !IsExpanded(item));

    /// <summary>
    /// Uses ItemKey when given, otherwise a ReferenceKey around the object, so only the same
    /// instance maps to the same key. A null from ItemKey also falls back to the reference key.
    /// </summary>
    private object RowKey(TItem item) => ItemKey?.Invoke(item) ?? new ReferenceKey(item!);

    /// <summary>
    /// Always false without ItemKey, since selection is tracked only by key.
    /// </summary>
    protected bool IsSelected(TItem item) => ItemKey != null && _selected.ContainsKey(ItemKey.Invoke(item));

    /// <summary>Whether the host allows selecting <paramref name="item"/>.</summary>
    protected bool CanSelect(TItem item) => IsRowSelectable?.Invoke(item) ?? true;

    protected Task ToggleRowSelectionAsync(TItem item, bool selected)
    {
        // Ignores the change when disabled, without ItemKey, or for a row the host does not allow.
        if (IsDisabled || ItemKey == null || !CanSelect(item)) return Task.CompletedTask;
        // Storing the item as the value keeps the latest object for a key, which
        // NotifySelectionChangedAsync then publishes.
        if (selected)
            _selected[ItemKey.Invoke(item)] = item;
        else
            _selected.Remove(ItemKey.Invoke(item));
        return NotifySelectionChangedAsync();
    }

    /// <summary>
    /// Selects or clears every selectable row on the current page.
    /// </summary>
    public Task SetAllSelectedAsync(bool selected)
    {
        // Throws rather than returning, because select-all cannot work without keys.
        if (ItemKey == null)
        {
            throw new InvalidOperationException(
                $"{GetType().Name}.{nameof(SetAllSelectedAsync)}() requires {nameof(ItemKey)}. " +
                "Selection is tracked by key because a server-mode row comes back as a new object every time it is fetched, " +
                $"so tracking by reference would lose the selection as soon as the user pages away and back. For example: ItemKey=\"x => x.Id\".");
        }
        if (IsDisabled) return Task.CompletedTask;
        // Starts the update, renders so the checkboxes reflect it even when called from outside an
        // event, and returns the callback task.
        var task = SetAllSelectedCore(selected);
        StateHasChanged();
        return task;
    }

    /// <summary>
    /// Any state short of All selects the whole page; All clears it. E.g. Some selects every
    /// selectable row on the page.
    /// </summary>
    protected Task ToggleSelectAllAsync()
    {
        if (IsDisabled || ItemKey == null) return Task.CompletedTask;
        return SetAllSelectedCore(SelectAllState != SelectAllStateEnumDto.All);
    }

    /// <summary>
    /// Touches only PageItems, so selections on other pages are kept, and child rows of expanded
    /// rows are not included.
    /// </summary>
    private Task SetAllSelectedCore(bool selected)
    {
        foreach (var item in PageItems)
        {
            if (!CanSelect(item)) continue;
            if (selected)
                _selected[ItemKey!.Invoke(item)] = item;
            else
                _selected.Remove(ItemKey!.Invoke(item));
        }
        return NotifySelectionChangedAsync();
    }

    /// <summary>
    /// Publishes a new list and stores that same instance as both SelectedItems and
    /// _lastSelectedItems, so the parent's echo is recognised by reference and does not rebuild
    /// _selected.
    /// </summary>
    private Task NotifySelectionChangedAsync()
    {
        var selected = _selected.Values.ToList();
        _lastSelectedItems = selected;
        SelectedItems = selected;
        return SelectedItemsChanged.HasDelegate ? SelectedItemsChanged.InvokeAsync(selected) : Task.CompletedTask;
    }

    /// <summary>
    /// Applies a changed <see cref="SelectedItems"/> parameter: a new instance replaces the tracked set, the same
    /// unchanged instance is left alone so an in-progress selection is not overwritten by a parent that never moved.
    /// </summary>
    private void SyncSelectionFromParameter()
    {
        // Fails at parameter time rather than at the first click, since the checkboxes would
        // otherwise render but never hold a selection.
        if (ShowSelectionColumn && ItemKey == null)
        {
            throw new InvalidOperationException(
                $"{GetType().Name} requires {nameof(ItemKey)} when {nameof(ShowSelectionColumn)} is " +
                "enabled. Selection is tracked by key because a server-mode row comes back as a new object every time it is fetched, " +
                $"so tracking by reference would lose the selection as soon as the user pages away and back. For example: ItemKey=\"x => x.Id\".");
        }
        if (ItemKey == null) return;
        // The same instance as last time means the parent has not moved, so in-progress selections
        // stay.
        if (ReferenceEquals(SelectedItems, _lastSelectedItems)) return;

        _lastSelectedItems = SelectedItems;
        // A new collection replaces the whole selection, including rows on other pages. Among
        // items sharing a key, the last one wins.
        _selected.Clear();
        foreach (var item in SelectedItems ?? Array.Empty<TItem>())
            _selected[ItemKey.Invoke(item)] = item;
    }

    #region Lifecycle

    /// <summary>
    /// CurrentPageSize is seeded from PageSize only here; afterwards only SetPageSizeAsync changes
    /// it.
    /// </summary>
    protected override void OnInitialized()
    {
        InitializeParameters();
        CurrentPageSize = _pageSize;
    }

    protected override void OnParametersSet()
    {
        InitializeParameters();
        // Reference comparisons against the last seen instances. Any replaced collection,
        // including a new one with the same content, rebuilds the column caches.
        if (!ReferenceEquals(ColumnOrder, _lastColumnOrder)
            || !ReferenceEquals(HiddenColumns, _lastHiddenColumns)
            || !ReferenceEquals(ColumnWidths, _lastColumnWidths))
        {
            _lastColumnOrder = ColumnOrder;
            _lastHiddenColumns = HiddenColumns;
            _lastColumnWidths = ColumnWidths;
            InvalidateColumnList();
        }
        // Runs after InitializeParameters, so it sees the current ItemKey and ShowSelectionColumn.
        SyncSelectionFromParameter();
    }

    /// <summary>
    /// Runs on init and on every parameter pass, so each nullable parameter falls back to its
    /// default again when it is set back to null. It is virtual, so derived tables can extend it.
    /// </summary>
    protected virtual void InitializeParameters()
    {
        _pageSize = PageSize ?? DefaultPageSize;
        _searchDebounceMs = SearchDebounceMs ?? DefaultSearchDebounceMs;
        _minSearchCharacterCount = MinSearchCharacterCount ?? 0;
        _maxPageButtons = MaxPageButtons ?? DefaultMaxPageButtons;
        _showPaginationInformation = ShowPaginationInformation ?? true;
        _pageSizeOptions = PageSizeOptions ?? DefaultPageSizeOptions;
        // Keeps the current size selectable: e.g. PageSize 20 with options [10, 25, 50] becomes
        // [10, 20, 25, 50]. An empty array stays empty and hides the select.
        if (_pageSizeOptions.Length != 0 && !_pageSizeOptions.Contains(_pageSize))
            _pageSizeOptions = _pageSizeOptions.Append(_pageSize).Order().ToArray();
        // A blank SearchPlaceHolder falls back to the localized default.
        _searchPlaceholder = string.IsNullOrWhiteSpace(SearchPlaceHolder) ? GetDisplayString("Search…") : SearchPlaceHolder;
    }

    /// <summary>The localized text for <paramref name="key"/>, or the key itself when there is no translation.</summary>
    protected string GetDisplayString(string key)
    {
        // Without a localizer, or without a matching resource, the key itself is the display text.
        if (Loc == null) return key;
        var localized = Loc[key];
        return localized.ResourceNotFound ? key : localized.Value;
    }

    /// <summary>
    /// Columns register while Columns renders, so the default sort and the first load happen after
    /// a render. The sort is tried first, so the first fetch is already sorted.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var redraw = false;
        // Cleared before any await, so a column change during the reload is not lost.
        if (_columnsDirty)
        {
            _columnsDirty = false;
            var defaultSortWasApplied = _defaultSortApplied;
            ApplyDefaultSort();
            // Picked up after the first load, the sort reloads from page 1, as SortByAsync does,
            // so the rows follow the sorted header.
            if (InitialLoadDone && !defaultSortWasApplied && _defaultSortApplied)
            {
                CurrentPage = 1;
                await ReloadAsync();
            }
            redraw = true;
        }
        // The first load runs once, after the first render.
        if (!InitialLoadDone)
        {
            InitialLoadDone = true;
            await ReloadAsync();
            redraw = true;
        }
        // One extra render after the loads. The flags were cleared first, so the render that
        // follows does not start another pass.
        if (redraw) StateHasChanged();
        // Synced after every render, because switching between table and card mode removes or
        // recreates the table element.
        await SyncDragModuleAsync();
    }

    /// <summary>
    /// Waits for columns and stays unapplied when nothing matches, so a column registered later can
    /// still take the sort on a later pass.
    /// </summary>
    private void ApplyDefaultSort()
    {
        if (_defaultSortApplied || string.IsNullOrWhiteSpace(DefaultSortKey) || _columns.Count == 0) return;

        var column = _columns.FirstOrDefault(c => string.Equals(c.SortKey, DefaultSortKey, StringComparison.OrdinalIgnoreCase))
                     ?? _columns.FirstOrDefault(c => string.Equals(c.Title, DefaultSortKey, StringComparison.OrdinalIgnoreCase));
        if (column == null || !IsColumnSortable(column)) return;

        _defaultSortApplied = true;
        SortColumn = column;
        SortDescending = DefaultSortDescending;
    }

    #endregion

    /// <summary>Fetches the current page afresh, clearing expansion and the child cache.</summary>
    protected async Task ReloadAsync()
    {
        // Expansion and the child cache belong to rows of the old page, so both reset before
        // fetching.
        _expanded.Clear();
        ClearChildCache();
        await LoadPageAsync();

        // A page past the end (e.g. after records were deleted) comes back empty while records remain; step back to
        // the last page.
        if (!_clamping && PageItems.Count == 0 && TotalCount > 0 && CurrentPage > 1)
        {
            _clamping = true;
            try
            {
                // E.g. 25 rows at 10 per page while on page 4: page 4 comes back empty, TotalPages
                // is 3, so page 3 is loaded instead.
                CurrentPage = TotalPages;
                await LoadPageAsync();
            }
            finally { _clamping = false; }
        }
    }

    /// <summary>
    /// Re-runs the current query, optionally starting over from page 1.
    /// </summary>
    public async Task RefreshAsync(bool resetPage = false)
    {
        // Page 1 is set before the reload, so the fetch itself uses it.
        if (resetPage) CurrentPage = 1;
        await ReloadAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Filters, sorts and pages an in-memory source, returning the current page and the filtered total.
    /// </summary>
    protected (List<TItem> Items, int TotalCount) ProjectInMemory(IEnumerable<TItem> source)
    {
        // Materialises the source once, unless it already is a collection.
        var filtered = source as ICollection<TItem> ?? source.ToList();
        // The search uses only visible searchable columns, so hiding a column also stops it from
        // matching.
        var term = EffectiveSearch;
        if (!string.IsNullOrEmpty(term))
        {
            var searchable = ColumnList.Where(c => c.Searchable && c.Value != null).ToList();
            if (searchable.Count > 0)
            {
                // A case-insensitive substring match on each value's plain ToString(), not on the
                // Format-applied text. A row matches if any column does; e.g. the term "ann"
                // matches "Joanna".
                filtered = filtered.Where(item => searchable.Any(c =>
                        (c.Value!(item)?.ToString()?.Contains(term, StringComparison.OrdinalIgnoreCase)) == true))
                    .ToList();
            }
        }

        // The total is counted after filtering and before paging, so the pager reflects the
        // filtered count.
        var list = filtered as IList<TItem> ?? filtered.ToList();
        var total = list.Count;

        // Sorts by the column's Value through ValueComparer. OrderBy is stable, so ties keep
        // source order. Without a sort column or Value, rows keep source order.
        IEnumerable<TItem> sorted = SortColumn?.Value is { } key
            ? (SortDescending ? list.OrderByDescending(key, ValueComparer.Instance) : list.OrderBy(key, ValueComparer.Instance))
            : list;

        // E.g. page 3 at 10 per page skips 20 rows and takes 10. A page past the end gives an
        // empty list, which ReloadAsync then clamps.
        var page = sorted.Skip((CurrentPage - 1) * CurrentPageSize).Take(CurrentPageSize).ToList();
        return (page, total);
    }

    /// <summary>
    /// Orders mixed column values: nulls first, strings by current culture ignoring case, same-type
    /// comparables natively, and anything else by comparing string forms. E.g. the ints 2 and 10
    /// compare numerically, but 2 and "10" compare as the strings "2" and "10".
    /// </summary>
    private sealed class ValueComparer : IComparer<object>
    {
        public static readonly ValueComparer Instance = new();
        public int Compare(object? x, object? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;
            if (x is string xs && y is string ys) return string.Compare(xs, ys, StringComparison.CurrentCultureIgnoreCase);
            if (x.GetType() == y.GetType() && x is IComparable) return Comparer<object>.Default.Compare(x, y);
            return string.Compare(x.ToString(), y.ToString(), StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>Adopts a page of results.</summary>
    protected void SetPageResult(IEnumerable<TItem> items, int totalCount)
    {
        // A List is adopted without copying, a negative total is stored as 0, and any earlier
        // error is cleared.
        PageItems = items as List<TItem> ?? items.ToList();
        TotalCount = totalCount < 0 ? 0 : totalCount;
        ErrorMessage = null;
        LoadException = null;
    }

    /// <summary>
    /// Reports a recoverable load failure, which renders as an error state rather than an empty one. The string
    /// overload shows the given message; the exception overload keeps the exception and shows a generic message.
    /// </summary>
    protected void SetLoadError(string message)
    {
        // Shows the given message exactly as written and drops any stored exception.
        ErrorMessage = message;
        LoadException = null;
    }

    protected void SetLoadError(Exception exception)
    {
        // Keeps the exception and shows the localized generic message.
        LoadException = exception;
        ErrorMessage = GetDisplayString("Could not load data");
    }

    /// <summary>
    /// Called by the derived class around its fetch; this class never sets it itself.
    /// </summary>
    protected void SetLoading(bool loading) => IsLoading = loading;

    /// <summary>
    /// The search term to apply. Empty or shorter than the minimum, and the data loads with no filter.
    /// </summary>
    protected string? EffectiveSearch =>
        !string.IsNullOrEmpty(SearchValue) && SearchValue.Length >= _minSearchCharacterCount ? SearchValue : null;

    /// <summary>
    /// At least 1 even with no rows, so the pager always has a page 1. E.g. 21 rows at 10 per page:
    /// ceiling of 2.1 is 3.
    /// </summary>
    public int TotalPages => CurrentPageSize <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(TotalCount / (double)CurrentPageSize));

    /// <summary>The 1-based number of the first row on the current page.</summary>
    protected int DisplayFrom => TotalCount == 0 ? 0 : (CurrentPage - 1) * CurrentPageSize + 1;

    /// <summary>The 1-based number of the last row on the current page.</summary>
    protected int DisplayTo => TotalCount == 0 ? 0 : (CurrentPage - 1) * CurrentPageSize + PageItems.Count;

    /// <summary>
    /// E.g. page 2 at 10 per page with 15 rows and 5 on the page reads "11 - 15 of 15".
    /// </summary>
    protected string RangeSummary => $"{DisplayFrom} - {DisplayTo} {GetDisplayString("of")} {TotalCount}";

    /// <summary>The text announced to screen readers in the live region.</summary>
    protected string StatusAnnouncement =>
        IsLoading ? GetDisplayString("Loading")
        : ErrorMessage != null ? ErrorMessage
        : TotalCount == 0 ? GetDisplayString(EffectiveSearch != null ? "No matching records" : "No available records")
        : RangeSummary;

    /// <summary>
    /// The page buttons to show; <c>null</c> marks a gap. The first and last pages always show once the count exceeds
    /// the button budget.
    /// </summary>
    protected IEnumerable<int?> PagerItems
    {
        // With the default budget of 5, when all pages fit, they are listed plainly. Otherwise a
        // window centred on the current page is shifted back from the end, with page 1, the last
        // page and gaps added outside it. E.g. 20 pages on page 10: 1, gap, 8–12, gap, 20. On page
        // 19: 1, gap, 16–20.
        get
        {
            var total = TotalPages;
            var buttons = Math.Max(1, _maxPageButtons);
            // The two extra slots stand for the first and last buttons: e.g. 7 pages with a budget
            // of 5 list 1–7 plainly, since gaps would save nothing.
            if (total <= buttons + 2)
            {
                for (var page = 1; page <= total; page++)
                    yield return page;
                yield break;
            }

            var start = Math.Max(1, CurrentPage - buttons / 2);
            var end = Math.Min(total, start + buttons - 1);
            start = Math.Max(1, end - buttons + 1);

            if (start > 1) yield return 1;
            if (start > 2) yield return null;
            for (var page = start; page <= end; page++)
                yield return page;
            if (end < total - 1) yield return null;
            if (end < total) yield return total;
        }
    }

    #region Sorting, view mode, search and paging

    /// <summary>
    /// Format applies only to IFormattable values, using the current culture; e.g. "N2" with 1234.5
    /// gives "1,234.50" in en-US. Other values use ToString(), and null renders nothing.
    /// </summary>
    protected string? FormatCellValue(StingrayDataColumn<TItem> column, TItem item)
    {
        var value = column.Value?.Invoke(item);
        if (value == null) return null;
        return !string.IsNullOrEmpty(column.Format) && value is IFormattable formattable
            ? formattable.ToString(column.Format, CultureInfo.CurrentCulture)
            : value.ToString();
    }

    /// <summary>
    /// The value for the header's aria-sort attribute: none for every column but the sort column.
    /// </summary>
    protected string AriaSortFor(StingrayDataColumn<TItem> column) =>
        SortColumn != column ? "none" : SortDescending ? "descending" : "ascending";

    protected SortDirectionEnumDto SortDirectionFor(StingrayDataColumn<TItem> column) =>
        SortColumn != column ? SortDirectionEnumDto.None
        : SortDescending ? SortDirectionEnumDto.Descending
        : SortDirectionEnumDto.Ascending;

    /// <summary>
    /// A click on the ascending sort column sorts descending. Any other click, including on the
    /// descending sort column or a new column, sorts ascending.
    /// </summary>
    protected Task ToggleSortAsync(StingrayDataColumn<TItem> column) =>
        SortByAsync(column, SortColumn == column && !SortDescending);

    public async Task SortByAsync(StingrayDataColumn<TItem> column, bool descending)
    {
        // Sorting resets to page 1, because the old page number points into a different ordering.
        if (IsDisabled || !IsColumnSortable(column)) return;
        SortColumn = column;
        SortDescending = descending;
        CurrentPage = 1;
        await ReloadAsync();
        // Re-rendered here as well, so a call from outside an event shows the new order.
        StateHasChanged();
    }

    protected Task ToggleSortDirectionAsync() =>
        SortColumn == null ? Task.CompletedTask : SortByAsync(SortColumn, !SortDescending);

    /// <summary>
    /// Keeps the current direction when the card sort picker switches columns. An unknown key is
    /// ignored.
    /// </summary>
    protected Task OnSortColumnChangedAsync(ChangeEventArgs args)
    {
        var key = args.Value?.ToString();
        var column = SortableColumns.FirstOrDefault(c => c.Key == key);
        return column == null ? Task.CompletedTask : SortByAsync(column, SortDescending);
    }

    /// <summary>
    /// Does nothing when the mode is unchanged, so the active button raises no event.
    /// </summary>
    protected Task SetViewModeAsync(ViewModeEnumDto mode)
    {
        if (ViewMode == mode) return Task.CompletedTask;
        ViewMode = mode;
        return ViewModeChanged.HasDelegate ? ViewModeChanged.InvokeAsync(mode) : Task.CompletedTask;
    }

    /// <summary>
    /// The search waits out a quiet period before reloading, so a server-mode table does not query for every keystroke.
    /// </summary>
    protected async Task OnSearchInputAsync(ChangeEventArgs args)
    {
        // Each keystroke cancels the previous delay, and only the last one survives the full quiet
        // period and reloads from page 1. E.g. at 500 ms, three characters typed 100 ms apart
        // reload once, 500 ms after the third.
        SearchValue = args.Value?.ToString() ?? "";
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;
        try
        {
            // A cancelled Task.Delay throws TaskCanceledException, which marks a superseded
            // keystroke.
            await Task.Delay(_searchDebounceMs, token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        CurrentPage = 1;
        await ReloadAsync();
    }

    public async Task GoToPageAsync(int page)
    {
        if (IsDisabled) return;
        // E.g. 0 becomes 1, and 99 on a 3-page table becomes 3. Landing on the current page does
        // nothing.
        page = Math.Clamp(page, 1, TotalPages);
        if (page == CurrentPage) return;
        CurrentPage = page;
        await ReloadAsync();
        StateHasChanged();
    }

    public async Task SetPageSizeAsync(int pageSize)
    {
        // Rejects a size below 1 even when the table is disabled.
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, 1);
        if (IsDisabled) return;
        CurrentPageSize = pageSize;
        CurrentPage = 1;
        await ReloadAsync();
        StateHasChanged();
    }

    protected Task OnPageSizeChangedAsync(ChangeEventArgs args)
    {
        if (IsDisabled) return Task.CompletedTask;
        // Non-numeric or non-positive values from the select are ignored.
        return int.TryParse(args.Value?.ToString(), out var size) && size >= 1 ? SetPageSizeAsync(size) : Task.CompletedTask;
    }

    /// <summary>
    /// Raised on a row click, with the row's own data.
    /// </summary>
    protected Task OnRowClickedAsync(TItem item) => !IsDisabled && OnRowClick.HasDelegate ? OnRowClick.InvokeAsync(item) : Task.CompletedTask;

    #endregion

    /// <summary>
    /// Stops a pending search delay and all child loads. DisposeAsync calls this last, after the JS
    /// cleanup.
    /// </summary>
    public virtual void Dispose()
    {
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = null;
        ClearChildCache();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Detaches handlers and releases the module first. JS failures and a disconnected circuit are
    /// swallowed, so disposal always reaches Dispose.
    /// </summary>
    public virtual async ValueTask DisposeAsync()
    {
        await DetachDragModuleAsync();
        if (_dragModule != null)
        {
            // The module reference is cleared even when its disposal fails.
            try { await _dragModule.DisposeAsync(); }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
            _dragModule = null;
        }
        // Disposed after the module, so the module can no longer call back into a released
        // reference.
        _dragCallbackRef?.Dispose();
        _dragCallbackRef = null;
        Dispose();
    }

    #region Column drag (JS module)

    // Created on first use and released in DisposeAsync.
    internal DotNetObjectReference<DataTableBase<TItem>> DragCallbackRef =>
        _dragCallbackRef ??= DotNetObjectReference.Create(this);

    /// <summary>
    /// Returns the cached module, or null for good after a failed import.
    /// </summary>
    internal async ValueTask<IJSObjectReference?> GetDragModuleAsync()
    {
        if (_dragModule != null || _dragModuleUnavailable) return _dragModule;
        try
        {
            _dragModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import", JsModule.Path);
        }
        catch
        {
            // The drag gestures are an enhancement; a failed import must not break the table.
            _dragModuleUnavailable = true;
        }
        return _dragModule;
    }

    private async Task SyncDragModuleAsync()
    {
        // Attaches in table mode and detaches in cards mode; nothing happens when the state
        // already matches.
        var wanted = !CardsMode;
        if (wanted == _dragAttached) return;

        // Cards mode removes the table the drag handlers are attached to, so they are detached here as well as in
        // DisposeAsync.
        if (!wanted) { await DetachDragModuleAsync(); return; }

        var module = await GetDragModuleAsync();
        if (module == null) return;
        try
        {
            // The flag is set only after init succeeds, so a failed init is tried again after the
            // next render.
            await module.InvokeVoidAsync("init", _tableElement, DragCallbackRef, "table");
            _dragAttached = true;
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
    }

    private async Task DetachDragModuleAsync()
    {
        // The flag is cleared first, so a failing dispose call is not retried.
        if (!_dragAttached) return;
        _dragAttached = false;
        if (_dragModule == null) return;
        try { await _dragModule.InvokeVoidAsync("dispose", _tableElement); }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
    }

    #endregion

    #region Rendering

    /// <summary>
    /// Rows are flattened once per render in table mode and shared by the depth variable and the
    /// row loop. Cards mode builds its own nesting in CardFor.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var rows = CardsMode ? new List<RowRenderInfo>() : VisibleRows.ToList();

        // Cascades this table to the column components with IsFixed, since the instance never
        // changes. Whatever the columns render goes into their container div.
        builder.OpenComponent<CascadingValue<IDataTableColumnOwner<TItem>>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenElement(4, "div");
            inner.AddAttribute(5, "class", "sdt-column-definitions");
            inner.AddContent(6, Columns);
            inner.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\n\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "stingray-data-table " + (CardsMode ? "sdt-view-cards" : null) + " " + CssClass);
        builder.AddAttribute(10, "style", RootStyle);

        // The toolbar renders when search, a custom template or any built-in control has something
        // to show.
        if (ShowSearch || ToolbarTemplate != null || ToolbarControlsVisible)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "sdt-toolbar");
            if (ToolbarTemplate != null)
            {
                builder.AddContent(13, ToolbarTemplate(ToolbarContext));
            }
            else
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "sdt-toolbar-start");
                builder.AddContent(16, ToolbarControls);
                builder.CloseElement();
                builder.AddContent(17, SearchBox);
            }
            builder.CloseElement();
        }

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "sdt-card");

        // A polite live region that is always present, so screen readers hear loading, errors and
        // the range summary as they change.
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "sdt-sr-only");
        builder.AddAttribute(22, "role", "status");
        builder.AddAttribute(23, "aria-live", "polite");
        builder.AddContent(24, StatusAnnouncement);
        builder.CloseElement();

        if (CardsMode)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "sdt-cards-wrapper");
            // An error takes precedence over an empty page, which takes precedence over content.
            if (ErrorMessage != null)
            {
                builder.OpenElement(27, "p");
                builder.AddAttribute(28, "class", "sdt-message sdt-message-error");
                builder.AddContent(29, ErrorStateContent);
                builder.CloseElement();
            }
            else if (PageItems.Count == 0)
            {
                builder.OpenElement(30, "p");
                builder.AddAttribute(31, "class", "sdt-message");
                builder.AddContent(32, EmptyStateContent);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "sdt-cards " + (IsLoading ? "sdt-busy" : null));
                foreach (var item in PageItems)
                    builder.AddContent(35, CardFor(item, 0, AncestorChain.Empty));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            BuildTable(builder, rows);
        }

        // The overlay sits over the existing rows, so they stay visible while the next page loads.
        if (IsLoading)
        {
            builder.AddMarkupContent(152, "<div class=\"sdt-loading-overlay\" aria-hidden=\"true\"><span class=\"sdt-spinner\"></span></div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(153, "\n\n    ");

        // The footer sits inside the root but outside the card.
        BuildFooter(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the scroll wrapper, the header row, then the body rows followed by a filler row.
    /// </summary>
    private void BuildTable(RenderTreeBuilder builder, List<RowRenderInfo> rows)
    {
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "sdt-table-wrapper");
        // The depth variable comes from the same flattened rows that the body renders.
        builder.AddAttribute(38, "style", TableWrapperStyle(rows));
        builder.AddAttribute(39, "tabindex", "0");
        // Role and label are set only with a caption, so an unlabelled region is never produced.
        builder.AddAttribute(40, "role", HasCaption ? "region" : null);
        builder.AddAttribute(41, "aria-label", HasCaption ? Caption : null);

        builder.OpenElement(42, "table");
        builder.AddAttribute(43, "class", "sdt-table " + (AllowColumnResize ? "sdt-table-resizable" : null) + " " + TableCssClass);
        builder.AddAttribute(44, "data-sdt-id", InstanceId);
        // Captured so the drag module can be attached to, and detached from, this exact element.
        builder.AddElementReferenceCapture(45, value => _tableElement = value);

        if (HasCaption)
        {
            builder.OpenElement(46, "caption");
            builder.AddAttribute(47, "class", "sdt-sr-only");
            builder.AddContent(48, Caption);
            builder.CloseElement();
        }

        builder.OpenElement(49, "thead");
        builder.OpenElement(50, "tr");
        if (SelectionColumnVisible)
        {
            // The header checkbox reflects only the current page.
            var state = SelectAllState;
            builder.OpenElement(51, "th");
            builder.AddAttribute(52, "scope", "col");
            builder.AddAttribute(53, "class", "sdt-select-cell");
            builder.OpenElement(54, "input");
            builder.AddAttribute(55, "type", "checkbox");
            builder.AddAttribute(56, "class", "sdt-check " + (state == SelectAllStateEnumDto.Some ? "sdt-check-mixed" : null));
            builder.AddAttribute(57, "aria-label", GetDisplayString("Select All"));
            // aria-checked carries the mixed state, which the checked attribute cannot express.
            builder.AddAttribute(58, "aria-checked", state switch
            {
                SelectAllStateEnumDto.All => "true",
                SelectAllStateEnumDto.Some => "mixed",
                _ => "false",
            });
            builder.AddAttribute(59, "checked", state == SelectAllStateEnumDto.All);
            builder.AddAttribute(60, "disabled", IsDisabled);
            builder.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, _ => ToggleSelectAllAsync()));
            builder.CloseElement();
            builder.CloseElement();
        }
        if (ExpandColumnVisible)
        {
            builder.AddMarkupContent(62, "<th scope=\"col\" class=\"sdt-expand-cell\"></th>");
        }
        foreach (var column in ColumnList)
        {
            // Sortable headers get a button, aria-sort and the sort glyph; a disabled table
            // renders every header as plain text.
            var sortable = IsColumnSortable(column) && !IsDisabled;
            var direction = SortDirectionFor(column);
            builder.OpenElement(63, "th");
            builder.AddAttribute(64, "scope", "col");
            builder.AddAttribute(65, "class", $"{column.HeaderCssClass} {(sortable ? "sdt-sortable" : null)} {FreezeCssClass(column)}");
            builder.AddAttribute(66, "style", CellStyleFor(column));
            // The key matches what MoveColumnToKeyAsync and SetColumnWidthByKeyAsync look columns
            // up by.
            builder.AddAttribute(67, "data-sdt-key", column.Key);
            builder.AddAttribute(68, "data-sdt-freeze", column.Freeze);
            builder.AddAttribute(69, "data-sdt-label", ColumnLabelText(column));
            // A null value drops the attribute, so only headers that cannot be dragged carry it.
            builder.AddAttribute(70, "data-sdt-nodrag", CanDragHeader(column) ? null : "true");
            builder.AddAttribute(71, "aria-sort", sortable ? AriaSortFor(column) : null);
            if (sortable)
            {
                builder.OpenElement(72, "button");
                builder.AddAttribute(73, "type", "button");
                builder.AddAttribute(74, "class", "sdt-header-button");
                builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSortAsync(column)));
                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "sdt-header-content");
                builder.OpenElement(78, "span");
                builder.AddAttribute(79, "class", "sdt-header-title");
                builder.AddContent(80, ColumnLabel(column));
                builder.CloseElement();
                builder.AddMarkupContent(81, "\n                                                ");
                builder.AddContent(82, SortGlyph(direction, "sdt-sort-indicator sdt-sort-" + direction.ToString().ToLowerInvariant()));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(83, "span");
                builder.AddAttribute(84, "class", "sdt-header-content");
                builder.OpenElement(85, "span");
                builder.AddAttribute(86, "class", "sdt-header-title");
                builder.AddContent(87, ColumnLabel(column));
                builder.CloseElement();
                builder.CloseElement();
            }
            if (AllowColumnResize && !IsDisabled)
            {
                builder.OpenElement(88, "span");
                builder.AddAttribute(89, "class", "sdt-resize-handle");
                builder.AddAttribute(90, "data-sdt-resize");
                builder.AddAttribute(91, "role", "separator");
                builder.AddAttribute(92, "aria-orientation", "vertical");
                builder.AddAttribute(93, "tabindex", "0");
                builder.AddAttribute(94, "aria-label", GetDisplayString("Resize column") + ": " + ColumnLabelText(column));
                // Keeps clicks on the handle from bubbling to ancestor click handlers.
                builder.AddEventStopPropagationAttribute(95, "onclick", true);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(96, "\n                    ");

        builder.OpenElement(97, "tbody");
        builder.AddAttribute(98, "class", IsLoading ? "sdt-busy" : null);
        // The error state spans every column, including the selection and expand cells.
        if (ErrorMessage != null)
        {
            builder.OpenElement(99, "tr");
            builder.OpenElement(100, "td");
            builder.AddAttribute(101, "colspan", ColumnSpan);
            builder.AddAttribute(102, "class", "sdt-message sdt-message-error");
            builder.AddContent(103, ErrorStateContent);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (PageItems.Count == 0)
        {
            builder.OpenElement(104, "tr");
            builder.OpenElement(105, "td");
            builder.AddAttribute(106, "colspan", ColumnSpan);
            builder.AddAttribute(107, "class", "sdt-message");
            builder.AddContent(108, EmptyStateContent);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (RowTemplate != null)
        {
            // The row template gets only root rows, with no child rows or detail rows.
            foreach (var item in PageItems)
                builder.AddContent(109, RowTemplate(item));
        }
        else
        {
            foreach (var row in rows)
                BuildRow(builder, row);
        }

        // An aria-hidden filler row with the same cells and freeze styles as real rows closes
        // every body, including the error and empty states.
        builder.OpenElement(144, "tr");
        builder.AddAttribute(145, "class", "sdt-filler");
        builder.AddAttribute(146, "aria-hidden", "true");
        if (SelectionColumnVisible)
        {
            builder.AddMarkupContent(147, "<td class=\"sdt-select-cell\"></td>");
        }
        if (ExpandColumnVisible)
        {
            builder.AddMarkupContent(148, "<td class=\"sdt-expand-cell\"></td>");
        }
        foreach (var column in ColumnList)
        {
            builder.OpenElement(149, "td");
            builder.AddAttribute(150, "class", FreezeCssClass(column));
            builder.AddAttribute(151, "style", CellStyleFor(column));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the row itself, then optionally its detail row and a loading or failure status row
    /// below it.
    /// </summary>
    private void BuildRow(RenderTreeBuilder builder, RowRenderInfo row)
    {
        var item = row.Item;
        var key = RowKey(item);
        var expanded = IsExpanded(item);
        var selected = IsSelected(item);

        builder.OpenElement(110, "tr");
        // Classes are joined by spaces; null parts leave only extra spaces behind.
        builder.AddAttribute(111, "class", $"{RowClass?.Invoke(item)} {(OnRowClick.HasDelegate ? "sdt-clickable" : null)} {(SelectionColumnVisible && selected ? "sdt-row-selected" : null)} {(row.Depth > 0 ? "sdt-child-row" : null)}");
        builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRowClickedAsync(item)));
        // The row key keeps each DOM row, with its checkbox and focus, matched to its data when
        // rows are added, removed or reordered. The depth is part of it, as in the detail and
        // status row keys, because the ancestor guard lets a row repeat one level below itself.
        builder.SetKey((row.Depth, key));
        if (SelectionColumnVisible)
        {
            builder.OpenElement(113, "td");
            builder.AddAttribute(114, "class", "sdt-select-cell");
            builder.AddEventStopPropagationAttribute(115, "onclick", true);
            // Only root rows get a checkbox; child rows keep an empty cell so the columns stay
            // aligned.
            if (row.Depth == 0)
                builder.AddContent(116, RowCheckbox(item, selected));
            builder.CloseElement();
        }
        if (ExpandColumnVisible)
        {
            builder.OpenElement(117, "td");
            builder.AddAttribute(118, "class", "sdt-expand-cell");
            builder.AddEventStopPropagationAttribute(119, "onclick", true);
            // Indents the chevron by depth, using the --_sdt-indent variable.
            builder.AddAttribute(120, "style", row.Depth > 0 ? $"padding-inline-start: calc({row.Depth} * var(--_sdt-indent))" : null);
            // HasChildren comes from Flatten, so a row cut off by the guard only gets a chevron
            // through detail content or a loader.
            if (CanExpandRow(item, row.HasChildren))
                builder.AddContent(121, ExpandToggle(item, expanded));
            builder.CloseElement();
        }
        foreach (var column in ColumnList)
        {
            builder.OpenElement(122, "td");
            builder.AddAttribute(123, "class", column.CellCssClass + " " + FreezeCssClass(column));
            builder.AddAttribute(124, "style", CellStyleFor(column));
            builder.AddContent(125, CellContent(column, item));
            builder.CloseElement();
        }
        builder.CloseElement();

        if (expanded && RowDetailTemplate != null)
        {
            builder.OpenElement(126, "tr");
            builder.AddAttribute(127, "class", "sdt-detail-row");
            // The detail and status rows have their own key types, because they share one sibling
            // list in tbody with the rows' (depth, key) keys.
            builder.SetKey(new DetailRowKey(row.Depth, key));
            builder.OpenElement(128, "td");
            builder.AddAttribute(129, "colspan", ColumnSpan);
            builder.AddContent(130, RowDetailTemplate(item));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Status rows show only while the row is expanded: loading text first, otherwise the retry
        // control after a failure.
        if (expanded && ChildrenLoading(item))
        {
            builder.OpenElement(131, "tr");
            builder.AddAttribute(132, "class", "sdt-child-status");
            builder.SetKey(new ChildStatusRowKey(row.Depth, key));
            builder.OpenElement(133, "td");
            builder.AddAttribute(134, "colspan", ColumnSpan);
            builder.AddAttribute(135, "class", "sdt-child-loading");
            builder.AddContent(136, GetDisplayString("Loading"));
            builder.AddMarkupContent(137, "<text>&hellip;</text>");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (expanded && ChildrenFailed(item))
        {
            builder.OpenElement(138, "tr");
            builder.AddAttribute(139, "class", "sdt-child-status");
            builder.SetKey(new ChildStatusRowKey(row.Depth, key));
            builder.OpenElement(140, "td");
            builder.AddAttribute(141, "colspan", ColumnSpan);
            builder.AddAttribute(142, "class", "sdt-child-error");
            builder.AddContent(143, ChildRetry(item));
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The pager comes first, then the range summary and the page-size select.
    /// </summary>
    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "sdt-footer");

        builder.OpenElement(156, "nav");
        builder.AddAttribute(157, "class", "sdt-pager");
        builder.AddAttribute(158, "aria-label", GetDisplayString("Pagination"));
        builder.OpenElement(159, "ul");
        builder.AddAttribute(160, "class", "sdt-pager-list");
        // The first and previous buttons are disabled on page 1.
        builder.AddContent(161, PagerNav("First", 1, CurrentPage <= 1, "M7.5 3.5 3 8l4.5 4.5M13 3.5 8.5 8l4.5 4.5"));
        builder.AddMarkupContent(162, "\n                ");
        builder.AddContent(163, PagerNav("Previous", CurrentPage - 1, CurrentPage <= 1, "M10.5 3.5 6 8l4.5 4.5"));
        foreach (var (pageNumber, index) in PagerItems.Select((p, i) => (p, i)))
        {
            if (pageNumber == null)
            {
                builder.OpenElement(164, "li");
                builder.AddAttribute(165, "class", "sdt-page-item sdt-page-gap");
                builder.AddAttribute(166, "aria-hidden", "true");
                // Gaps have no page number, so they are keyed by their position in PagerItems;
                // page buttons are keyed by page number.
                builder.SetKey($"gap{index}");
                builder.AddMarkupContent(167, "<span class=\"sdt-page-ellipsis\">&hellip;</span>");
                builder.CloseElement();
            }
            else
            {
                var current = pageNumber == CurrentPage;
                builder.OpenElement(168, "li");
                builder.AddAttribute(169, "class", "sdt-page-item " + (current ? "sdt-active" : null));
                builder.SetKey(pageNumber);
                builder.OpenElement(170, "button");
                builder.AddAttribute(171, "type", "button");
                builder.AddAttribute(172, "class", "sdt-page-link");
                builder.AddAttribute(173, "disabled", IsDisabled);
                builder.AddAttribute(174, "aria-label", $"{GetDisplayString("Page")} {pageNumber}");
                builder.AddAttribute(175, "aria-current", current ? "page" : null);
                builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(pageNumber.Value)));
                builder.AddContent(177, pageNumber);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        // The next and last buttons are disabled on the last page.
        builder.AddContent(178, PagerNav("Next", CurrentPage + 1, CurrentPage >= TotalPages, "M5.5 3.5 10 8l-4.5 4.5"));
        builder.AddMarkupContent(179, "\n                ");
        builder.AddContent(180, PagerNav("Last", TotalPages, CurrentPage >= TotalPages, "M8.5 3.5 13 8l-4.5 4.5M3 3.5 7.5 8 3 12.5"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(181, "\n\n        ");

        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "sdt-footer-end");
        if (_showPaginationInformation)
        {
            builder.OpenElement(184, "span");
            builder.AddAttribute(185, "class", "sdt-info");
            builder.AddContent(186, RangeSummary);
            builder.CloseElement();
        }
        if (_pageSizeOptions.Length != 0)
        {
            builder.OpenElement(187, "label");
            builder.AddAttribute(188, "class", "sdt-page-size");
            builder.OpenElement(189, "span");
            builder.AddContent(190, GetDisplayString("Page size"));
            builder.CloseElement();
            builder.AddMarkupContent(191, "\n                    ");
            builder.OpenElement(192, "span");
            builder.AddAttribute(193, "class", "sdt-select-wrap");
            builder.OpenElement(194, "select");
            builder.AddAttribute(195, "disabled", IsDisabled);
            // Both the select's value and each option's selected flag are set, so the current size
            // stays shown after a re-render.
            builder.AddAttribute(196, "value", CurrentPageSize);
            builder.AddAttribute(197, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPageSizeChangedAsync));
            foreach (var option in _pageSizeOptions)
            {
                builder.OpenElement(198, "option");
                builder.AddAttribute(199, "value", option);
                builder.AddAttribute(200, "selected", option == CurrentPageSize);
                builder.AddContent(201, option);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(202, "\n                        ");
            builder.AddMarkupContent(203, "<svg class=\"sdt-select-caret\" viewBox=\"0 0 10 6\" fill=\"none\" aria-hidden=\"true\"><path d=\"M1 1.5 5 5l4-3.5\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// E.g. 4 visible columns plus the selection and expand cells span 6; the span is never below
    /// 1.
    /// </summary>
    private int ColumnSpan =>
        Math.Max(1, ColumnList.Count + (SelectionColumnVisible ? 1 : 0) + (ExpandColumnVisible ? 1 : 0));

    /// <summary>
    /// An empty fragment when search is off, so ToolbarTemplate still receives a usable value.
    /// </summary>
    private RenderFragment SearchBox => ShowSearch ? SearchBoxMarkup : _ => { };

    /// <summary>
    /// Mirrors the show conditions of the four fragments in ToolbarControls, so an empty toolbar is
    /// not drawn.
    /// </summary>
    private bool ToolbarControlsVisible =>
        ShowViewToggle || ColumnChooserVisible || ColumnsRearranged
        || (CardsMode && (SelectionColumnVisible || SortableColumns.Count > 0));

    /// <summary>
    /// The chooser button needs both the flag and a popup host.
    /// </summary>
    private bool ColumnChooserVisible => ShowColumnChooser && ColumnChooserAvailable;

    /// <summary>
    /// Keys, state and children are read when the fragment is created, not when it renders.
    /// Children recurse with depth plus one and the extended ancestor chain.
    /// </summary>
    private RenderFragment CardFor(TItem item, int depth, AncestorChain ancestors)
    {
        var key = RowKey(item);
        var selected = IsSelected(item);
        var expanded = IsExpanded(item);
        var children = ChildrenOf(item);
        var canDescend = CanDescend(children, item, depth, ancestors);
        // The chain is extended only when descending, since otherwise no children are rendered.
        var below = canDescend ? ancestors.With(key) : ancestors;

        return builder =>
        {
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", $"sdt-cards-item {RowClass?.Invoke(item)} {(OnRowClick.HasDelegate ? "sdt-clickable" : null)} {(SelectionColumnVisible && selected ? "sdt-cards-selected" : null)} {(depth > 0 ? "sdt-cards-nested" : null)}");
            builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRowClickedAsync(item)));
            // Nested cards stop click propagation, so clicking a child card raises OnRowClick for
            // that child only, not for every enclosing card.
            builder.AddEventStopPropagationAttribute(207, "onclick", depth > 0);
            builder.SetKey(key);

            // Only root cards get a checkbox, as in table rows.
            var showCheckbox = SelectionColumnVisible && depth == 0;
            // canDescend stands in for hasChildren, matching the table path, where HasChildren
            // comes from Flatten.
            var showToggle = ExpandColumnVisible && CanExpandRow(item, canDescend);
            if (showCheckbox || showToggle)
            {
                builder.OpenElement(208, "div");
                builder.AddAttribute(209, "class", "sdt-cards-chrome");
                builder.AddEventStopPropagationAttribute(210, "onclick", true);
                if (showCheckbox)
                    builder.AddContent(211, RowCheckbox(item, selected));
                if (showToggle)
                    builder.AddContent(212, ExpandToggle(item, expanded));
                builder.CloseElement();
            }

            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "sdt-cards-body");
            if (CardTemplate != null)
            {
                builder.AddContent(215, CardTemplate(item));
            }
            else
            {
                foreach (var column in ColumnList)
                {
                    builder.OpenElement(216, "div");
                    builder.AddAttribute(217, "class", "sdt-cards-field " + column.CellCssClass);
                    // Each field is keyed by its column, so fields keep their DOM nodes when
                    // columns are reordered.
                    builder.SetKey(column);
                    builder.OpenElement(218, "span");
                    builder.AddAttribute(219, "class", "sdt-cards-label");
                    builder.AddContent(220, ColumnLabel(column));
                    builder.CloseElement();
                    builder.AddMarkupContent(221, "\n                        ");
                    builder.OpenElement(222, "span");
                    builder.AddAttribute(223, "class", "sdt-cards-value");
                    builder.AddContent(224, CellContent(column, item));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            // Detail, status and child cards render only while the card is expanded.
            if (expanded)
            {
                if (RowDetailTemplate != null)
                {
                    builder.OpenElement(225, "div");
                    builder.AddAttribute(226, "class", "sdt-cards-detail");
                    builder.AddContent(227, RowDetailTemplate(item));
                    builder.CloseElement();
                }
                if (ChildrenLoading(item))
                {
                    builder.OpenElement(228, "div");
                    builder.AddAttribute(229, "class", "sdt-cards-child-status sdt-child-loading");
                    builder.AddContent(230, GetDisplayString("Loading"));
                    builder.AddMarkupContent(231, "<text>&hellip;</text>");
                    builder.CloseElement();
                }
                else if (ChildrenFailed(item))
                {
                    builder.OpenElement(232, "div");
                    builder.AddAttribute(233, "class", "sdt-cards-child-status sdt-child-error");
                    builder.AddContent(234, ChildRetry(item));
                    builder.CloseElement();
                }
                if (canDescend)
                {
                    builder.OpenElement(235, "div");
                    builder.AddAttribute(236, "class", "sdt-cards-children");
                    foreach (var child in children)
                        builder.AddContent(237, CardFor(child, depth + 1, below));
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        };
    }

    /// <summary>
    /// While loading, this shows loading text instead of the empty message, so an empty page still
    /// being fetched reads as loading.
    /// </summary>
    private RenderFragment EmptyStateContent => builder =>
    {
        if (IsLoading)
        {
            builder.AddContent(238, GetDisplayString("Loading"));
            builder.AddContent(239, "…");
            return;
        }

        var searching = EffectiveSearch != null;
        // A search uses NoResultsTemplate, falling back to EmptyTemplate.
        var template = searching ? NoResultsTemplate ?? EmptyTemplate : EmptyTemplate;
        if (template != null)
        {
            builder.AddContent(240, template);
            return;
        }

        builder.OpenElement(241, "span");
        builder.AddAttribute(242, "class", "sdt-state");
        builder.AddContent(243, searching ? NoResultsIcon : EmptyIcon);
        builder.AddMarkupContent(244, "\n                    ");
        builder.OpenElement(245, "span");
        builder.AddContent(246, GetDisplayString(searching ? "No matching records" : "No available records"));
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// The retry button reloads the current page without resetting to page 1.
    /// </summary>
    private RenderFragment ErrorStateContent => builder =>
    {
        if (ErrorTemplate != null)
        {
            builder.AddContent(247, ErrorTemplate);
            return;
        }

        builder.OpenElement(248, "span");
        builder.AddAttribute(249, "class", "sdt-state");
        builder.AddContent(250, ErrorIcon);
        builder.AddMarkupContent(251, "\n                ");
        builder.OpenElement(252, "span");
        builder.AddContent(253, ErrorMessage);
        builder.CloseElement();
        builder.AddMarkupContent(254, "\n                ");
        builder.OpenElement(255, "button");
        builder.AddAttribute(256, "type", "button");
        builder.AddAttribute(257, "class", "sdt-retry");
        builder.AddAttribute(258, "disabled", IsDisabled);
        builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RefreshAsync(false)));
        builder.AddContent(260, GetDisplayString("Try again"));
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Retries go through RetryChildrenAsync, which ignores clicks while the table is disabled.
    /// </summary>
    private RenderFragment ChildRetry(TItem item) => builder =>
    {
        builder.OpenElement(261, "span");
        builder.AddAttribute(262, "class", "sdt-child-status-row");
        builder.OpenElement(263, "span");
        builder.AddContent(264, GetDisplayString("Could not load data"));
        builder.CloseElement();
        builder.AddMarkupContent(265, "\n        ");
        builder.OpenElement(266, "button");
        builder.AddAttribute(267, "type", "button");
        builder.AddAttribute(268, "class", "sdt-retry");
        builder.AddAttribute(269, "disabled", IsDisabled);
        builder.AddAttribute(270, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RetryChildrenAsync(item)));
        builder.AddContent(271, GetDisplayString("Try again"));
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Renders nothing when the toggle is off. Each button calls SetViewModeAsync, which ignores
    /// the mode already shown.
    /// </summary>
    private RenderFragment ViewToggleFragment => builder =>
    {
        if (!ShowViewToggle) return;

        builder.OpenElement(275, "div");
        builder.AddAttribute(276, "class", "sdt-view-toggle");
        builder.AddAttribute(277, "role", "group");
        builder.AddAttribute(278, "aria-label", GetDisplayString("View mode"));

        builder.OpenElement(279, "button");
        builder.AddAttribute(280, "type", "button");
        builder.AddAttribute(281, "class", "sdt-view-button " + (CardsMode ? null : "sdt-active"));
        builder.AddAttribute(282, "aria-pressed", CardsMode ? "false" : "true");
        builder.AddAttribute(283, "aria-label", GetDisplayString("Table view"));
        builder.AddAttribute(284, "title", GetDisplayString("Table view"));
        builder.AddAttribute(285, "disabled", IsDisabled);
        builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewModeAsync(ViewModeEnumDto.Table)));
        builder.AddMarkupContent(287, "<svg viewBox=\"0 0 16 16\" fill=\"none\" aria-hidden=\"true\"><rect x=\"1.75\" y=\"2.75\" width=\"12.5\" height=\"10.5\" rx=\"1.5\" stroke=\"currentColor\" stroke-width=\"1.4\"></rect>\n                        <path d=\"M1.75 6.25h12.5M1.75 9.75h12.5M6.5 6.25v7\" stroke=\"currentColor\" stroke-width=\"1.4\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(288, "\n                ");

        builder.OpenElement(289, "button");
        builder.AddAttribute(290, "type", "button");
        builder.AddAttribute(291, "class", "sdt-view-button " + (CardsMode ? "sdt-active" : null));
        builder.AddAttribute(292, "aria-pressed", CardsMode ? "true" : "false");
        builder.AddAttribute(293, "aria-label", GetDisplayString("Card view"));
        builder.AddAttribute(294, "title", GetDisplayString("Card view"));
        builder.AddAttribute(295, "disabled", IsDisabled);
        builder.AddAttribute(296, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewModeAsync(ViewModeEnumDto.Cards)));
        builder.AddMarkupContent(297, "<svg viewBox=\"0 0 16 16\" fill=\"none\" aria-hidden=\"true\"><rect x=\"1.75\" y=\"1.75\" width=\"5.5\" height=\"5.5\" rx=\"1.4\" stroke=\"currentColor\" stroke-width=\"1.4\"></rect>\n                        <rect x=\"8.75\" y=\"1.75\" width=\"5.5\" height=\"5.5\" rx=\"1.4\" stroke=\"currentColor\" stroke-width=\"1.4\"></rect>\n                        <rect x=\"1.75\" y=\"8.75\" width=\"5.5\" height=\"5.5\" rx=\"1.4\" stroke=\"currentColor\" stroke-width=\"1.4\"></rect>\n                        <rect x=\"8.75\" y=\"8.75\" width=\"5.5\" height=\"5.5\" rx=\"1.4\" stroke=\"currentColor\" stroke-width=\"1.4\"></rect></svg>");
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// Renders nothing unless the chooser is both enabled and has a host.
    /// </summary>
    private RenderFragment ColumnChooserFragment => builder =>
    {
        if (!ColumnChooserVisible) return;

        builder.OpenElement(298, "button");
        builder.AddAttribute(299, "type", "button");
        builder.AddAttribute(300, "class", "sdt-chooser-open");
        builder.AddAttribute(301, "aria-label", GetDisplayString("Columns"));
        builder.AddAttribute(302, "title", GetDisplayString("Columns"));
        builder.AddAttribute(303, "disabled", IsDisabled);
        builder.AddAttribute(304, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenColumnChooser));
        builder.AddMarkupContent(305, "<svg viewBox=\"0 0 16 16\" fill=\"none\" aria-hidden=\"true\"><rect x=\"1.75\" y=\"2.75\" width=\"12.5\" height=\"10.5\" rx=\"1.5\" stroke=\"currentColor\" stroke-width=\"1.4\"></rect>\n                    <path d=\"M6.25 2.75v10.5M9.75 2.75v10.5\" stroke=\"currentColor\" stroke-width=\"1.4\"></path></svg>");
        builder.CloseElement();
    };

    /// <summary>
    /// Shown only while an order, hidden list or width override is in effect.
    /// </summary>
    private RenderFragment ResetColumnsFragment => builder =>
    {
        if (!ColumnsRearranged) return;

        builder.OpenElement(306, "button");
        builder.AddAttribute(307, "type", "button");
        builder.AddAttribute(308, "class", "sdt-reset-columns");
        builder.AddAttribute(309, "aria-label", GetDisplayString("Reset columns"));
        builder.AddAttribute(310, "title", GetDisplayString("Reset columns"));
        builder.AddAttribute(311, "disabled", IsDisabled);
        builder.AddAttribute(312, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetColumnsAsync));
        builder.AddMarkupContent(313, "<svg viewBox=\"0 0 16 16\" fill=\"none\" aria-hidden=\"true\"><path d=\"M2.5 8a5.5 5.5 0 1 0 1.6-3.9\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\"></path>\n                    <path d=\"M2.2 2.4v2.9h2.9\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>");
        builder.CloseElement();
    };

    /// <summary>
    /// Cards have no header row, so select-all and the sort controls move here in cards mode.
    /// </summary>
    private RenderFragment CardToolsFragment => builder =>
    {
        if (!CardsMode || !(SelectionColumnVisible || SortableColumns.Count > 0)) return;

        builder.OpenElement(314, "div");
        builder.AddAttribute(315, "class", "sdt-card-tools");
        if (SelectionColumnVisible)
        {
            var state = SelectAllState;
            builder.OpenElement(316, "span");
            builder.AddAttribute(317, "class", "sdt-select-all");
            builder.OpenElement(318, "input");
            builder.AddAttribute(319, "type", "checkbox");
            builder.AddAttribute(320, "class", "sdt-check " + (state == SelectAllStateEnumDto.Some ? "sdt-check-mixed" : null));
            builder.AddAttribute(321, "aria-label", GetDisplayString("Select All"));
            builder.AddAttribute(322, "title", GetDisplayString("Select All"));
            builder.AddAttribute(323, "aria-checked", state switch
            {
                SelectAllStateEnumDto.All => "true",
                SelectAllStateEnumDto.Some => "mixed",
                _ => "false",
            });
            builder.AddAttribute(324, "checked", state == SelectAllStateEnumDto.All);
            builder.AddAttribute(325, "disabled", IsDisabled);
            builder.AddAttribute(326, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, _ => ToggleSelectAllAsync()));
            builder.CloseElement();
            builder.CloseElement();
        }
        if (SortableColumns.Count > 0)
        {
            builder.OpenElement(327, "div");
            builder.AddAttribute(328, "class", "sdt-sort-picker");
            builder.OpenElement(329, "span");
            builder.AddAttribute(330, "class", "sdt-select-wrap");
            builder.OpenElement(331, "select");
            builder.AddAttribute(332, "aria-label", GetDisplayString("Sort by"));
            builder.AddAttribute(333, "disabled", IsDisabled);
            builder.AddAttribute(334, "value", SortColumn?.Key);
            builder.AddAttribute(335, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSortColumnChangedAsync));
            // An unsorted table shows a disabled placeholder option, since the select must show
            // some value.
            if (SortColumn == null)
            {
                builder.OpenElement(336, "option");
                builder.AddAttribute(337, "value");
                builder.AddAttribute(338, "selected");
                builder.AddAttribute(339, "disabled");
                builder.AddContent(340, GetDisplayString("Sort by"));
                builder.CloseElement();
            }
            foreach (var column in SortableColumns)
            {
                builder.OpenElement(341, "option");
                builder.AddAttribute(342, "value", column.Key);
                builder.AddAttribute(343, "selected", SortColumn == column);
                builder.SetKey(column);
                builder.AddContent(344, string.IsNullOrWhiteSpace(column.Title) ? column.Key : column.Title);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(345, "\n                            ");
            builder.AddMarkupContent(346, "<svg class=\"sdt-select-caret\" viewBox=\"0 0 10 6\" fill=\"none\" aria-hidden=\"true\"><path d=\"M1 1.5 5 5l4-3.5\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>");
            builder.CloseElement();
            builder.AddMarkupContent(347, "\n                        ");
            builder.OpenElement(348, "button");
            builder.AddAttribute(349, "type", "button");
            builder.AddAttribute(350, "class", "sdt-sort-direction");
            // The label names the direction a click will switch to.
            builder.AddAttribute(351, "aria-label", GetDisplayString(SortDescending ? "Sort ascending" : "Sort descending"));
            builder.AddAttribute(352, "title", GetDisplayString(SortDescending ? "Sort ascending" : "Sort descending"));
            // The direction cannot be toggled before a sort column is chosen.
            builder.AddAttribute(353, "disabled", IsDisabled || SortColumn == null);
            builder.AddAttribute(354, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSortDirectionAsync));
            builder.AddContent(355, SortGlyph(SortDescending ? SortDirectionEnumDto.Descending : SortDirectionEnumDto.Ascending, null));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Composes the built-in controls; each fragment decides whether it shows.
    /// </summary>
    private RenderFragment ToolbarControls => builder =>
    {
        builder.AddMarkupContent(356, "\n        ");
        builder.AddContent(357, ViewToggleFragment);
        builder.AddMarkupContent(358, "\n        ");
        builder.AddContent(359, ColumnChooserFragment);
        builder.AddMarkupContent(360, "\n        ");
        builder.AddContent(361, ResetColumnsFragment);
        builder.AddMarkupContent(362, "\n        ");
        builder.AddContent(363, CardToolsFragment);
        builder.AddMarkupContent(364, "\n    ");
    };

    /// <summary>
    /// A new context on each read, wrapping the same fragments as the default layout.
    /// </summary>
    private DataTableToolbarContext ToolbarContext =>
        new DataTableToolbarContext(SearchBox, ViewToggleFragment, CardToolsFragment, ColumnChooserFragment, ResetColumnsFragment);

    /// <summary>
    /// The chooser receives this table and localized labels, and works through the table's public
    /// column methods.
    /// </summary>
    private RenderFragment ColumnChooserContent => builder =>
    {
        builder.OpenComponent<StingrayColumnChooser<TItem>>(365);
        builder.AddComponentParameter(366, "Table", this);
        builder.AddComponentParameter(367, "MoveUpLabel", GetDisplayString("Move up"));
        builder.AddComponentParameter(368, "MoveDownLabel", GetDisplayString("Move down"));
        builder.AddComponentParameter(369, "ResetLabel", GetDisplayString("Reset"));
        builder.CloseComponent();
    };

    private RenderFragment RowCheckbox(TItem item, bool selected) => builder =>
    {
        builder.OpenElement(370, "input");
        builder.AddAttribute(371, "type", "checkbox");
        builder.AddAttribute(372, "class", "sdt-check");
        builder.AddAttribute(373, "aria-label", GetDisplayString("Select row"));
        builder.AddAttribute(374, "checked", selected);
        builder.AddAttribute(375, "disabled", IsDisabled || !CanSelect(item));
        // A checkbox change delivers a bool in ChangeEventArgs.Value; anything else counts as
        // unchecked.
        builder.AddAttribute(376, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            args => ToggleRowSelectionAsync(item, args.Value is bool isChecked && isChecked)));
        builder.CloseElement();
    };

    /// <summary>
    /// aria-expanded mirrors the visual state; the click runs the same checks as SetExpandedAsync.
    /// </summary>
    private RenderFragment ExpandToggle(TItem item, bool expanded) => builder =>
    {
        builder.OpenElement(377, "button");
        builder.AddAttribute(378, "type", "button");
        builder.AddAttribute(379, "class", "sdt-expand-toggle " + (expanded ? "sdt-expanded" : null));
        builder.AddAttribute(380, "aria-expanded", expanded ? "true" : "false");
        builder.AddAttribute(381, "aria-label", GetDisplayString("Expand row"));
        builder.AddAttribute(382, "disabled", IsDisabled);
        builder.AddAttribute(383, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpandedAsync(item)));
        builder.AddMarkupContent(384, "<svg class=\"sdt-expand-icon\" viewBox=\"0 0 16 16\" fill=\"none\" aria-hidden=\"true\"><path d=\"M6 3.5 10.5 8 6 12.5\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>");
        builder.CloseElement();
    };

    /// <summary>
    /// A HeaderTemplate replaces the title text in headers, card labels and the chooser's visible
    /// label.
    /// </summary>
    private RenderFragment ColumnLabel(StingrayDataColumn<TItem> column) => builder =>
    {
        if (column.HeaderTemplate != null)
            builder.AddContent(385, column.HeaderTemplate);
        else
            builder.AddContent(386, column.Title);
    };

    /// <summary>
    /// A Template receives the row; otherwise FormatCellValue supplies the text.
    /// </summary>
    private RenderFragment CellContent(StingrayDataColumn<TItem> column, TItem item) => builder =>
    {
        if (column.Template != null)
            builder.AddContent(387, column.Template(item));
        else
            builder.AddContent(388, FormatCellValue(column, item));
    };

    /// <summary>
    /// Draws one of three glyphs, for ascending, descending and unsorted.
    /// </summary>
    private RenderFragment SortGlyph(SortDirectionEnumDto direction, string? cssClass) => builder =>
    {
        builder.OpenElement(389, "svg");
        builder.AddAttribute(390, "class", cssClass);
        builder.AddAttribute(391, "viewBox", "0 0 10 14");
        builder.AddAttribute(392, "fill", "none");
        builder.AddAttribute(393, "aria-hidden", "true");
        switch (direction)
        {
            case SortDirectionEnumDto.Ascending:
                builder.AddMarkupContent(394, "<path d=\"M1 8.75 5 5.25l4 3.5\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path>");
                break;
            case SortDirectionEnumDto.Descending:
                builder.AddMarkupContent(395, "<path d=\"M1 5.25 5 8.75l4-3.5\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path>");
                break;
            default:
                builder.AddMarkupContent(396, "<path d=\"M1 5.5 5 2l4 3.5\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path>\n                <path d=\"M1 8.5 5 12l4-3.5\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path>");
                break;
        }
        builder.CloseElement();
    };

    /// <summary>
    /// The target may fall outside the range, such as 0 or TotalPages + 1; the button is disabled
    /// then, and GoToPageAsync clamps in any case.
    /// </summary>
    private RenderFragment PagerNav(string label, int target, bool atEnd, string path) => builder =>
    {
        builder.OpenElement(397, "li");
        builder.AddAttribute(398, "class", "sdt-page-item " + (atEnd ? "sdt-disabled" : null));
        builder.OpenElement(399, "button");
        builder.AddAttribute(400, "type", "button");
        builder.AddAttribute(401, "class", "sdt-page-link sdt-page-nav");
        builder.AddAttribute(402, "aria-label", GetDisplayString(label));
        builder.AddAttribute(403, "disabled", IsDisabled || atEnd);
        builder.AddAttribute(404, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(target)));
        builder.OpenElement(405, "svg");
        builder.AddAttribute(406, "class", "sdt-chevron");
        builder.AddAttribute(407, "viewBox", "0 0 16 16");
        builder.AddAttribute(408, "fill", "none");
        builder.AddAttribute(409, "aria-hidden", "true");
        builder.OpenElement(410, "path");
        builder.AddAttribute(411, "d", path);
        builder.AddAttribute(412, "stroke", "currentColor");
        builder.AddAttribute(413, "stroke-width", "1.6");
        builder.AddAttribute(414, "stroke-linecap", "round");
        builder.AddAttribute(415, "stroke-linejoin", "round");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// oninput fires on every keystroke, and OnSearchInputAsync debounces it.
    /// </summary>
    private RenderFragment SearchBoxMarkup => builder =>
    {
        builder.OpenElement(416, "div");
        builder.AddAttribute(417, "class", "sdt-search");
        builder.AddMarkupContent(418, "<svg class=\"sdt-search-icon\" viewBox=\"0 0 16 16\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"7.2\" cy=\"7.2\" r=\"4.7\" stroke=\"currentColor\" stroke-width=\"1.5\"></circle>\n            <path d=\"M10.8 10.8 14 14\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\"></path></svg>\n        ");
        builder.OpenElement(419, "input");
        builder.AddAttribute(420, "type", "search");
        builder.AddAttribute(421, "class", "sdt-search-input");
        builder.AddAttribute(422, "placeholder", _searchPlaceholder);
        builder.AddAttribute(423, "aria-label", _searchPlaceholder);
        builder.AddAttribute(424, "disabled", IsDisabled);
        builder.AddAttribute(425, "value", SearchValue);
        builder.AddAttribute(426, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInputAsync));
        builder.CloseElement();
        builder.CloseElement();
    };

    #endregion

    #region Nested types

    /// <summary>
    /// Cached per visible column by BuildPresentation.
    /// </summary>
    private readonly record struct ColumnPresentation(string? CssClass, string? Style);

    /// <summary>
    /// One cache entry per row key: its state, plus the children once loaded.
    /// </summary>
    private readonly record struct ChildLoad(ChildLoadState State, IReadOnlyList<TItem> Children);

    /// <summary>A row to render, with its nesting depth and whether it has children to descend into.</summary>
    protected readonly record struct RowRenderInfo(TItem Item, int Depth, bool HasChildren);

    /// <summary>Identifies a row by reference when no <see cref="ItemKey"/> is given.</summary>
    private readonly struct ReferenceKey : IEquatable<ReferenceKey>
    {
        private readonly object _item;

        /// <summary>
        /// Wraps the row object, so equality and hashing follow identity rather than the row's own
        /// Equals.
        /// </summary>
        public ReferenceKey(object item) => _item = item;

        public bool Equals(ReferenceKey other) => ReferenceEquals(_item, other._item);

        public override bool Equals(object? obj) => obj is ReferenceKey other && Equals(other);

        /// <summary>
        /// RuntimeHelpers.GetHashCode gives the identity hash even when the type overrides
        /// GetHashCode, which matches the ReferenceEquals test above.
        /// </summary>
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_item);
    }

    /// <summary>
    /// Separate record types keep these keys from equalling a row's (depth, key) tuple or each
    /// other.
    /// </summary>
    protected readonly record struct DetailRowKey(int Depth, object Key);

    protected readonly record struct ChildStatusRowKey(int Depth, object Key);

    /// <summary>The keys of a row's ancestors, used to stop a tree that revisits a row above it.</summary>
    protected sealed class AncestorChain
    {
        /// <summary>
        /// The empty chain has a null key, which Contains skips.
        /// </summary>
        public static readonly AncestorChain Empty = new AncestorChain(null, null);

        private readonly object? _key;
        private readonly AncestorChain? _parent;

        private AncestorChain(object? key, AncestorChain? parent)
        {
            _key = key;
            _parent = parent;
        }

        /// <summary>
        /// Shares the parent chain, so each branch of the tree extends its own path without
        /// copying.
        /// </summary>
        public AncestorChain With(object key) => new AncestorChain(key, this);

        /// <summary>
        /// Walks from this link to the root using the key's Equals, so ItemKey values compare by
        /// value and ReferenceKey by identity. Depth is capped at 64, so the walk is short.
        /// </summary>
        public bool Contains(object key)
        {
            for (var link = this; link != null; link = link._parent)
            {
                if (link._key != null && link._key.Equals(key)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Only Failed lets EnsureChildrenLoadedAsync start again; Loading and Loaded stop it.
    /// </summary>
    private enum ChildLoadState
    {
        Loading = 0,
        Loaded = 1,
        Failed = 2,
    }

    #endregion
}
