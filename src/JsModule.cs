namespace Stingray.Components.DataTable
{
    /// <summary>
    /// Static-web-asset path of the shared ES module. Pinned with the package
    /// version so a library update cannot serve a stale module from the browser
    /// cache.
    /// </summary>
    internal static class JsModule
    {
        /// <summary>
        /// The version query, such as ?v=1.4.0, gives browsers a new cache key with each release.
        /// </summary>
        internal static readonly string Path =
            $"./_content/Stingray.Components.DataTable/StingrayDataTableDrag.js?v={DataTableVersion.Current}";
    }
}
