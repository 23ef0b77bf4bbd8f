// Column drag, column resize and cell popup positioning for Stingray.Components.DataTable.
// Imported by DataTableBase, StingrayColumnChooser and StingrayCellPopup through JsModule.Path.

// What init attached to each element, so dispose can take it off again.
const attached = new WeakMap();
// What openPopup attached for each panel, so closePopup can take it off again.
const popups = new WeakMap();

// Pixels the pointer must travel before a press on a column becomes a drag, so a plain click
// still reaches the sort button.
const dragThreshold = 5;
const minWidth = 32;
const keyboardStep = 10;

/**
 * Wires dragging and resizing. mode "table": element is the <table data-sdt-id> and its
 * th[data-sdt-key] headers are the items; mode "list": element is the chooser's <ul> and its
 * li[data-sdt-key] rows are the items. A drop on an item of the same freeze side calls
 * MoveColumnToKeyAsync; a finished resize calls SetColumnWidthByKeyAsync.
 */
export function init(element, dotNetRef, mode) {
    if (!element) return;
    dispose(element);
    const itemSelector = mode === "list" ? "li[data-sdt-key]" : "th[data-sdt-key]";
    let gesture = null;

    const itemAt = (x, y) => {
        const hit = document.elementFromPoint(x, y)?.closest(itemSelector);
        return hit && element.contains(hit) ? hit : null;
    };

    const droppable = (source, target) =>
        target && target !== source && !target.hasAttribute("data-sdt-nodrag")
        && target.getAttribute("data-sdt-freeze") === source.getAttribute("data-sdt-freeze");

    const setTarget = target => {
        if (gesture.target === target) return;
        gesture.target?.classList.remove("sdt-drop-target");
        gesture.target = target;
        target?.classList.add("sdt-drop-target");
    };

    // The live width goes to the variable the cells' inline styles read, keyed by the header's
    // position among the visible column headers.
    const widthVariable = header => {
        const headers = [...element.querySelectorAll("th[data-sdt-key]")];
        return `--sdt-w-${element.getAttribute("data-sdt-id")}-${headers.indexOf(header)}`;
    };

    const commitWidth = (header, variable, px) =>
        dotNetRef.invokeMethodAsync("SetColumnWidthByKeyAsync", header.getAttribute("data-sdt-key"), px)
            .catch(() => { })
            // The committed width now stands in the cell styles; the variable is dropped, as it is
            // keyed by position and would follow another column after a reorder.
            .finally(() => element.style.removeProperty(variable));

    const onPointerDown = e => {
        if (e.button !== 0 || gesture) return;
        const handle = e.target.closest("[data-sdt-resize]");
        const item = e.target.closest(itemSelector);
        if (!item || !element.contains(item)) return;
        if (handle) {
            e.preventDefault();
            const rtl = getComputedStyle(element).direction === "rtl";
            gesture = { kind: "resize", item, startX: e.clientX, startWidth: item.getBoundingClientRect().width,
                        sign: rtl ? -1 : 1, variable: widthVariable(item), width: null };
        } else if (!item.hasAttribute("data-sdt-nodrag")) {
            gesture = { kind: "drag", item, startX: e.clientX, startY: e.clientY, dragging: false, target: null };
        } else {
            return;
        }
        document.addEventListener("pointermove", onPointerMove);
        document.addEventListener("pointerup", onPointerUp);
        document.addEventListener("pointercancel", onPointerCancel);
    };

    const onPointerMove = e => {
        if (gesture.kind === "resize") {
            gesture.width = Math.max(minWidth, gesture.startWidth + gesture.sign * (e.clientX - gesture.startX));
            element.style.setProperty(gesture.variable, `${gesture.width}px`);
            return;
        }
        if (!gesture.dragging) {
            if (Math.hypot(e.clientX - gesture.startX, e.clientY - gesture.startY) < dragThreshold) return;
            gesture.dragging = true;
            gesture.item.classList.add("sdt-dragging");
        }
        e.preventDefault();
        const target = itemAt(e.clientX, e.clientY);
        setTarget(droppable(gesture.item, target) ? target : null);
    };

    const end = () => {
        document.removeEventListener("pointermove", onPointerMove);
        document.removeEventListener("pointerup", onPointerUp);
        document.removeEventListener("pointercancel", onPointerCancel);
        const done = gesture;
        gesture = null;
        if (done.kind === "drag") {
            done.item.classList.remove("sdt-dragging");
            done.target?.classList.remove("sdt-drop-target");
        }
        return done;
    };

    const onPointerUp = () => {
        const done = end();
        if (done.kind === "resize") {
            if (done.width !== null) commitWidth(done.item, done.variable, done.width);
            return;
        }
        if (!done.dragging) return;
        // The click that follows a drag would otherwise sort the column it started on.
        element.addEventListener("click", swallowClick, { capture: true, once: true });
        setTimeout(() => element.removeEventListener("click", swallowClick, { capture: true }), 0);
        if (done.target) {
            dotNetRef.invokeMethodAsync("MoveColumnToKeyAsync",
                done.item.getAttribute("data-sdt-key"), done.target.getAttribute("data-sdt-key")).catch(() => { });
        }
    };

    const onPointerCancel = () => {
        const done = end();
        if (done.kind === "resize") element.style.removeProperty(done.variable);
    };

    // The handle is a focusable separator, so the arrow keys resize it as well.
    const onKeyDown = e => {
        const handle = e.target.closest?.("[data-sdt-resize]");
        if (!handle || (e.key !== "ArrowLeft" && e.key !== "ArrowRight")) return;
        const header = handle.closest("th[data-sdt-key]");
        if (!header) return;
        e.preventDefault();
        const grow = (e.key === "ArrowRight") === (getComputedStyle(element).direction !== "rtl");
        const width = Math.max(minWidth, header.getBoundingClientRect().width + (grow ? keyboardStep : -keyboardStep));
        const variable = widthVariable(header);
        element.style.setProperty(variable, `${width}px`);
        commitWidth(header, variable, width);
    };

    element.addEventListener("pointerdown", onPointerDown);
    element.addEventListener("keydown", onKeyDown);
    attached.set(element, () => {
        if (gesture) onPointerCancel();
        element.removeEventListener("pointerdown", onPointerDown);
        element.removeEventListener("keydown", onKeyDown);
    });
}

