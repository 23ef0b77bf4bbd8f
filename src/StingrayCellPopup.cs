/*
 * Renders a clickable anchor span that wraps Trigger, next to a panel div whose Content exists
 * only while the popup is open. Opening sets _open. After the next render, OnAfterRenderAsync
 * imports the shared JS module if it is not loaded yet. It then calls openPopup with both element
 * references and a .NET reference, so script can call CloseFromJsAsync on a click outside. Closing
 * calls closePopup if the panel was positioned, clears _open and raises OpenChanged. JS errors and
 * a disconnected circuit are swallowed, and a failed import is remembered and not retried.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Stingray.Components.DataTable
{
    public class StingrayCellPopup : ComponentBase, IAsyncDisposable
    {
        private ElementReference _anchor;
        private ElementReference _panel;

        private IJSObjectReference? _module;
        private DotNetObjectReference<StingrayCellPopup>? _selfRef;
        private bool _open;
        /// <summary>
        /// True only after openPopup succeeded; it gates both repositioning and the closePopup
        /// call.
        /// </summary>
        private bool _positioned;
        /// <summary>
        /// Set once an import fails, after which GetModuleAsync returns null without trying again.
        /// </summary>
        private bool _moduleUnavailable;

        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

        /// <summary>Cell content tag - click toggles the popup.</summary>
        [Parameter] public RenderFragment? Trigger { get; set; }

        /// <summary>Popup panel content (e.g. a filter input).</summary>
        [Parameter] public RenderFragment? Content { get; set; }

        /// <summary>Whether clicking inside the popup content closes it.</summary>
        [Parameter]
        public bool CloseOnContentClick { get; set; } = true;

        // Raised when the popup opens or closes, also when a click outside closes it.
        [Parameter] public EventCallback<bool> OpenChanged { get; set; }

        /// <summary>
        /// Created on first positioning and reused for later openings, so one reference lives until
        /// DisposeAsync.
        /// </summary>
        private DotNetObjectReference<StingrayCellPopup> SelfRef =>
            _selfRef ??= DotNetObjectReference.Create(this);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "sdt-popup-anchor");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
            // Keeps the toggle click from bubbling to enclosing elements such as a row's own click
            // handler.
            builder.AddEventStopPropagationAttribute(3, "onclick", true);
            builder.AddElementReferenceCapture(4, element => _anchor = element);
            builder.AddContent(5, Trigger);
            builder.CloseElement();

            builder.AddMarkupContent(6, "\n\n");

            builder.OpenElement(7, "div");
            // When closed the class is "sdt-popup-panel " with a trailing space, because
            // concatenating null adds nothing.
            builder.AddAttribute(8, "class", "sdt-popup-panel " + (_open ? "sdt-popup-open" : null));
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnContentClickAsync));
            builder.AddElementReferenceCapture(10, element => _panel = element);
            // Content is only in the render tree while open, so its child components are rebuilt
            // on every opening.
            if (_open)
                builder.AddContent(11, Content);
            builder.CloseElement();
        }

        private async Task ToggleAsync()
        {
            if (_open)
            {
                await CloseAsync();
                return;
            }

            // No StateHasChanged is needed here, because the EventCallback created for this
            // component re-renders it after the handler completes.
            _open = true;
            if (OpenChanged.HasDelegate) await OpenChanged.InvokeAsync(true);
            // Positioned in OnAfterRenderAsync, once the panel element exists.
        }

        private async Task CloseAsync()
        {
            if (!_open) return;
            // Released before _open is cleared so closePopup still receives the panel while its
            // content is rendered.
            await ReleasePanelAsync();
            _open = false;
            if (OpenChanged.HasDelegate) await OpenChanged.InvokeAsync(false);
            // Needed because CloseFromJsAsync runs from a JS call, which does not re-render
            // automatically.
            StateHasChanged();
        }

        private Task OnContentClickAsync() =>
            CloseOnContentClick ? CloseAsync() : Task.CompletedTask;

        // Invoked from JS click-outside.
        [JSInvokable]
        public Task CloseFromJsAsync() => CloseAsync();

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs after every render but positions once per opening; ReleasePanelAsync resets
            // _positioned for the next one.
            if (!_open || _positioned) return;

            var module = await GetModuleAsync();
            // Without a module the panel stays open but unpositioned.
            if (module is null) return;

            try
            {
                await module.InvokeVoidAsync("openPopup", _anchor, _panel, SelfRef);
                // If openPopup throws, _positioned stays false and the next render tries again.
                _positioned = true;
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
        }

        private async ValueTask<IJSObjectReference?> GetModuleAsync()
        {
            if (_module is not null || _moduleUnavailable) return _module;
            try
            {
                _module = await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", JsModule.Path);
            }
            catch { _moduleUnavailable = true; }
            return _module;
        }

        private async Task ReleasePanelAsync()
        {
            if (!_positioned) return;
            // Cleared before the JS call, so a failing closePopup is not retried on the next
            // close.
            _positioned = false;
            if (_module is null) return;
            try { await _module.InvokeVoidAsync("closePopup", _panel); }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
        }

        /// <summary>
        /// Order matters: the panel is released through the module before the module itself is
        /// disposed, then the .NET reference is freed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await ReleasePanelAsync();
            if (_module is not null)
            {
                try { await _module.DisposeAsync(); }
                catch (JSDisconnectedException) { }
                catch (JSException) { }
                _module = null;
            }
            _selfRef?.Dispose();
            _selfRef = null;
        }
    }
}
