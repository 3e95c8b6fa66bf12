/*
 * Keeps the app's state tree in SQLite: top-level values go to the kv table, and the listed
 * collections go one record per row into the rows table. Load rebuilds the tree, with only rows on
 * or after Cutoff for windowed collections, and records a baseline: the ids, object identities,
 * array instances, key texts and clock it saw. Save compares the tree with that baseline inside
 * one transaction and writes, updates or deletes only what differs, so Load (or Reset) must run
 * before the first Save. Evict saves, raises Cutoff and drops older rows from memory while keeping
 * them on disk. The export methods stream the database to a temp file and swap it in, and
 * ImportFrom merges archive months into the tree and then forces a full Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Belrevex.Core
{
    /// <summary>
    /// SQLite-backed store. The in-memory tree is still the shape the app uses
    /// (state.sales, state.products, ...), but it is no longer a mirror of the
    /// database: only the LIVE window of windowed collections is loaded. Everything
    /// else lives on disk and is fetched by date when a report asks for it.
    ///
    /// Save walks the tree with three per-collection strategies chosen by the
    /// array's identity:
    ///   * array untouched since the last save  -> nothing to write at all
    ///   * same array with a dirty list          -> only the touched records
    ///   * anything else                         -> walk the array, write modified rows (JNode stamps)
    /// </summary>
    public sealed class Store : IDisposable
    {
        // Collections that live in their own table rather than inside the state blob.
        // Flat ones are top-level keys, nested ones are (root, child).
        public static readonly CollectionSpec[] Collections =
        {
            new CollectionSpec("products",        null,        false, false),
            new CollectionSpec("customers",       null,        false, false),
            new CollectionSpec("users",           null,        false, false),
            new CollectionSpec("suppliers",       null,        false, false),
            new CollectionSpec("heldSales",       null,        false, false),
            new CollectionSpec("cashShifts",      new[]{"openedAt","date"}, false, false),
            new CollectionSpec("purchaseReceipts",new[]{"date"},false, false),
            // Windowed: only the live range is in memory.
            new CollectionSpec("sales",           new[]{"date"},true,  false),
            new CollectionSpec("stockMovements",  new[]{"date"},true,  false),
            new CollectionSpec("restaurant.orders",new[]{"closedAt","createdAt"},true,true),
            new CollectionSpec("f27.cardTx",   new[]{"date"},false,false),
            new CollectionSpec("f31.priceLog",  new[]{"date"},false,false),
            new CollectionSpec("auditLog",      new[]{"date"},false,false),
            new CollectionSpec("supplierLedger",new[]{"date"},false,false),
            new CollectionSpec("cashEntries",   new[]{"date"},false,false),
            new CollectionSpec("inventoryCounts",new[]{"date"},false,false),
            new CollectionSpec("restaurant.voids89",new[]{"at"},false,false),
            new CollectionSpec("f26.bankTx",new[]{"date"},false,false),
            new CollectionSpec("f26.invoices",new[]{"date"},false,false),
            new CollectionSpec("customerPayments",new[]{"date"},false,false),
            new CollectionSpec("securityLog36",new[]{"date"},false,false),
        };

        /// <summary>
        /// Owned by this store and closed in Dispose; ExportFile opens its own connection instead.
        /// </summary>
        public readonly SqliteDb Db;
        /// <summary>
        /// Held as yyyy-MM-dd text, so every comparison with it, in C# and in SQL, is a plain
        /// ordinal string comparison, which matches calendar order for that format.
        /// </summary>
        public string Cutoff { get; private set; }   // ISO date; older days live on disk only
        /// <summary>
        /// Taken from JNode.Clock at the end of Load.
        /// </summary>
        public long LoadClock;                       // clock at load — UI detects re-loads
        /// <summary>
        /// A fresh GUID on every Load, so two loads never share a token even when the clock has not
        /// moved.
        /// </summary>
        public string LoadId = "";                   // opaque per-Load token; UI keys render state on this
        /// <summary>
        /// Used as the OFFSET of the probe in ComputeCutoff, not as a limit on the rows Load reads.
        /// </summary>
        public const int MaxLiveSales = 40000;        // hard RAM bound even on a mobbed day

        /// <summary>
        /// Per collection, the ids of rows that are in memory and stored. Only ids in this set are
        /// ever deleted by Save, so rows left on disk outside the live window are never removed by
        /// a save.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _savedIds = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Next ord for a new row of each collection: MAX(ord)+1 at Load, or 1 for an empty
        /// collection. Ord fixes the order in which rows load and export.
        /// </summary>
        private readonly Dictionary<string, long> _nextOrd = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Serialised text of top-level values that are not JNodes, because those carry no Stamp
        /// and can only be compared by text.
        /// </summary>
        private readonly Dictionary<string, string> _savedPrim = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys that currently have a row in the kv table.
        /// </summary>
        private readonly HashSet<string> _savedKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Collection paths whose "present:" meta flag is set.
        /// </summary>
        private readonly HashSet<string> _present = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The array instance each collection held at the last Save. A different instance sends
        /// Save down the full-walk path.
        /// </summary>
        private readonly Dictionary<string, JArr> _lastArr = new Dictionary<string, JArr>(StringComparer.Ordinal);
        // Identity -> id per collection, so a record seen two Saves ago is still
        // recognised (and left alone) even though _lastArr only remembers one pass.
        private readonly Dictionary<string, Dictionary<JObj, string>> _savedRefs = new Dictionary<string, Dictionary<JObj, string>>(StringComparer.Ordinal);
        /// <summary>
        /// Clock value up to which everything counts as written; a Stamp above it marks a node as
        /// modified.
        /// </summary>
        private long _lastSave;

        public Store(string path)
        {
            // Creates the tables if they are missing, so opening a new file gives an empty but
            // usable store.
            Db = new SqliteDb(path);
            try
            {
            Db.Exec("CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT)");
            Db.Exec("CREATE TABLE IF NOT EXISTS kv(key TEXT PRIMARY KEY, ord INTEGER NOT NULL, data TEXT NOT NULL)");
            // One row per record, keyed by (coll, id). dkey is the record's yyyy-MM-dd date, or
            // NULL when it has none or when an open order must stay in memory.
            Db.Exec("CREATE TABLE IF NOT EXISTS rows(coll TEXT NOT NULL, id TEXT NOT NULL, ord INTEGER NOT NULL, dkey TEXT, data TEXT NOT NULL, PRIMARY KEY(coll,id))");
            // Serves the date-range reads, Months and the windowed Load filter.
            Db.Exec("CREATE INDEX IF NOT EXISTS rows_dkey ON rows(coll,dkey)");
            Db.Exec("CREATE INDEX IF NOT EXISTS rows_ord ON rows(coll,ord)");
            // Computed here from the rows already stored, so Load uses a window that fits
            // MaxLiveSales.
            Cutoff = ComputeCutoff(DateTime.Now);
            }
            catch { Db.Dispose(); throw; }
        }

        /// <summary>
        /// Live window that still fits under MaxLiveSales. Starts from the configured
        /// three months; on a heavy period that can be tens of thousands of sales.
        /// Pushing the cutoff forward keeps the heap bounded; the older rows stay
        /// on disk and still show in every report.
        /// </summary>
        public string ComputeCutoff(DateTime now)
        {
            // Starting point: the first day of the month three months back.
            string cutoff = DefaultCutoff(now);
            try
            {
                // Cheap probe: how much is newer than the configured window?
                string edge = Db.Scalar("SELECT dkey FROM rows WHERE coll='sales' AND dkey IS NOT NULL ORDER BY dkey DESC LIMIT 1 OFFSET " + MaxLiveSales) as string;
                // No such row, or that row is already older than the default cutoff: the default
                // window holds at most MaxLiveSales dated sales, so it is kept.
                if (string.IsNullOrEmpty(edge) || string.CompareOrdinal(edge, cutoff) <= 0) return cutoff;
                // Never move the cutoff past the last seven days.
                string floor = now.AddDays(-7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Returns the earlier of edge and floor. Sales dated on the edge day itself still
                // load (dkey >= cutoff), so the live count can go slightly above MaxLiveSales.
                return string.CompareOrdinal(edge, floor) > 0 ? floor : edge;
            }
            catch { return cutoff; }
        }

        /// <summary>
        /// Always the first day of a month, three calendar months before the current month. A call
        /// on any day of the fifth month returns the first of the second month, and a January call
        /// wraps to October of the previous year through AddMonths.
        /// </summary>
        public static string DefaultCutoff(DateTime now)
        {
            var first = new DateTime(now.Year, now.Month, 1);
            var start = first.AddMonths(-3);
            return start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public string Meta(string key)
        {
            // The "as string" cast yields null for a missing key or for a value that isn't a
            // string.
            return Db.Scalar("SELECT value FROM meta WHERE key=?", key) as string;
        }

        public void SetMeta(string key, string value)
        {
            Db.Exec("INSERT OR REPLACE INTO meta(key,value) VALUES(?,?)", key, value);
        }

        public bool IsEmpty
        {
            get
            {
                // The meta table is not counted, so a database holding only "present:" flags still
                // reports empty.
                return Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM kv")) == 0
                    && Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM rows")) == 0;
            }
        }

        // --- load ---

        public static string DateKey(JObj o, string[] fields)
        {
            // The first field, in the given order, whose value looks like an ISO
            // date wins; a field that doesn't look like a date is skipped.
            foreach (var f in fields)
            {
                // The shape check needs at least ten characters, so s[4] and s[7] are in range.
                // "yyyy-MM-ddTHH:mm" gives "yyyy-MM-dd". A null result is stored as a NULL dkey;
                // such rows always load in windowed collections and are never evicted.
                string s = Json.ToStr(o[f]);
                if (s.Length >= 10 && char.IsDigit(s[0]) && s[4] == '-' && s[7] == '-')
                    return s.Substring(0, 10);
            }
            return null;
        }

        /// <summary>
        /// Used only for OnlyClosedOld collections: an order that is not closed gets a NULL dkey,
        /// which keeps it in memory whatever its date.
        /// </summary>
        private static bool Closed(JObj o) { return Json.ToBool(o["closed"]); }

        /// <summary>Rebuild the state tree from the database (live window of windowed collections).</summary>
        public JObj Load()
        {
            // Clears the baseline. _savedIds, _savedRefs and _nextOrd are replaced per collection
            // below.
            _lastArr.Clear(); _savedKeys.Clear(); _savedPrim.Clear(); _present.Clear();
            var state = new JObj();

            // Top-level keys (branding, cash, settings, daily, ...), in their saved order.
            foreach (var kv in Db.Rows("SELECT key,data FROM kv ORDER BY ord"))
            {
                string key = (string)kv[0];
                var node = Json.Parse((string)kv[1]);
                // Keys are set in their stored ord order, so the tree's key order matches the last
                // save.
                state.SetRaw(key, node);
                _savedKeys.Add(key);
                var set = state[key];
                // Node values are later compared by Stamp, and anything else by this serialised
                // text.
                if (!(set is JNode)) _savedPrim[key] = Json.Write(set); // not a node; re-serialise on compare
            }

            foreach (var c in Collections)
            {
                var ids = new HashSet<string>(StringComparer.Ordinal);
                _savedIds[c.Path] = ids;
                var refs = new Dictionary<JObj, string>(RefEq.Instance);
                _savedRefs[c.Path] = refs;
                object mo = Db.Scalar("SELECT MAX(ord) FROM rows WHERE coll=?", c.Path);
                // Ord continues after the highest stored value, including evicted rows, so new
                // rows never take an existing position.
                _nextOrd[c.Path] = (mo == null ? 0L : Convert.ToInt64(mo)) + 1;
                long total = Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM rows WHERE coll=?", c.Path));
                // The flag tells "saved as an empty array" apart from "never had the collection".
                // Both leave zero rows.
                bool present = Meta("present:" + c.Path) == "1";
                if (present) _present.Add(c.Path);
                if (total == 0)
                {
                    // A collection that was EMPTY when last saved must load as an EMPTY
                    // array, not null. First-ever run (nothing marked present) still
                    // leaves it absent.
                    if (present) Attach(state, c, new JArr());
                    continue;
                }
                // Capacity is only a hint; it is capped at 100000 so a huge count does not
                // preallocate a huge list.
                var arr = new JArr((int)Math.Min(total, 100000));
                // Windowed collections load rows with a NULL dkey or a dkey on or after Cutoff.
                // Other collections load every row.
                var sql = c.Windowed
                    ? Db.Rows("SELECT id,data FROM rows WHERE coll=? AND (dkey IS NULL OR dkey>=?) ORDER BY ord", c.Path, Cutoff)
                    : Db.Rows("SELECT id,data FROM rows WHERE coll=? ORDER BY ord", c.Path);
                foreach (var row in sql)
                {
                    var o = Json.Parse((string)row[1]) as JObj;
                    // Rows whose data is not a JSON object are skipped and never enter ids, so
                    // Save will not delete them either.
                    if (o == null) continue;
                    arr.AddRaw(o);
                    ids.Add((string)row[0]);
                    // Maps each object's identity to its stored id, so Save matches records by
                    // reference even when their "id" field changes.
                    refs[o] = (string)row[0];
                }
                Attach(state, c, arr);
            }

            // Setting _lastSave to the current clock makes nothing that was just loaded count as
            // modified. ClearDirty drops the dirty marks raised while the tree was being built.
            _lastSave = JNode.Clock;
            LoadClock = JNode.Clock;
            LoadId = Guid.NewGuid().ToString("N");
            JNode.AnchorRoot = state;
            JNode.ClearDirty();
            return state;
        }

        private static void Attach(JObj state, CollectionSpec c, JArr arr)
        {
            // For a nested path the parent object is created when it is missing, so
            // restaurant.orders can load before any kv entry for "restaurant" exists.
            if (c.Child == null) state.SetRaw(c.Root, arr);
            else
            {
                var parent = state[c.Root] as JObj;
                if (parent == null) { parent = new JObj(); state.SetRaw(c.Root, parent); }
                parent.SetRaw(c.Child, arr);
            }
        }

        private static JArr Resolve(JObj state, CollectionSpec c)
        {
            // Returns null when the root or child is missing or is not an array. Save treats that
            // as a collection that is gone.
            if (c.Child == null) return state[c.Root] as JArr;
            var parent = state[c.Root] as JObj;
            return parent == null ? null : parent[c.Child] as JArr;
        }

        // --- save ---

        /// <summary>
        /// Persist the tree in one transaction. Returns the number of rows actually
        /// written (0 for a save that found nothing to do).
        /// </summary>
        public int Save(JObj state)
        {
            int r = 0;
            // The stamp is taken before SaveCore runs.
            long stamp = JNode.Clock;   // anything mutated after this counts as unsaved
            // SaveCore's writes all run inside one transaction.
            var restore = Snapshot();
            try { Db.Transaction(() => r = SaveCore(state)); }
            catch { restore(); throw; }
            _lastSave = stamp;
            // Dirty lists are cleared only after the transaction, so the next Save starts from an
            // empty list.
            JNode.ClearDirty();
            return r;
        }

        private Action Snapshot()
        {
            var ids = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var kv in _savedIds) ids[kv.Key] = new HashSet<string>(kv.Value, StringComparer.Ordinal);
            var refs = new Dictionary<string, Dictionary<JObj, string>>(StringComparer.Ordinal);
            foreach (var kv in _savedRefs) refs[kv.Key] = new Dictionary<JObj, string>(kv.Value, RefEq.Instance);
            var ords = new Dictionary<string, long>(_nextOrd, StringComparer.Ordinal);
            var prims = new Dictionary<string, string>(_savedPrim, StringComparer.Ordinal);
            var keys = new List<string>(_savedKeys);
            var present = new List<string>(_present);
            return () =>
            {
                _savedIds.Clear(); foreach (var kv in ids) _savedIds[kv.Key] = kv.Value;
                _savedRefs.Clear(); foreach (var kv in refs) _savedRefs[kv.Key] = kv.Value;
                _nextOrd.Clear(); foreach (var kv in ords) _nextOrd[kv.Key] = kv.Value;
                _savedPrim.Clear(); foreach (var kv in prims) _savedPrim[kv.Key] = kv.Value;
                _savedKeys.Clear(); _savedKeys.UnionWith(keys);
                _present.Clear(); _present.UnionWith(present);
                // The failed pass took the arrays' dirty lists, so the next Save walks every array.
                _lastArr.Clear();
            };
        }

        private int SaveCore(JObj state)
        {
            // Every statement in here is parameterised.
            int written = 0;

            // Top-level keys (branding, cash, settings, daily, undoTrash, user.md, ...)
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Ord is the key's position in the tree's enumeration. It is written only for keys
            // that changed, so the stored order of unchanged keys keeps its older value.
            int ord = 0;
            foreach (var kvp in state)
            {
                ord++;
                string key = kvp.Key;
                seen.Add(key);
                var cspec = FindRoot(key);
                // Only flat collections are skipped. A root such as "restaurant" that only holds
                // nested collections goes on into kv, and its child arrays are stripped at
                // serialisation.
                if (cspec != null && cspec.Child == null)
                {
                    // A collection stored in its own table must NOT also live in the
                    // key-value store.
                    if (_savedKeys.Contains(key)) { Db.Exec("DELETE FROM kv WHERE key=?", key); _savedKeys.Remove(key); _savedPrim.Remove(key); }
                    continue;
                }
                var v = kvp.Value;
                var nv = v as JNode;
                string prim = null;
                // A key missing from kv always counts as changed.
                bool changed = !_savedKeys.Contains(key);
                if (nv != null)
                {
                    if (nv.Stamp > _lastSave) changed = true;
                }
                else
                {
                    // Non-node values are rewritten only when their text differs from the text
                    // cached at Load or at the last save.
                    prim = Json.Write(v);
                    string sp; if (!_savedPrim.TryGetValue(key, out sp) || sp != prim) changed = true;
                }
                if (changed)
                {
                    // Node values are serialised only when they are written; primitives reuse the
                    // text computed for the comparison.
                    if (prim == null) prim = WriteWithoutChildCollections(key, v);
                    Db.Exec("INSERT OR REPLACE INTO kv(key,ord,data) VALUES(?,?,?)", key, (long)ord, prim);
                    if (nv == null) _savedPrim[key] = prim;
                    _savedKeys.Add(key);
                    written++;
                }
            }
            // Iterates over a copy because _savedKeys is modified in the loop. Keys that have left
            // the tree are deleted from kv.
            foreach (var k in new List<string>(_savedKeys))
                if (!seen.Contains(k)) { Db.Exec("DELETE FROM kv WHERE key=?", k); _savedKeys.Remove(k); _savedPrim.Remove(k); written++; }

            // Collections in their own table: rows must stay in sync with the array.
            foreach (var c in Collections)
            {
                HashSet<string> ids;
                // Fallbacks for collections that Load never set up, such as after Reset.
                if (!_savedIds.TryGetValue(c.Path, out ids)) { ids = new HashSet<string>(StringComparer.Ordinal); _savedIds[c.Path] = ids; }
                long next;
                if (!_nextOrd.TryGetValue(c.Path, out next)) next = 1;
                var arr = Resolve(state, c);
                JArr prevHere;
                _lastArr.TryGetValue(c.Path, out prevHere);
                // Skips the collection only when the same instance, with no stamp after the last
                // save, is already flagged present. A new instance or a missing flag always gets a
                // full pass.
                if (arr != null && ReferenceEquals(arr, prevHere) && arr.Stamp <= _lastSave && _present.Contains(c.Path))
                    continue;   // identical to what's already stored — a full-day Save no longer re-INSERTs every row
                _lastArr[c.Path] = arr;
                // A present array sets the flag. An absent one clears it, and the sweep below then
                // deletes every tracked row, because nothing is kept.
                if (arr != null && !_present.Contains(c.Path)) { SetMeta("present:" + c.Path, "1"); _present.Add(c.Path); }
                else if (arr == null && _present.Contains(c.Path)) { Db.Exec("DELETE FROM meta WHERE key=?", "present:" + c.Path); _present.Remove(c.Path); }
                Dictionary<JObj, string> revRefs;
                if (!_savedRefs.TryGetValue(c.Path, out revRefs)) { revRefs = new Dictionary<JObj, string>(RefEq.Instance); _savedRefs[c.Path] = revRefs; }
                // The fast path runs only for the same instance with a dirty list. It writes
                // changed and new records and never deletes rows.
                if (arr != null && ReferenceEquals(arr, prevHere) && JNode.TryTakeDirty(arr, out var dirty))
                {
                    // Only the records that were touched. On a busy day this turns an
                    // O(every row ever) pass into O(changed rows) per Save.
                    foreach (var o in dirty)
                    {
                        string idH;
                        if (revRefs.TryGetValue(o, out idH))
                        {
                            // A known object is rewritten only when its own Stamp is newer than
                            // the last save.
                            if (o.Stamp > _lastSave)
                            {
                                Db.Exec("UPDATE rows SET dkey=?, data=? WHERE coll=? AND id=?", (c.OnlyClosedOld && !Closed(o)) ? null : DateKey(o, c.DateFields), Json.Write(o), c.Path, idH);
                                written++;
                            }
                            continue;
                        }
                        string id = o.Str("id");
                        // A record with no id gets a GUID that is written back into the record
                        // itself, so later saves reuse it.
                        if (id.Length == 0) { id = Guid.NewGuid().ToString("N"); o.Set("id", id); }
                        string key2 = (c.OnlyClosedOld && !Closed(o)) ? null : DateKey(o, c.DateFields);
                        if (!ids.Contains(id))
                        {
                            // The id may still be on disk, for example an evicted row that came
                            // back into the array. Its old ord is reused so it keeps its place;
                            // otherwise it takes the next ord.
                            object oldRow = Db.Scalar("SELECT ord FROM rows WHERE coll=? AND id=?", c.Path, id);
                            long oldOrd = oldRow != null ? Convert.ToInt64(oldRow) : next++;
                            Db.Exec("INSERT OR REPLACE INTO rows(coll,id,ord,dkey,data) VALUES(?,?,?,?,?)", c.Path, id, oldOrd, key2, Json.Write(o));
                            ids.Add(id);
                        }
                        else Db.Exec("UPDATE rows SET dkey=?, data=? WHERE coll=? AND id=?", key2, Json.Write(o), c.Path, id);
                        revRefs[o] = id;
                        written++;
                    }
                    _nextOrd[c.Path] = next;
                }
                else
                {
                // before is how many objects were tracked. mutated counts how many of them are
                // still found in the array.
                int before = revRefs.Count, mutated = 0; bool addedHere = false;
                if (arr != null)
                    foreach (var x in arr)
                    {
                        var o = x as JObj;
                        if (o == null) continue;
                        string idH;
                        if (revRefs.TryGetValue(o, out idH))
                        {
                            mutated++;
                            if (o.Stamp > _lastSave)
                            {
                                Db.Exec("UPDATE rows SET dkey=?, data=? WHERE coll=? AND id=?", (c.OnlyClosedOld && !Closed(o)) ? null : DateKey(o, c.DateFields), Json.Write(o), c.Path, idH);
                                written++;
                            }
                            continue;
                        }
                        // Reached only for objects that no tracked identity matches.
                        addedHere = true;
                        string id = o.Str("id");
                        if (id.Length == 0) { id = Guid.NewGuid().ToString("N"); o.Set("id", id); }
                        string key2 = (c.OnlyClosedOld && !Closed(o)) ? null : DateKey(o, c.DateFields);
                        if (!ids.Contains(id))
                        {
                            object oldRow = Db.Scalar("SELECT ord FROM rows WHERE coll=? AND id=?", c.Path, id);
                            long oldOrd = oldRow != null ? Convert.ToInt64(oldRow) : next++;
                            Db.Exec("INSERT OR REPLACE INTO rows(coll,id,ord,dkey,data) VALUES(?,?,?,?,?)", c.Path, id, oldOrd, key2, Json.Write(o));
                            ids.Add(id);
                        }
                        else Db.Exec("UPDATE rows SET dkey=?, data=? WHERE coll=? AND id=?", key2, Json.Write(o), c.Path, id);
                        revRefs[o] = id;
                        written++;
                    }
                // Only pay for the identity sweep when something can actually have
                // gone missing: a known record no longer in the array, or an addition
                // with counts that don't add up.
                if (mutated != before || (addedHere && revRefs.Count != ids.Count))
                {
                    var inArr = new HashSet<JObj>(RefEq.Instance);
                    var keep = new HashSet<string>(StringComparer.Ordinal);
                    if (arr != null)
                        foreach (var q in arr) { var o = q as JObj; if (o == null) continue; inArr.Add(o); string hid; if (revRefs.TryGetValue(o, out hid)) keep.Add(hid); }
                    var drop = new List<JObj>();
                    // Identities that are no longer in the array are forgotten.
                    foreach (var kvp in revRefs) if (!inArr.Contains(kvp.Key)) drop.Add(kvp.Key);
                    foreach (var d in drop) revRefs.Remove(d);
                    var dead = new List<string>();
                    foreach (var id in ids) if (!keep.Contains(id)) dead.Add(id);
                    // Deletes only ids in the tracked set. Rows evicted earlier were removed from
                    // it, so their disk rows survive.
                    foreach (var id in dead) { Db.Exec("DELETE FROM rows WHERE coll=? AND id=?", c.Path, id); ids.Remove(id); written++; }
                }
                _nextOrd[c.Path] = next;
                }
            }
            return written;
        }

        private static CollectionSpec FindRoot(string root)
        {
            // A flat spec wins. Otherwise the last nested spec with that root is returned, or null
            // for an ordinary key.
            CollectionSpec nested = null;
            foreach (var c in Collections)
                if (c.Root == root)
                {
                    if (c.Child == null) return c;
                    nested = c;
                }
            return nested;
        }

        /// <summary>Serialise a top-level node without its collection children.</summary>
        private static string WriteWithoutChildCollections(string root, object v)
        {
            var obj = v as JObj;
            if (obj == null) return Json.Write(v);
            List<string> skip = null;
            foreach (var c in Collections)
                if (c.Root == root && c.Child != null) { if (skip == null) skip = new List<string>(); skip.Add(c.Child); }
            if (skip == null) return Json.Write(v);
            // A shallow copy without the child collection keys, so those rows are stored only in
            // the rows table and not a second time in kv.
            var copy = new JObj();
            foreach (var kvp in obj)
                if (!skip.Contains(kvp.Key)) copy.SetRaw(kvp.Key, kvp.Value);
            var s = Json.Write(copy);
            // Points each child node's Parent back to obj, so the live object, not the temporary
            // copy, is their parent.
            foreach (var kvp in obj) { var nd = kvp.Value as JNode; if (nd != null) nd.Parent = obj; }
            return s;
        }

        // --- eviction ---

        /// <summary>Raise the window cutoff; rows older than it leave memory (stay on disk).</summary>
        public int Evict(JObj state, string newCutoff)
        {
            // The cutoff only moves forward; an equal or earlier value does nothing and returns 0.
            if (string.CompareOrdinal(newCutoff, Cutoff) <= 0) return 0;
            // The save runs before the cutoff moves, so everything about to leave memory is on
            // disk.
            Save(state);                    // make sure nothing dirty is about to disappear
            Cutoff = newCutoff;
            int evicted = 0;
            foreach (var c in Collections)
            {
                if (!c.Windowed) continue;
                var arr = Resolve(state, c);
                HashSet<string> ids;
                if (arr == null || !_savedIds.TryGetValue(c.Path, out ids)) continue;
                // The KEEP list is a new list; the array is replaced in one step
                // rather than spliced in place.
                var keep = new List<object>(arr.Count);
                foreach (var x in arr)
                {
                    var o = x as JObj;
                    // Only records whose id is tracked as saved can leave memory; all others stay
                    // in the array.
                    if (o != null && ids.Contains(o.Str("id")))
                    {
                        // Open orders in OnlyClosedOld collections are never evicted, whatever
                        // their date.
                        if (!c.OnlyClosedOld || Closed(o))
                        {
                            string k = DateKey(o, c.DateFields);
                            // Records without a date key stay in memory, matching the NULL dkey
                            // that always loads.
                            if (k != null && k.Length > 0 && string.CompareOrdinal(k, Cutoff) < 0)
                            {
                                // Removed from ids and from the identity map, so a later sweep
                                // neither sees the record nor deletes its disk row.
                                ids.Remove(o.Str("id"));
                                Dictionary<JObj, string> rv;
                                if (_savedRefs.TryGetValue(c.Path, out rv)) rv.Remove(o);
                                evicted++;
                                continue;
                            }
                        }
                    }
                    keep.Add(x);
                }
                if (keep.Count != arr.Count)
                {
                    // The evicted rows are already on disk, so replacing the array
                    // is not an unsaved change.
                    arr.ReplaceAll(keep);
                    // Raises _lastSave to the current clock.
                    _lastSave = JNode.Clock;
                }
            }
            return evicted;
        }

        // --- restore / import ---

        /// <summary>Restore from a JSON export: clear everything and reload from the blob.</summary>
        public void ReplaceWith(JObj state, IEnumerable<JObj> archiveMonths)
        { Db.Transaction(() => { Reset(); ImportFrom(state, archiveMonths); }); }

        public void Reset()
        {
            // The other meta keys are kept; only the "present:" flags go, together with all kv and
            // row data.
            Db.Transaction(() => { Db.Exec("DELETE FROM rows"); Db.Exec("DELETE FROM kv"); Db.Exec("DELETE FROM meta WHERE key LIKE 'present:%'"); });
            // With all bookkeeping empty, the next Save treats every key and record as new and
            // writes it.
            _savedIds.Clear(); _nextOrd.Clear(); _savedPrim.Clear(); _savedKeys.Clear(); _present.Clear(); _lastArr.Clear(); _savedRefs.Clear();
        }

        // --- small queries the UI uses ---

        /// <summary>Range read that leaves out rows whose id is in skipIds.</summary>
        public List<JObj> RangeExcept(string coll, string from, string to, HashSet<string> skipIds)
        {
            var outp = new List<JObj>();
            // The date bounds are inclusive. Rows with a NULL dkey never match, since a comparison
            // with NULL is not true.
            foreach (var r in Db.Rows("SELECT id,data FROM rows WHERE coll=? AND dkey>=? AND dkey<=? ORDER BY ord", coll, from, to))
            { if (skipIds != null && skipIds.Contains((string)r[0])) continue; outp.Add((JObj)Json.Parse((string)r[1])); }
            return outp;
        }

        /// <summary>Rows of one collection whose date key is within [from, to], in insertion order.</summary>
        public List<JObj> Range(string coll, string from, string to)
        {
            var outp = new List<JObj>();
            // Each row is parsed into a new object, separate from the in-memory tree.
            foreach (var r in Db.Rows("SELECT data FROM rows WHERE coll=? AND dkey>=? AND dkey<=? ORDER BY ord", coll, from, to))
                outp.Add((JObj)Json.Parse((string)r[0]));
            return outp;
        }

        public List<string> Months(string coll)
        {
            var outp = new List<string>();
            // Lists "yyyy-MM" months that have dated rows before Cutoff: the months kept only on
            // disk for windowed collections.
            foreach (var r in Db.Rows("SELECT DISTINCT substr(dkey,1,7) FROM rows WHERE coll=? AND dkey IS NOT NULL AND dkey<? ORDER BY 1", coll, Cutoff))
                outp.Add((string)r[0]);
            return outp;
        }

        /// <summary>
        /// Counts every stored row of the collection, including those outside the live window.
        /// </summary>
        public long Count(string coll) { return Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM rows WHERE coll=?", coll)); }

        public JObj FindRow(string coll, string id)
        {
            object d = Db.Scalar("SELECT data FROM rows WHERE coll=? AND id=?", coll, id);
            // Returns null when no row has that id; otherwise a freshly parsed copy.
            return d == null ? null : (JObj)Json.Parse((string)d);
        }

        // --- export (same shape the JS exporter wrote) ---

        /// <summary>
        /// Build a full export from the live tree, including the rows of windowed
        /// collections that are currently evicted (they're on disk only while the app runs).
        /// </summary>
        public JObj ExportAll(JObj state)
        {
            var outp = new JObj();
            // The copy is shallow: apart from the replaced collections, values are the state's own
            // nodes.
            foreach (var kvp in state) outp.SetRaw(kvp.Key, kvp.Value);
            foreach (var c in Collections)
            {
                if (!c.Windowed) continue;
                var arr = new JArr();
                // Windowed collections are rebuilt from every stored row, evicted ones included.
                // Other collections come from memory as they are.
                foreach (var r in Db.Rows("SELECT data FROM rows WHERE coll=? ORDER BY ord", c.Path))
                    arr.AddRaw(Json.Parse((string)r[0]));
                if (c.Child == null) outp.SetRaw(c.Root, arr);
                else { var p = state[c.Root] as JObj; if (p != null) { var pc = p.ShallowCopy(); pc.SetRaw(c.Child, arr); outp.SetRaw(c.Root, pc); } }
            }
            return outp;
        }

        // --- load helpers ---

        public static void Reparent(JNode n)
        {
            var o = n as JObj;
            // Recurses through objects and arrays, setting each child's Parent to its container.
            if (o != null) { foreach (var kvp in o) { var c = kvp.Value as JNode; if (c != null) { c.Parent = o; Reparent(c); } } return; }
            var a = n as JArr;
            if (a != null) { foreach (var x in a) { var c = x as JNode; if (c != null) { c.Parent = a; Reparent(c); } } }
        }

        // --- export to JSON file (same shape as the JS exporter) ---

        /// <summary>
        /// Full JSON export, written straight from the database: the key-value entries
        /// plus every collection with all its rows. No state JObj is needed.
        /// </summary>
        public void ExportTo(string file) { WriteExport(Db, file); }

        /// <summary>
        /// Same export, through its own connection to the database file. Reads only.
        /// </summary>
        public static void ExportFile(string dbPath, string file)
        { using (var db = new SqliteDb(dbPath)) WriteExport(db, file); }

        private static void JsonKey(TextWriter w, string k)
        {
            w.Write('"');
            foreach (char c in k)
            {
                if (c == '"' || c == '\\') { w.Write('\\'); w.Write(c); }
                else if (c < 32) w.Write("\\u" + ((int)c).ToString("x4"));
                else w.Write(c);
            }
            w.Write("\":");
        }

        private static void WriteRows(SqliteDb db, TextWriter w, string coll)
        {
            w.Write('[');
            bool first = true;
            foreach (var r in db.Rows("SELECT data FROM rows WHERE coll=? ORDER BY ord", coll))
            {
                if (!first) w.Write(',');
                first = false;
                // Stored JSON text is copied verbatim without reparsing, so the export holds
                // exactly what the rows table holds.
                w.Write((string)r[0]);
            }
            w.Write(']');
        }

        private static void WriteExport(SqliteDb db, string file)
        {
            // All reads for the export happen inside a single db.ReadSnapshot call.
            db.ReadSnapshot(() => WriteExportCore(db, file));
        }

        private static void WriteExportCore(SqliteDb db, string file)
        {
            var present = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in db.Rows("SELECT key FROM meta WHERE key LIKE 'present:%'"))
                present.Add(((string)r[0]).Substring(8));
            var withRows = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in db.Rows("SELECT DISTINCT coll FROM rows"))
                withRows.Add((string)r[0]);

            // A collection belongs in the export if it has rows, or if the app had it
            // even with none. First-ever run has neither -> key omitted.
            Func<CollectionSpec, bool> inOut = (CollectionSpec c) => withRows.Contains(c.Path) || present.Contains(c.Path);

            // Writes to a temp file first, so the target stays whole until ReplaceFile swaps the
            // finished file in.
            string tmp = file + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
            using (var w = new StreamWriter(fs, new System.Text.UTF8Encoding(true), 65536))
            {
                w.Write('{');
                bool firstKey = true;
                var writtenRoot = new HashSet<string>(StringComparer.Ordinal);
                var nestedGroups = new Dictionary<string, List<CollectionSpec>>(StringComparer.Ordinal);
                foreach (var r in db.Rows("SELECT key,data FROM kv ORDER BY ord"))
                {
                    string key = (string)r[0];
                    string data = (string)r[1];
                    var cspec = FindRoot(key);
                    if (cspec != null && cspec.Child == null) continue;   // stale kv copy of an own-table collection
                    if (!firstKey) w.Write(',');
                    firstKey = false;
                    JsonKey(w, key);
                    writtenRoot.Add(key);
                    // Merge nested collections (restaurant.orders, f27.cardTx, …) into the
                    // root object; a standalone "restaurant.orders" key is not a valid JS object path.
                    var kids = new List<CollectionSpec>();
                    foreach (var c in Collections)
                        if (c.Root == key && c.Child != null && inOut(c)) kids.Add(c);
                    // Example: data {"a":1} with one child is written as {"a":1, then
                    // ,"orders":[...], then the closing brace.
                    string t = data.TrimEnd();
                    if (kids.Count == 0 || !t.EndsWith("}", StringComparison.Ordinal))
                    { w.Write(data); continue; }
                    string body = t.Substring(0, t.Length - 1);
                    w.Write(body);
                    // When the body is just "{", with no keys, the first child gets no leading
                    // comma.
                    bool firstKid = body.TrimEnd().EndsWith("{", StringComparison.Ordinal);
                    foreach (var c in kids)
                    {
                        if (!firstKid) w.Write(',');
                        firstKid = false;
                        JsonKey(w, c.Child);
                        WriteRows(db, w, c.Path);
                    }
                    w.Write('}');
                }
                // Own-table collections, then nested ones whose root has no kv entry.
                foreach (var c in Collections)
                {
                    if (!inOut(c)) continue;
                    if (c.Child == null)
                    {
                        if (!firstKey) w.Write(',');
                        firstKey = false;
                        JsonKey(w, c.Root);
                        WriteRows(db, w, c.Path);
                        continue;
                    }
                    // That root's children were already spliced into its kv object above.
                    if (writtenRoot.Contains(c.Root)) continue;
                    List<CollectionSpec> grp;
                    if (!nestedGroups.TryGetValue(c.Root, out grp)) { grp = new List<CollectionSpec>(); nestedGroups[c.Root] = grp; }
                    grp.Add(c);
                }
                foreach (var kvp in nestedGroups)
                {
                    if (!firstKey) w.Write(',');
                    firstKey = false;
                    JsonKey(w, kvp.Key);
                    w.Write('{');
                    bool firstSub = true;
                    foreach (var c in kvp.Value)
                    {
                        if (!firstSub) w.Write(',');
                        firstSub = false;
                        JsonKey(w, c.Child);
                        WriteRows(db, w, c.Path);
                    }
                    w.Write('}');
                }
                w.Write('}');
                w.Flush();
                // Flush(true) asks the OS to push the data to disk before the swap.
                fs.Flush(true);
            }
            ReplaceFile(tmp, file);
        }

        /// <summary>
        /// Put the freshly written temp file in place of the target. File.Replace is
        /// tried first; if it fails, the target is deleted and the temp file moved in.
        /// </summary>
        public static void ReplaceFile(string tmp, string file)
        {
            // With no existing target, a plain move puts the file in place.
            if (!File.Exists(file)) { File.Move(tmp, file); return; }
            try
            {
                // A null backup name means no backup copy of the old file is kept.
                File.Replace(tmp, file, null);
            }
            catch
            {
                // The fallback deletes the target and then moves the temp file in.
                File.Delete(file);
                File.Move(tmp, file);
            }
        }

        // --- merging an archive file into the live tree (restore path) ---

        /// <summary>Merge months saved by OLDER versions (local archive, forward-patch) into state.</summary>
        public void ImportFrom(JObj state, IEnumerable<JObj> archiveMonths)
        {
            // Each archive month adds sales, stockMovements and restaurantOrders; the last goes
            // into restaurant.orders.
            if (archiveMonths != null)
                foreach (var am in archiveMonths)
                {
                    Merge(state, "sales", am.Arr("sales"));
                    Merge(state, "stockMovements", am.Arr("stockMovements"));
                    var oa = am.Arr("restaurantOrders");
                    // The "restaurant" object is created only when there are orders to merge.
                    if (oa != null && oa.Count > 0) Merge(state.ObjOrNew("restaurant"), "orders", oa);
                }
            // Lowering _lastSave to -1 makes every node with a Stamp of zero or more count as
            // modified, so the Save below writes the whole tree.
            _lastSave = -1;
            Save(state);
        }

        private static void Merge(JObj owner, string key, JArr add)
        {
            if (add == null || add.Count == 0) return;
            JArr a = owner.ArrOrNew(key);
            var have = new HashSet<string>(StringComparer.Ordinal);
            // Ids already in the array are collected first, so on a duplicate the existing
            // in-memory record wins over the archive copy.
            foreach (var o in a.Objs()) have.Add(o.Str("id"));
            var newRows = new List<object>();
            foreach (var x in add)
            {
                var o = x as JObj;
                // HashSet.Add returns false for an id already seen, so within the archive only the
                // first copy of each id is taken.
                if (o != null && have.Add(o.Str("id"))) newRows.Add(o);
            }
            newRows.AddRange(a.ToList());
            // Sorts by "date", or by "closedAt" when "date" is null, using ordinal string order;
            // for ISO strings that is chronological. List.Sort is not stable, so records with
            // equal dates can swap places.
            newRows.Sort((x, y) =>
                string.CompareOrdinal(Json.ToStr(((JObj)x)["date"] ?? ((JObj)x)["closedAt"]),
                                      Json.ToStr(((JObj)y)["date"] ?? ((JObj)y)["closedAt"])));
            // The array is replaced in one step instead of being spliced in place.
            a.ReplaceAll(newRows);
        }

        /// <summary>
        /// Compares records by reference, so two records with identical content are tracked as
        /// separate entries.
        /// </summary>
        private sealed class RefEq : IEqualityComparer<JObj>
        {
            public static readonly RefEq Instance = new RefEq();
            public bool Equals(JObj a, JObj b) { return ReferenceEquals(a, b); }
            /// <summary>
            /// RuntimeHelpers.GetHashCode gives the identity hash, whatever JObj itself overrides.
            /// </summary>
            public int GetHashCode(JObj o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }

        public void Dispose() { Db.Dispose(); }
    }
}
