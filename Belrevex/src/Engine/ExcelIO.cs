/*
 * Spreadsheet files for imports and exports: reads the first sheet of an .xlsx or a CSV text as a
 * table of strings, turns a table into rows keyed by its header line, and writes workbooks. Header
 * names are normalized (lower case, Turkish letters folded to ASCII, only letters and digits
 * kept), so "Ürün Adı" and "urun adi" are both read as "urunadi" and "İşlem Tarihi" as
 * "islemtarihi". Numbers from imports are read in either Turkish (1.234,56) or plain (1234.56)
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Belrevex.Core;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Belrevex.Engine
{
    public static class ExcelIO
    {
        /// <summary>
        /// Writes one worksheet per {name, headers, rows}: headers is an array of titles for the
        /// first line, rows an array of arrays of cells. Numbers become number cells, true/false
        /// boolean cells, null an empty cell and anything else text.
        /// </summary>
        public static byte[] NewXlsx(List<JObj> sheets)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (SpreadsheetDocument doc = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
                {
                    WorkbookPart wb = doc.AddWorkbookPart();
                    wb.Workbook = new Workbook();
                    Sheets list = wb.Workbook.AppendChild(new Sheets());
                    HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    uint id = 1;
                    // A workbook needs at least one sheet, so an empty list still gives one.
                    foreach (JObj sheet in sheets != null && sheets.Count > 0 ? sheets : new List<JObj> { new JObj() })
                    {
                        SheetData data = new SheetData();
                        uint r = 1;
                        JArr headers = sheet.Arr("headers");
                        if (headers != null && headers.Count > 0) data.Append(NewRow(r++, headers));
                        foreach (object row in sheet.Arr("rows") ?? new JArr())
                            if (row is JArr) data.Append(NewRow(r++, (JArr)row));
                        WorksheetPart ws = wb.AddNewPart<WorksheetPart>();
                        ws.Worksheet = new Worksheet(data);
                        list.Append(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = id, Name = SheetName(sheet.Str("name"), id, names) });
                        id++;
                    }
                    wb.Workbook.Save();
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Excel refuses []:*?/\ in sheet names, names over 31 characters and repeated names.
        /// </summary>
        private static string SheetName(string wanted, uint n, HashSet<string> used)
        {
            StringBuilder b = new StringBuilder();
            foreach (char ch in (wanted ?? "").Trim()) b.Append("[]:*?/\\".IndexOf(ch) >= 0 ? '_' : ch);
            string name = b.ToString().Trim('\'', ' ');
            if (name.Length == 0) name = "Sayfa" + n;
            if (name.Length > 31) name = name.Substring(0, 31);
            string baseName = name;
            for (int k = 2; used.Contains(name); k++) { string tail = " (" + k + ")"; name = (baseName.Length + tail.Length > 31 ? baseName.Substring(0, 31 - tail.Length) : baseName) + tail; }
            used.Add(name);
            return name;
        }

        private static Row NewRow(uint index, JArr values)
        {
            Row row = new Row { RowIndex = index };
            int col = 0;
            foreach (object v in values)
            {
                string reference = ColumnName(col++) + index;
                Cell cell = new Cell { CellReference = reference };
                if (v == null) { row.Append(cell); continue; }
                if (v is bool) { cell.DataType = CellValues.Boolean; cell.CellValue = new CellValue((bool)v ? "1" : "0"); }
                else if ((v is long || v is int || v is double || v is float || v is decimal) && !U.Bad(Convert.ToDouble(v, CultureInfo.InvariantCulture)))
                    cell.CellValue = new CellValue(Convert.ToString(v, CultureInfo.InvariantCulture));
                else { cell.DataType = CellValues.InlineString; cell.InlineString = new InlineString(new Text(Json.ToStr(v)) { Space = SpaceProcessingModeValues.Preserve }); }
                row.Append(cell);
            }
            return row;
        }

        private static string ColumnName(int index)
        {
            string name = "";
            for (int n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
            return name;
        }

        private static int ColumnIndex(string reference)
        {
            int n = 0;
            foreach (char ch in reference ?? "") { if (ch < 'A' || ch > 'Z') break; n = n * 26 + (ch - 'A' + 1); }
            return n - 1;
        }

        /// <summary>
        /// Reads the first sheet of a workbook as rows of cell texts: shared and inline strings as
        /// written, numbers (dates too) as their stored invariant text. Cells skipped in a row are
        /// filled with empty strings.
        /// </summary>
        public static List<string[]> XlsxToTable(byte[] data)
        {
            List<string[]> table = new List<string[]>();
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                using (SpreadsheetDocument doc = SpreadsheetDocument.Open(ms, false))
                {
                    WorkbookPart wb = doc.WorkbookPart;
                    Sheet first = wb != null && wb.Workbook.Sheets != null ? wb.Workbook.Sheets.Elements<Sheet>().FirstOrDefault() : null;
                    if (first == null) return table;
                    WorksheetPart ws = (WorksheetPart)wb.GetPartById(first.Id);
                    SharedStringItem[] shared = wb.SharedStringTablePart != null && wb.SharedStringTablePart.SharedStringTable != null ? wb.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ToArray() : new SharedStringItem[0];
                    foreach (Row row in ws.Worksheet.Descendants<Row>())
                    {
                        List<string> cells = new List<string>();
                        foreach (Cell cell in row.Elements<Cell>())
                        {
                            int at = cell.CellReference != null ? ColumnIndex(cell.CellReference.Value) : cells.Count;
                            if (at < cells.Count) at = cells.Count;
                            while (cells.Count < at) cells.Add("");
                            cells.Add(CellText(cell, shared));
                        }
                        table.Add(cells.ToArray());
                    }
                }
            }
            catch (Exception ex) when (!(ex is UserError)) { throw new UserError("Excel dosyası okunamadı. Dosyayı Excel'de .xlsx olarak yeniden kaydedin."); }
            return table;
        }

        private static string CellText(Cell cell, SharedStringItem[] shared)
        {
            string raw = cell.CellValue != null ? cell.CellValue.Text : "";
            if (cell.DataType == null) return raw ?? "";
            if (cell.DataType.Value == CellValues.SharedString) { int i; return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) && i >= 0 && i < shared.Length ? shared[i].InnerText : ""; }
            if (cell.DataType.Value == CellValues.InlineString) return cell.InlineString != null ? cell.InlineString.InnerText : raw ?? "";
            return raw ?? "";
        }

        /// <summary>
        /// Splits CSV text into rows. Each line votes, with its count, for whichever of ; , or tab
        /// it holds most often outside quotes, and the most votes pick the separator, so a title
        /// line above the header doesn't decide it; quoted fields may hold separators, doubled
        /// quotes and line breaks.
        /// </summary>
        public static List<string[]> CsvToTable(string text)
        {
            text = (text ?? "").TrimStart('\uFEFF');
            char sep = Separator(text);
            List<string[]> table = new List<string[]>();
            List<string> row = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (quoted)
                {
                    if (ch == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; } else quoted = false; }
                    else field.Append(ch);
                    continue;
                }
                if (ch == '"' && field.Length == 0) { quoted = true; any = true; }
                else if (ch == sep) { row.Add(field.ToString()); field.Clear(); any = true; }
                else if (ch == '\r' || ch == '\n')
                {
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString()); field.Clear();
                    table.Add(row.ToArray()); row = new List<string>(); any = false;
                }
                else { field.Append(ch); any = true; }
            }
            if (any || field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); table.Add(row.ToArray()); }
            return table;
        }

        private static char Separator(string text)
        {
            int semi = 0, comma = 0, tab = 0, vs = 0, vc = 0, vt = 0; bool quoted = false;
            foreach (char ch in text + "\n")
            {
                if (ch == '"') quoted = !quoted;
                else if (!quoted && (ch == '\r' || ch == '\n'))
                {
                    if (tab > semi && tab > comma) vt += tab; else if (semi >= comma && semi > 0) vs += semi; else vc += comma;
                    semi = comma = tab = 0;
                }
                else if (!quoted && ch == ';') semi++;
                else if (!quoted && ch == ',') comma++;
                else if (!quoted && ch == '\t') tab++;
            }
            return vt > vs && vt > vc ? '\t' : vs >= vc && vs > 0 ? ';' : ',';
        }

        public static List<JObj> XlsxToRows(byte[] data) { return TabularRows(XlsxToTable(data)); }

        public static List<JObj> CsvToRows(byte[] data) { return TabularRows(CsvToTable(DecodeText(data))); }

        /// <summary>
        /// UTF-8 (with or without a byte order mark) or UTF-16 with a mark; text that is not valid
        /// UTF-8 is read as Turkish Windows-1254, the usual export of older Windows programs.
        /// </summary>
        private static string DecodeText(byte[] data)
        {
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) return Encoding.Unicode.GetString(data, 2, data.Length - 2);
            if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
            try { return new UTF8Encoding(false, true).GetString(data); }
            catch (DecoderFallbackException) { }
            try { return Encoding.GetEncoding(1254).GetString(data); }
            catch (Exception) { return Encoding.GetEncoding(28591).GetString(data); }
        }

        /// <summary>
        /// The first row names the columns (normalized); every later row becomes an object with one
        /// text value per named column, a blank row an empty object, so the rows keep the file's
        /// numbering. Unnamed columns are dropped and a repeated name keeps its first column.
        /// </summary>
        public static List<JObj> TabularRows(List<string[]> table)
        {
            List<JObj> rows = new List<JObj>();
            if (table == null || table.Count == 0) return rows;
            string[] keys = table[0].Select(NormalizeHeader).ToArray();
            for (int r = 1; r < table.Count; r++)
            {
                string[] cells = table[r];
                JObj row = new JObj();
                if (!cells.All(x => string.IsNullOrWhiteSpace(x)))
                    for (int c = 0; c < keys.Length; c++)
                        if (keys[c].Length > 0 && !row.Has(keys[c])) row.Set(keys[c], c < cells.Length ? cells[c] ?? "" : "");
                rows.Add(row);
            }
            return rows;
        }

        public static string NormalizeHeader(string header)
        {
            StringBuilder b = new StringBuilder();
            foreach (char ch in (header ?? "").ToLower(U.Tr))
            {
                char c = ch;
                switch (ch) { case 'ç': c = 'c'; break; case 'ğ': c = 'g'; break; case 'ı': c = 'i'; break; case 'ö': c = 'o'; break; case 'ş': c = 's'; break; case 'ü': c = 'u'; break; case 'â': c = 'a'; break; case 'î': c = 'i'; break; case 'û': c = 'u'; break; }
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// Empty text gives null. Currency marks and spaces are dropped; with both separators the
        /// last one is the decimal mark, a single comma is a decimal comma and repeated marks are
        /// thousands. Anything else that does not read as a number is refused with the label.
        /// </summary>
        public static double? ImportNumber(string text, string label)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0) return null;
            t = t.Replace("₺", "").Replace("TL", "").Replace("tl", "").Replace("\u00A0", "").Replace(" ", "");
            int lc = t.LastIndexOf(','), ld = t.LastIndexOf('.');
            if (lc >= 0 && ld >= 0) t = lc > ld ? t.Replace(".", "").Replace(',', '.') : t.Replace(",", "");
            else if (lc >= 0) t = t.IndexOf(',') != lc ? t.Replace(",", "") : t.Replace(',', '.');
            else if (ld >= 0 && t.IndexOf('.') != ld) t = t.Replace(".", "");
            double v;
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || U.Bad(v)) throw new UserError(label + " sayı olarak okunamadı: " + text.Trim());
            return v;
        }
    }
}
