/*
 * Renders a panel for a DataTableBase table with one list item per column, in the table's current
 * order. Each item has a visibility switch and move-up/move-down buttons, and a footer holds a
 * reset button. When the table reports a duplicate column key, an error paragraph replaces the
 * list. Every switch, move and reset handler hands the table's returned task to Mutate, which
 * awaits it and then asks the table to refresh the chooser. After each render the list is wired to
 * the table's drag module through "init", and the wired element is remembered so DisposeAsync can
 * call "dispose" on that same element.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Stingray.Components.DataTable.Base;

namespace Stingray.Components.DataTable;

/// <summary>
/// Panel listing every column with a show/hide switch and move-up/move-down buttons, plus a
/// reset button. When two columns share a key it shows an error instead of the list.
/// </summary>
public class StingrayColumnChooser<TItem> : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Required. BuildRenderTree and both lifecycle methods dereference it with no null check.
    /// </summary>
    [Parameter, EditorRequired] public DataTableBase<TItem> Table { get; set; } = null!;
    [Parameter] public string MoveUpLabel { get; set; } = "Move up";
    [Parameter] public string MoveDownLabel { get; set; } = "Move down";
    [Parameter] public string ResetLabel { get; set; } = "Reset";

    /// <summary>
    /// Filled by the element reference capture on each render that emits the list. A render of the
    /// error branch leaves it at its previous value.
    /// </summary>
    private ElementReference _listElement;
    // The list that init was called on, which dispose must target.
    private ElementReference _dragElement;
    /// <summary>
    /// True from a successful "init" until the next DisposeAsync. It prevents a second init on the
    /// same list and makes DisposeAsync do nothing when nothing is wired.
    /// </summary>
    private bool _dragAttached;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once per render and used to choose between the error paragraph and the column list.
        var duplicateKey = Table.DuplicateColumnKey();

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sdt-chooser");

        if (duplicateKey is not null)
        {
            builder.OpenElement(2, "p");
            builder.AddAttribute(3, "class", "sdt-chooser-error");
            builder.AddAttribute(4, "data-testid", "chooser-duplicate-key");
            builder.AddMarkupContent(5, "\r\n            Two or more columns share the key \"");
            builder.AddContent(6, duplicateKey);
            builder.AddMarkupContent(7, "\", so column order and visibility cannot\r\n            tell them apart. Give each a distinct Name. A column's key is Name, else SortKey, else\r\n            Title — and Title is localized, so it is not a safe identifier.\r\n        ");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(8, "ul");
            builder.AddAttribute(9, "class", "sdt-chooser-list");
            // OnAfterRenderAsync compares this captured reference with the wired one to detect
            // that a new list element was rendered.
            builder.AddElementReferenceCapture(10, element => { _listElement = element; });

            var ordered = Table.OrderedColumns();
            var reorder = Table.AllowColumnReorder;

            foreach (var column in ordered)
            {
                var visible = Table.IsColumnVisible(column);
                var label = DataTableBase<TItem>.ColumnLabelText(column);

                // A move button is usable only when there is a neighbour to swap with.
                var canMoveUp = reorder && DataTableBase<TItem>.SwapTargetIndex(ordered, column, -1) >= 0;
                var canMoveDown = reorder && DataTableBase<TItem>.SwapTargetIndex(ordered, column, 1) >= 0;

                builder.OpenElement(11, "li");
                builder.AddAttribute(12, "class", "sdt-chooser-item");
                // The column key, label and freeze value are exposed as data attributes on each
                // item.
                builder.AddAttribute(13, "data-sdt-key", column.Key);
                builder.AddAttribute(14, "data-sdt-freeze", column.Freeze);
                builder.AddAttribute(15, "data-sdt-label", label);
                // A null value makes Blazor omit the attribute. For example, with
                // AllowColumnReorder false both flags are false, so every item gets
                // data-sdt-nodrag="true".
                builder.AddAttribute(16, "data-sdt-nodrag", (canMoveUp || canMoveDown) ? null : "true");
                // Keying each item by its column object makes a reorder move the existing elements
                // instead of rewriting each position's contents.
                builder.SetKey(column);

                builder.OpenElement(17, "label");
                builder.AddAttribute(18, "class", "sdt-chooser-label");

                builder.OpenElement(19, "span");
                builder.AddContent(20, label);
                builder.CloseElement();
                builder.AddMarkupContent(21, "\r\n                        ");
                builder.OpenElement(22, "input");
                builder.AddAttribute(23, "type", "checkbox");
                builder.AddAttribute(24, "class", "sdt-check sdt-chooser-switch");
                builder.AddAttribute(25, "role", "switch");
                builder.AddAttribute(26, "checked", visible);
                // The last visible column cannot be hidden.
                builder.AddAttribute(27, "disabled", visible && Table.VisibleColumnCount <= 1);
                // The pattern test yields false for a null or non-bool Value, so anything other
                // than a checked box hides the column.
                builder.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => Mutate(Table.SetColumnVisibleAsync(column, args.Value is true))));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(29, "\r\n                    ");
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "sdt-chooser-actions");

                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "class", "sdt-chooser-move");
                builder.AddAttribute(35, "aria-label", MoveUpLabel);
                // Disabled when reordering is off or when SwapTargetIndex finds no neighbour in
                // the -1 direction.
                builder.AddAttribute(36, "disabled", !canMoveUp);
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Mutate(Table.MoveColumnAsync(column, -1))));
                builder.AddMarkupContent(38, "<svg viewBox=\"0 0 14 14\" fill=\"none\" aria-hidden=\"true\"><path d=\"M7 12.2V3M3.4 6.6 7 3l3.6 3.6\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>");
                builder.CloseElement();
                builder.AddMarkupContent(39, "\r\n                        ");
                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "type", "button");
                builder.AddAttribute(42, "class", "sdt-chooser-move");
                builder.AddAttribute(43, "aria-label", MoveDownLabel);
                builder.AddAttribute(44, "disabled", !canMoveDown);
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Mutate(Table.MoveColumnAsync(column, 1))));
                builder.AddMarkupContent(46, "<svg viewBox=\"0 0 14 14\" fill=\"none\" aria-hidden=\"true\"><path d=\"M7 1.8V11M3.4 7.4 7 11l3.6-3.6\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "sdt-chooser-footer");

        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "type", "button");
        builder.AddAttribute(51, "class", "sdt-chooser-reset");
        builder.AddAttribute(52, "data-testid", "chooser-reset");
        // Reset goes through Mutate like the other controls, so the panel refreshes only after the
        // table has finished resetting.
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Mutate(Table.ResetColumnsAsync())));
        builder.AddContent(54, ResetLabel);
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseElement();
    }

    // Every switch/move/reset re-renders this panel once the table has applied the change.
    private async Task Mutate(Task work)
    {
        // The refresh runs after the change is applied. If the task throws, the refresh is skipped
        // and the exception reaches the event callback.
        await work;
        Table.RefreshColumnChooser();
    }

    // With two columns sharing a key the list is not rendered, so the drag is not wired.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A shared key removes the wired list, and the list rendered once the key is mended is a
        // new element, so the old one is released and the new one wired below.
        if (_dragAttached && _dragElement.Id != _listElement.Id)
        {
            // Clears _dragAttached and releases the old element, so the checks below go on to wire
            // the new list.
            await DisposeAsync();
        }

        // With a duplicate key no list exists, so _listElement would not refer to a rendered list
        // and wiring is skipped.
        if (_dragAttached || Table.DuplicateColumnKey() is not null)
        {
            return;
        }

        // A null module returns without setting _dragAttached, so each later render tries again.
        var module = await Table.GetDragModuleAsync();
        if (module is null)
        {
            return;
        }

        // Set only on success, so a failed invoke leaves the next render free to retry.
        try
        {
            // Sends the list element, the table's drag callback reference and the mode string
            // "list".
            await module.InvokeVoidAsync("init", _listElement, Table.DragCallbackRef, "list");
            _dragElement = _listElement;
            _dragAttached = true;
        }
        catch (JSDisconnectedException)
        {
            // Circuit already down; nothing left to wire.
        }
        catch (JSException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_dragAttached)
        {
            return;
        }

        // Cleared before any await, so a repeated call returns early. It stays cleared even when
        // the JavaScript "dispose" fails, which leaves the next render free to wire again.
        _dragAttached = false;
        var module = await Table.GetDragModuleAsync();
        if (module is null)
        {
            return;
        }

        try
        {
            // Targets _dragElement instead of _listElement, because by the time this runs
            // _listElement may already hold a newer list.
            await module.InvokeVoidAsync("dispose", _dragElement);
        }
        catch (JSDisconnectedException)
        {
            // Circuit already dead.
        }
        catch (JSException)
        {
        }
    }
}
