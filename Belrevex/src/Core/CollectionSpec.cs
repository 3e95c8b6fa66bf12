/*
 * One collection that Store keeps in the rows table: its path in the state tree ("sales" or
 * "restaurant.orders"), the record fields that give its date key, whether only a live window of it
 * is kept in memory, and whether open records stay in memory whatever their date.
 */
namespace Belrevex.Core
{
    public sealed class CollectionSpec
    {
        public readonly string Path;
        /// <summary>Top-level key: the part before the '.'.</summary>
        public readonly string Root;
        /// <summary>Key inside Root for a nested path; null for a flat one.</summary>
        public readonly string Child;
        public readonly string[] DateFields;
        public readonly bool Windowed;
        public readonly bool OnlyClosedOld;

        public CollectionSpec(string path, string[] dateFields, bool windowed, bool onlyClosedOld)
        {
            Path = path;
            int dot = path.IndexOf('.');
            Root = dot < 0 ? path : path.Substring(0, dot);
            Child = dot < 0 ? null : path.Substring(dot + 1);
            DateFields = dateFields ?? new string[0];
            Windowed = windowed;
            OnlyClosedOld = onlyClosedOld;
        }
    }
}
