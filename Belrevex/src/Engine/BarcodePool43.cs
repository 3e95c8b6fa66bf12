/*
 * Loads a gzip-compressed, tab-separated barcode list into two parallel arrays sorted by code, so
 * a name can be found by binary search. Header lines starting with # carry a version and a date.
 * PeekVersion reads only the first line, to get the version without loading the whole list.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections.Generic;

namespace Belrevex.Engine
{
    // Geniş barkod havuzu — gzip'li sekmeli metin → sıralı paralel diziler
    public sealed class BarcodePool43
    {
        public readonly string[] Codes;
        public readonly string[] Names;
        public readonly int Version;
        public readonly string Date;
        private BarcodePool43(string[] c, string[] n, int v, string d) { Codes = c; Names = n; Version = v; Date = d; }
        public int Count { get { return Codes.Length; } }
        public string Find(string code)
        {
            // The ordinal comparison matches the ordinal sort in Load; any other comparer could
            // miss codes that are present.
            int i = Array.BinarySearch(Codes, code, StringComparer.Ordinal);
            return i < 0 ? null : Names[i];
        }
        public static BarcodePool43 Load(string path)
        {
            var pairs = new List<KeyValuePair<string, string>>(1 << 16);
            int v = 0; string date = "";
            using (var fs = File.OpenRead(path))
            using (var gz = new GZipStream(fs, CompressionMode.Decompress))
            using (var sr = new StreamReader(gz, Encoding.UTF8))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Length == 0) continue;
                    if (line[0] == '#')
                    {
                        string[] p = line.Split('\t');
                        // In a header, the second field is the version and the third is the date.
                        // A later header overrides an earlier one, and an unparsable version
                        // becomes 0.
                        if (p.Length > 1) int.TryParse(p[1], out v);
                        if (p.Length > 2) date = p[2];
                        continue;
                    }
                    int tab = line.IndexOf('\t');
                    // The tab must sit at index 6 to 14, so codes are 6 to 14 characters long. A
                    // line without a tab gives -1 and is skipped.
                    if (tab < 6 || tab > 14) continue;
                    string code = line.Substring(0, tab), nm = line.Substring(tab + 1).Trim();
                    if (nm.Length == 0 || nm.Length > 160) continue;
                    pairs.Add(new KeyValuePair<string, string>(code, nm));
                }
            }
            pairs.Sort(delegate(KeyValuePair<string, string> a, KeyValuePair<string, string> b) { return string.CompareOrdinal(a.Key, b.Key); });
            var codes = new List<string>(pairs.Count); var names = new List<string>(pairs.Count);
            foreach (var kv in pairs)
                if (codes.Count == 0 || codes[codes.Count - 1] != kv.Key) { codes.Add(kv.Key); names.Add(kv.Value); }
            return new BarcodePool43(codes.ToArray(), names.ToArray(), v, date);
        }
        public static int PeekVersion(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path)) using (var gz = new GZipStream(fs, CompressionMode.Decompress)) using (var sr = new StreamReader(gz, Encoding.UTF8))
                {
                    string first = sr.ReadLine() ?? ""; string[] p = first.Split('\t');
                    // Returns the version only when the first line starts with "#BELREVEX-HAVUZ"
                    // and has a numeric second field; otherwise it returns 0. It returns -1 if the
                    // file cannot be opened or decompressed.
                    int v; return first.StartsWith("#BELREVEX-HAVUZ") && p.Length > 1 && int.TryParse(p[1], out v) ? v : 0;
                }
            }
            catch { return -1; }
        }
    }
}
