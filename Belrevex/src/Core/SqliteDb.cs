/*
 * One connection to an SQLite file (Microsoft.Data.Sqlite over the system's libsqlite3), in WAL
 * mode. Statements take their values as '?' parameters in order; a null value binds as NULL and
 * SQL NULL comes back as null. Transaction and ReadSnapshot nest: only the outermost call begins
 * and ends the transaction, and an exception anywhere rolls the whole of it back. Rows streams its
 * results, and several Rows enumerations may be open at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Belrevex.Core
{
    public sealed class SqliteDb : IDisposable
    {
        private readonly SqliteConnection _cn;
        private SqliteTransaction _tx;
        private int _depth;

        public SqliteDb(string path)
        {
            var cs = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
            _cn = new SqliteConnection(cs.ToString());
            _cn.Open();
            try { Exec("PRAGMA journal_mode=WAL"); }
            catch { _cn.Dispose(); throw; }
        }

        private SqliteCommand Command(string sql, object[] args)
        {
            var cmd = _cn.CreateCommand();
            cmd.CommandText = Number(sql);
            cmd.Transaction = _tx;
            if (args != null)
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + (i + 1), args[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>Gives each bare '?' outside quotes a name in order (@p1, @p2, ...).</summary>
        private static string Number(string sql)
        {
            if (sql.IndexOf('?') < 0) return sql;
            var sb = new StringBuilder(sql.Length + 16);
            int n = 0;
            char quote = '\0';
            foreach (char c in sql)
            {
                if (quote != '\0') { if (c == quote) quote = '\0'; sb.Append(c); continue; }
                if (c == '\'' || c == '"') { quote = c; sb.Append(c); continue; }
                if (c == '?') { sb.Append("@p").Append(++n); continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static object Out(object v) { return v is DBNull ? null : v; }

        public int Exec(string sql, params object[] args)
        {
            using (var cmd = Command(sql, args)) return cmd.ExecuteNonQuery();
        }

        /// <summary>First column of the first row; null when there is no row or the value is NULL.</summary>
        public object Scalar(string sql, params object[] args)
        {
            using (var cmd = Command(sql, args)) return Out(cmd.ExecuteScalar());
        }

        public IEnumerable<object[]> Rows(string sql, params object[] args)
        {
            using (var cmd = Command(sql, args))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = Out(r.GetValue(i));
                    yield return row;
                }
            }
        }

        /// <summary>Runs body in one write transaction (or in the one already open).</summary>
        public void Transaction(Action body) { Run(body, false); }

        /// <summary>Runs body in one read transaction, so all its reads see the same state of the file.</summary>
        public void ReadSnapshot(Action body) { Run(body, true); }

        private void Run(Action body, bool deferred)
        {
            if (_depth > 0) { _depth++; try { body(); } finally { _depth--; } return; }
            _tx = _cn.BeginTransaction(deferred);
            _depth = 1;
            try
            {
                body();
                _tx.Commit();
            }
            catch
            {
                try { _tx.Rollback(); } catch { }
                throw;
            }
            finally
            {
                _depth = 0;
                _tx.Dispose();
                _tx = null;
            }
        }

        public void Dispose()
        {
            if (_tx != null) { try { _tx.Dispose(); } catch { } _tx = null; }
            _cn.Dispose();
        }
    }
}
