/*
 * Exercises Store, which saves a tree of JObj and JArr values to a database file and loads it
 * back. Every test starts from Seed, which writes Sample through one Store, closes it and reopens
 * the file with a second Store, so what a test loads comes from disk. The tests check the round
 * trip, and that Save returns how many stored rows it wrote and writes only what changed. They
 * check that a failed save or replace loses nothing, that dated collections load only from a
 * cutoff while older rows stay reachable through Count, Range and FindRow, and that export and
 * import carry every row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belrevex.Core;
using Xunit;

namespace Core.Tests
{
    // One class: Store.Load sets the process-wide JNode.AnchorRoot, so these run one after another.
    public sealed class StoreTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and never
        /// sees another test's database file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
        private string Db => Path.Combine(_dir, "belvator.db");
        /// <summary>
        /// Both values are fixed once per run from the local clock with invariant formatting. The
        /// tests expect rows dated Today to be loaded and rows dated Old, two years back, to stay
        /// on disk only. Old has a time part, so Substring(0, 7) gives its yyyy-MM month and
        /// Substring(0, 10) gives its date.
        /// </summary>
        private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd", U.Inv);
        private static readonly string Old = DateTime.Now.AddYears(-2).ToString("yyyy-MM-dd", U.Inv) + "T10:00:00";

        public StoreTests() { Directory.CreateDirectory(_dir); }
        /// <summary>
        /// Errors while removing the folder are swallowed, so cleanup can never turn a passing test
        /// into a failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>
        /// Seed data shaped for the tests below: an old sale and a current one, an open order and a
        /// closed order both dated Old, an integer sequence, one integer price and one fractional
        /// price, a nested settings array and an empty customers collection.
        /// </summary>
        private static JObj Sample()
        {
            return U.O(
                "settings", U.O("businessSector", "market", "printers", new JArr(U.O("name", "Fiş"))),
                "sequence", 7,
                "products", new JArr(U.O("id", "p1", "name", "Çay", "price", 12.5), U.O("id", "p2", "name", "Su", "price", 5)),
                "sales", new JArr(U.O("id", "s-old", "date", Old, "total", 10), U.O("id", "s-new", "date", Today + "T09:00:00", "total", 20,
                    "items", new JArr(U.O("productId", "p1", "qty", 1)))),
                "restaurant", U.O("tables", 4, "orders", new JArr(U.O("id", "o-open", "createdAt", Old, "closed", false),
                    U.O("id", "o-closed", "createdAt", Old, "closedAt", Old, "closed", true))),
                "customers", new JArr());
        }

        /// <summary>
        /// The importing Store is disposed before a second Store opens the same file, so loads read
        /// what ImportFrom stored rather than anything the first instance still holds. The caller
        /// owns and disposes the returned Store.
        /// </summary>
        private Store Seed()
        {
            var s = new Store(Db);
            s.ImportFrom(Sample(), null);
            s.Dispose();
            return new Store(Db);
        }

        [Fact]
        public void SavedStateLoadsBack()
        {
            using (var s = Seed())
            {
                var st = s.Load();
                Assert.Equal("market", st.Obj("settings").Str("businessSector"));
                Assert.Equal("Fiş", st.Obj("settings").Arr("printers").Objs().Single().Str("name"));
                // The int 7 comes back as long and 12.5 comes back as double, so loaded numbers
                // keep their integer or fractional kind.
                Assert.IsType<long>(st["sequence"]);
                Assert.IsType<double>(st.Arr("products").Objs().First()["price"]);
                Assert.Equal(new[] { "p1", "p2" }, st.Arr("products").Objs().Select(p => p.Str("id")));
                // An empty collection loads empty, not absent; one never saved stays absent.
                Assert.Equal(4, st.Obj("restaurant").Num("tables"));
                Assert.NotNull(st.Arr("customers"));
                Assert.Empty(st.Arr("customers"));
                // suppliers was never in Sample, so the indexer gives null rather than an empty
                // array.
                Assert.Null(st["suppliers"]);
                // Top-level keys load in the order Sample wrote them.
                Assert.Equal(new[] { "settings", "sequence" }, st.Keys.Take(2));
            }
        }

        [Fact]
        public void SecondSaveWritesOnlyWhatChanged()
        {
            using (var s = Seed())
            {
                var st = s.Load();
                // Save returns how many rows it wrote. Right after Load nothing differs from disk,
                // so it returns 0, and a repeated Save still returns 0.
                Assert.Equal(0, s.Save(st));
                Assert.Equal(0, s.Save(st));

                // FindByIdCi finds p1 when asked for P1. One changed product is one written row,
                // and the next Save finds nothing left to write.
                st.Arr("products").FindByIdCi("P1").Set("price", 13.0);
                Assert.Equal(1, s.Save(st));
                Assert.Equal(0, s.Save(st));

                // A change deep inside a record reaches the record (dirty list of the same array).
                st.Arr("sales").FindByIdCi("s-new").Arr("items").Objs().First().Set("qty", 3);
                Assert.Equal(1, s.Save(st));

                st.Arr("sales").Add(U.O("id", "s-2", "date", Today, "total", 5));
                // A change deep inside settings.printers counts once, for the settings key.
                st.Obj("settings").Arr("printers").Objs().First().Set("copies", 2);
                Assert.Equal(2, s.Save(st));   // the new sale and the settings key

                // A removed record is deleted on disk, because Count reads the stored rows and it
                // drops to 1.
                st.Arr("products").RemoveAll(x => ((JObj)x).Str("id") == "p2");
                Assert.Equal(1, s.Save(st));
                Assert.Equal(1, s.Count("products"));

                // Removing a top-level key also counts as one write, and after reopening, Has
                // reports the key gone.
                st.Remove("sequence");
                Assert.Equal(1, s.Save(st));

                // A new array of the same records replaces the collection; its records now belong to it.
                var kept = new JArr(st.Arr("sales").Objs().Where(x => x.Str("id") != "s-2"));
                st.Set("sales", kept);
                Assert.Equal(1, s.Save(st));
                // Editing a record after its new array was saved still counts as one write, so
                // change tracking followed the record into kept.
                kept.Objs().First().Set("total", 99);
                Assert.Equal(1, s.Save(st));
            }
            // A fresh Store on the same file must read back each change made above.
            using (var s = new Store(Db))
            {
                var st = s.Load();
                Assert.Equal(13.0, st.Arr("products").FindByIdCi("p1").Num("price"));
                Assert.Null(st.Arr("products").FindByIdCi("p2"));
                Assert.Equal(3, st.Arr("sales").FindByIdCi("s-new").Arr("items").Objs().First().Num("qty"));
                Assert.Null(st.Arr("sales").FindByIdCi("s-2"));
                Assert.Equal(99, st.Arr("sales").FindByIdCi("s-new").Num("total"));
                Assert.Equal(2, st.Obj("settings").Arr("printers").Objs().First().Num("copies"));
                Assert.False(st.Has("sequence"));
            }
        }

        [Fact]
        public void FailedSaveKeepsChangesForTheNextSave()
        {
            using (var s = Seed())
            {
                var st = s.Load();
                Assert.Equal(0, s.Save(st));
                st.Arr("products").FindByIdCi("p1").Set("price", 13.0);
                st.Arr("sales").Add(U.O("id", "s-2", "date", Today));
                st.Arr("sales").Add(U.O("id", "s-3", "date", Today));
                // The second insert fails, so the whole save rolls back.
                s.Db.Exec("CREATE TRIGGER t_stop BEFORE INSERT ON rows WHEN NEW.id='s-3' BEGIN SELECT RAISE(ABORT,'dolu'); END");
                // The trigger relies on records being stored in a table named rows with an id
                // column. Its abort makes the whole Save throw.
                Assert.ThrowsAny<Exception>(() => s.Save(st));
                s.Db.Exec("DROP TRIGGER t_stop");
                // More changes are made after the failed Save. The one Save below must write both
                // these and the changes left over from the rolled-back attempt.
                st.Arr("products").FindByIdCi("p2").Set("price", 6.0);
                st.Arr("sales").FindByIdCi("s-new").Set("total", 25);
                s.Save(st);
            }
            using (var s = new Store(Db))
            {
                var st = s.Load();
                Assert.Equal(13.0, st.Arr("products").FindByIdCi("p1").Num("price"));
                Assert.Equal(6.0, st.Arr("products").FindByIdCi("p2").Num("price"));
                Assert.Equal(25, st.Arr("sales").FindByIdCi("s-new").Num("total"));
                // s-old is absent because it lies before the load window. s-2 and s-3 both reached
                // disk despite the earlier failure.
                Assert.Equal(new[] { "s-new", "s-2", "s-3" }, st.Arr("sales").Objs().Select(x => x.Str("id")));
            }
        }

        [Fact]
        public void WindowedCollectionsLoadFromCutoff()
        {
            using (var s = Seed())
            {
                var st = s.Load();
                // Of the two sales, only the one dated Today is loaded.
                Assert.Equal(new[] { "s-new" }, st.Arr("sales").Objs().Select(x => x.Str("id")));
                // An open order stays in memory whatever its date; a closed old one stays on disk.
                Assert.Equal(new[] { "o-open" }, st.Obj("restaurant").Arr("orders").Objs().Select(x => x.Str("id")));
                // Count reads the stored rows, so it includes s-old even though s-old is not in
                // memory.
                Assert.Equal(2, s.Count("sales"));
                // For this data, Months gives exactly the yyyy-MM month of Old.
                Assert.Equal(new[] { Old.Substring(0, 7) }, s.Months("sales"));
                // Range with the same date as both bounds still returns s-old, so both ends are
                // inclusive. FindRow reads a single unloaded row by its id.
                Assert.Equal("s-old", s.Range("sales", Old.Substring(0, 10), Old.Substring(0, 10)).Single().Str("id"));
                Assert.Equal(10, s.FindRow("sales", "s-old").Num("total"));
                // Saving the partial array must not delete the rows left on disk.
                st.Arr("sales").Add(U.O("id", "s-3", "date", Today));
                s.Save(st);
                // The two stored rows plus the one new sale make 3, so nothing was deleted.
                Assert.Equal(3, s.Count("sales"));
            }
        }

        [Fact]
        public void EvictDropsOldRowsFromMemoryOnly()
        {
            using (var s = Seed())
            {
                var st = s.Load();
                var sales = st.Arr("sales");
                // s-week is dated three days back, so it is inside the loaded window but before
                // Today.
                sales.Add(U.O("id", "s-week", "date", DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd", U.Inv)));
                Assert.Equal(0, s.Evict(st, "2000-01-01"));   // cutoff never moves back
                // Moving the cutoff to Today drops only s-week. s-new starts with Today's date, so
                // it stays.
                Assert.Equal(1, s.Evict(st, Today));
                // Eviction edits the loaded array in place, so references the caller holds stay
                // valid.
                Assert.Same(sales, st.Arr("sales"));
                Assert.Equal(new[] { "s-new" }, sales.Objs().Select(x => x.Str("id")));
                // Eviction leaves nothing pending for Save.
                Assert.Equal(0, s.Save(st));
                sales.Add(U.O("id", "s-4", "date", Today));
                Assert.Equal(1, s.Save(st));
                // The four rows are s-old, s-new, s-week and s-4. s-week was evicted before any
                // Save wrote it, yet the test expects it on disk.
                Assert.Equal(4, s.Count("sales"));
                Assert.NotNull(s.FindRow("sales", "s-week"));
            }
        }

        [Fact]
        public void ExportAndImportKeepEveryRow()
        {
            string file = Path.Combine(_dir, "export.json");
            using (var s = Seed())
            {
                s.Load();
                // ExportTo writes every stored row, not only the loaded ones, so s-old and the
                // closed order both appear below.
                s.ExportTo(file);
            }
            var exp = Json.ParseObj(File.ReadAllText(file));
            Assert.Equal(new[] { "s-old", "s-new" }, exp.Arr("sales").Objs().Select(x => x.Str("id")));
            Assert.Equal(4, exp.Obj("restaurant").Num("tables"));
            Assert.Equal(2, exp.Obj("restaurant").Arr("orders").Count);
            // An empty collection is exported as an empty array.
            Assert.Empty(exp.Arr("customers"));

            string other = Path.Combine(_dir, "other.db");
            using (var s = new Store(other))
            {
                s.Load();
                var month = U.O("sales", new JArr(U.O("id", "s-arch", "date", "2001-05-02")));
                // ReplaceWith takes the exported tree plus extra objects shaped like it. The extra
                // s-arch row joins the two exported sales, giving 3.
                s.ReplaceWith(exp, new[] { month });
                var st = s.Load();
                Assert.Equal(3, s.Count("sales"));
                Assert.Equal("market", st.Obj("settings").Str("businessSector"));
                // Count takes a dotted path for a collection nested inside an object.
                Assert.Equal(2, s.Count("restaurant.orders"));
            }
            // The static ExportFile reads a database by its path with no open Store. The expected
            // order puts s-arch first.
            Store.ExportFile(other, file);
            Assert.Equal(new[] { "s-arch", "s-old", "s-new" }, Json.ParseObj(File.ReadAllText(file)).Arr("sales").Objs().Select(x => x.Str("id")));
        }

        [Fact]
        public void FailedReplaceLeavesTheOldData()
        {
            using (var s = Seed())
            {
                s.Load();
                // Months throws after yielding one archive object, and the replace must not take
                // partial effect: the old sales and the old settings stay.
                Assert.ThrowsAny<Exception>(() => s.ReplaceWith(U.O("settings", U.O()), Months()));
                Assert.Equal(2, s.Count("sales"));
                Assert.Equal("market", s.Load().Obj("settings").Str("businessSector"));
            }
        }

        /// <summary>
        /// This is a lazy iterator, so the IOException is raised only when ReplaceWith asks for a
        /// second item. The failure therefore lands partway through the replace.
        /// </summary>
        private static IEnumerable<JObj> Months()
        {
            yield return U.O("sales", new JArr(U.O("id", "x", "date", "2001-01-01")));
            throw new IOException("arşiv okunamadı");
        }
    }
}
