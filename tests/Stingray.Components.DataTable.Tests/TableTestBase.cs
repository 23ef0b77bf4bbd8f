using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Stingray.Components.DataTable.Tests;

/// <summary>
/// Runs JS interop loose, as the browser side of drag, resize and popups is not part of a bUnit run.
/// </summary>
public abstract class TableTestBase : BunitContext
{
    protected TableTestBase() => JSInterop.Mode = JSRuntimeMode.Loose;

    // A debounce renders from a timer, whose continuation needs a thread-pool thread. With test classes
    // running in parallel and blocking threads in synchronous waits, a machine with few cores can hold it
    // back past bUnit's one-second default. A wait that passes returns at once, so the longer limit costs
    // nothing.
    static TableTestBase() => DefaultWaitTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Rows "P01" to "Pnn", with ages 20 upwards and every third one in team "Red".</summary>
    protected static List<Person> People(int count) =>
        Enumerable.Range(1, count).Select(i => new Person(i, $"P{i:00}", 19 + i, i % 3 == 0 ? "Red" : "Blue")).ToList();

    /// <summary>The text of one column's cells in the data rows, top to bottom.</summary>
    protected static string[] Names(IRenderedComponent<IComponent> cut, int column = 1) =>
        cut.FindAll($"tbody tr:not(.sdt-filler) td:nth-child({column})").Select(td => td.TextContent).ToArray();
}

public sealed record Person(int Id, string Name, int Age, string Team);

/// <summary>An app's localizer: the given translations, and "not found" for any other key.</summary>
public sealed class DictionaryLocalizer(Dictionary<string, string> texts) : IStringLocalizer
{
    public LocalizedString this[string name] =>
        texts.TryGetValue(name, out var text) ? new(name, text) : new(name, name, resourceNotFound: true);

    public LocalizedString this[string name, params object[] arguments] => this[name];

    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) =>
        texts.Select(t => new LocalizedString(t.Key, t.Value));
}
