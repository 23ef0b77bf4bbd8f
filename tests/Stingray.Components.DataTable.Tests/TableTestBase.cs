using Bunit;

namespace Stingray.Components.DataTable.Tests;

/// <summary>
/// Runs JS interop loose, as the browser side of drag, resize and popups is not part of a bUnit run.
/// </summary>
public abstract class TableTestBase : BunitContext
{
    protected TableTestBase() => JSInterop.Mode = JSRuntimeMode.Loose;

    /// <summary>Rows "P01" to "Pnn", with ages 20 upwards and every third one in team "Red".</summary>
    protected static List<Person> People(int count) =>
        Enumerable.Range(1, count).Select(i => new Person(i, $"P{i:00}", 19 + i, i % 3 == 0 ? "Red" : "Blue")).ToList();
}

public sealed record Person(int Id, string Name, int Age, string Team);