function swallowClick(e) {
    e.stopPropagation();
    e.preventDefault();
}

/** Removes what init attached to the element. */
export function dispose(element) {
    const detach = element && attached.get(element);
    if (!detach) return;
    attached.delete(element);
    detach();
}

/**
 * Places the open panel below the anchor, kept inside the viewport, and calls CloseFromJsAsync
 * on a press outside both.
 */
export function openPopup(anchor, panel, dotNetRef) {
    if (!anchor || !panel) return;
    closePopup(panel);

    const place = () => {
        const a = anchor.getBoundingClientRect();
        const p = panel.getBoundingClientRect();
        const left = Math.max(0, Math.min(a.left, window.innerWidth - p.width));
        // Opens upwards when there is no room below.
        const top = a.bottom + p.height > window.innerHeight && a.top >= p.height ? a.top - p.height : a.bottom;
        panel.style.left = `${left}px`;
        panel.style.top = `${top}px`;
    };
    const onPointerDown = e => {
        if (anchor.contains(e.target) || panel.contains(e.target)) return;
        dotNetRef.invokeMethodAsync("CloseFromJsAsync").catch(() => { });
    };

    place();
    document.addEventListener("pointerdown", onPointerDown, true);
    // The panel is fixed to the viewport, so it follows the anchor when anything scrolls.
    window.addEventListener("scroll", place, true);
    window.addEventListener("resize", place);
    popups.set(panel, () => {
        document.removeEventListener("pointerdown", onPointerDown, true);
        window.removeEventListener("scroll", place, true);
        window.removeEventListener("resize", place);
        panel.style.removeProperty("left");
        panel.style.removeProperty("top");
    });
}

/** Undoes openPopup for the panel. */
export function closePopup(panel) {
    const release = panel && popups.get(panel);
    if (!release) return;
    popups.delete(panel);
    release();
}
