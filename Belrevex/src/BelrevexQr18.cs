/*
 * Turns text into a QR code at error-correction level M and hands it out as a module matrix, a
 * grayscale PNG or ESC/POS printer commands. Encode is the core. It picks the smallest version
 * from 1 to 20 whose byte-mode capacity fits the UTF-8 text, then builds and pads the data bit
 * stream. It adds interleaved Reed-Solomon codewords, draws the function patterns, places the
 * data, and keeps the mask with the lowest penalty. Png only renders a finished matrix. EscPos
 * skips Encode entirely and lets the printer build the symbol.
 */
using System;
using System.Collections.Generic;
using System.IO;

// QR kodlama: modül matrisi, PNG ve ESC/POS çıktısı.
public static class BelrevexQr18
{
    // Hata düzeltme M için sürüm başına versiyon/blok tablosu (ISO 18004).
    static readonly int[] EccM = { 0, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26, 30, 22, 22, 24, 24, 28, 28, 26, 26, 26 };
    /// <summary>
    /// The index is the version, and index 0 is unused. EccM gives error-correction codewords per
    /// block and BlocksM the number of blocks, both for level M. The tables stop at version 20,
    /// which is why Encode cannot go higher.
    /// </summary>
    static readonly int[] BlocksM = { 0, 1, 1, 1, 2, 2, 4, 4, 4, 5, 5, 5, 8, 9, 9, 10, 10, 11, 13, 14, 16 };

    /// <summary>
    /// Counts the modules left for codewords once function patterns are removed. Version 1 gives
    /// (16+128)*1+64 = 208. Version 2 gives 384, and subtracting (25*2-10)*2-55 = 25 for the
    /// alignment pattern leaves 359. From version 7 on, a further 36 modules are taken by version
    /// information.
    /// </summary>
    static int RawModules(int ver)
    {
        int result = (16 * ver + 128) * ver + 64;
        if (ver >= 2)
        {
            int align = ver / 7 + 2;
            result -= (25 * align - 10) * align - 55;
            if (ver >= 7) result -= 36;
        }
        return result;
    }

    /// <summary>
    /// Codewords left for data. For version 2 this is 359/8 = 44 minus 16 ECC in 1 block, so 28.
    /// </summary>
    static int DataCodewords(int ver) { return RawModules(ver) / 8 - EccM[ver] * BlocksM[ver]; }

    // metin → modül matrisi (true=koyu). forceMask -1 ise en iyi maske otomatik.
    public static bool[,] Encode(string text, int forceMask = -1)
    {
        int unused;
        return Encode(text, forceMask, out unused);
    }

    /// <summary>
    /// Returns the matrix indexed [row, column] with true meaning dark, and reports the chosen
    /// version. Null text encodes as empty. forceMask is used as given when it is 0 or above, so it
    /// must be 0..7. Any value from 7 up falls into ApplyMask's last pattern, while DrawFormat
    /// writes the raw number.
    /// </summary>
    public static bool[,] Encode(string text, int forceMask, out int version)
    {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(text ?? "");
        // M düzeltmede bayt modu için en uygun sürüm (1..20'ye kadar)
        version = 0;
        // Takes the first version that fits. For version 1 the capacity is 16*8 = 128 bits, so
        // 4+8+8n ≤ 128 allows up to 14 bytes.
        for (int v = 1; v <= 20; v++)
        {
            int cap = DataCodewords(v) * 8;
            // Needed bits are the 4-bit mode, the count field, and 8 bits per byte. The count
            // field grows from 8 to 16 bits at version 10.
            int needed = 4 + (v < 10 ? 8 : 16) + data.Length * 8;
            if (needed <= cap) { version = v; break; }
        }
        if (version == 0) throw new ArgumentException("QR içeriği çok uzun (en fazla yaklaşık 400 karakter).");

        int ver = version;
        int dataCap = DataCodewords(ver);
        // bit kuyruğu
        var bits = new List<bool>();
        // Appends the low n bits of val, most significant bit first.
        Action<int, int> put = (val, n) => { for (int i = n - 1; i >= 0; i--) bits.Add((val >> i & 1) != 0); };
        put(4, 4); // bayt modu
        put(data.Length, ver < 10 ? 8 : 16);
        foreach (byte b in data) put(b, 8);
        // The terminator is up to four zero bits and is shortened when capacity is nearly full.
        put(0, Math.Min(4, dataCap * 8 - bits.Count)); // terminatör
        // Zero bits to reach a byte boundary. The outer % 8 makes this 0 when already aligned.
        put(0, (8 - bits.Count % 8) % 8);
        // Fills the remaining bytes with 0xEC and 0x11 alternately. XOR with 0xEC^0x11 swaps one
        // for the other on each step.
        for (int pad = 0xEC; bits.Count < dataCap * 8; pad ^= 0xEC ^ 0x11) put(pad, 8);
        var dataBytes = new byte[dataCap];
        // Packs the bits into bytes, most significant bit first. dataBytes always has room because
        // the bit count now equals dataCap*8.
        for (int i = 0; i < bits.Count; i++) if (bits[i]) dataBytes[i >> 3] |= (byte)(1 << (7 - (i & 7)));

        byte[] codewords = AddEcc(dataBytes, ver);
        int size = ver * 4 + 17;
        var modules = new bool[size, size];
        var isFn = new bool[size, size];
        // Function patterns must be drawn before Place, because Place skips every module marked in
        // isFn.
        DrawFunction(modules, isFn, ver, size);
        Place(modules, isFn, codewords, size);

        int bestMask = forceMask;
        int bestPenalty = int.MaxValue;
        // Tries all eight masks on the same matrix. ApplyMask is an XOR, so a second call restores
        // the data for the next trial. DrawFormat overwrites the format cells each time, so only
        // the final call's format survives.
        if (bestMask < 0)
        {
            for (int m = 0; m < 8; m++)
            {
                ApplyMask(modules, isFn, m, size);
                DrawFormat(modules, isFn, m, size);
                int p = Penalty(modules, size);
                if (p < bestPenalty) { bestPenalty = p; bestMask = m; }
                ApplyMask(modules, isFn, m, size); // geri al
            }
        }
        ApplyMask(modules, isFn, bestMask, size);
        DrawFormat(modules, isFn, bestMask, size);
        return modules;
    }

    // ---- Reed-Solomon (GF(256), 0x11D) ----
    static byte[] AddEcc(byte[] data, int ver)
    {
        int numBlocks = BlocksM[ver];
        int eccLen = EccM[ver];
        int rawCodewords = RawModules(ver) / 8;
        // Reduces to rawCodewords/numBlocks, the total length of a short block. For version 5 this
        // is 134/2 = 67.
        int shortLen = eccLen + (rawCodewords / numBlocks - eccLen);
        // Short blocks come first, and the remainder of rawCodewords/numBlocks gives how many
        // blocks carry one extra data byte. For version 5 the 134 codewords split evenly, so both
        // blocks are short with 43 data bytes.
        int numShort = numBlocks - rawCodewords % numBlocks;
        byte[] div = RsDivisor(eccLen);
        var blocks = new List<byte[]>();
        int offset = 0;
        for (int i = 0; i < numBlocks; i++)
        {
            int dLen = shortLen - eccLen + (i >= numShort ? 1 : 0);
            byte[] d = new byte[dLen];
            Array.Copy(data, offset, d, 0, dLen); offset += dLen;
            byte[] ecc = RsRemainder(d, div);
            var full = new byte[shortLen + 1];
            int k = 0;
            foreach (byte b in d) full[k++] = b;
            // Short blocks leave an empty slot at the last data position, so every block's ECC
            // starts at the same index.
            if (i < numShort) k++; // kısa blokta boşluk sonra ecc
            foreach (byte b in ecc) full[k++] = b;
            blocks.Add(full);
        }
        var result = new List<byte>();
        // Interleaves column by column across blocks, first the data then the ECC. The skipped
        // column entry is the empty slot of the short blocks.
        for (int i = 0; i < shortLen + 1; i++)
            for (int j = 0; j < numBlocks; j++)
                if (i != shortLen - eccLen || j >= numShort) result.Add(blocks[j][i]);
        return result.ToArray();
    }

    /// <summary>
    /// Multiplies in GF(256) with reduction polynomial 0x11D, working through y's bits from the
    /// top. Each step doubles z and reduces it when bit 8 is set, then adds x for a set bit.
    /// </summary>
    static int GfMul(int x, int y)
    {
        int z = 0;
        for (int i = 7; i >= 0; i--)
        {
            z = z << 1 ^ (z >> 7) * 0x11D;
            z ^= (y >> i & 1) * x;
        }
        return z & 0xFF;
    }

    /// <summary>
    /// Builds the generator polynomial whose roots are 2^0 to 2^(degree-1). It multiplies in one (x
    /// - root) factor per round. The coefficients are stored highest first, and the leading 1 is
    /// left out.
    /// </summary>
    static byte[] RsDivisor(int degree)
    {
        var result = new byte[degree];
        result[degree - 1] = 1;
        int root = 1;
        for (int i = 0; i < degree; i++)
        {
            for (int j = 0; j < degree; j++)
            {
                result[j] = (byte)GfMul(result[j], root);
                if (j + 1 < degree) result[j] ^= result[j + 1];
            }
            root = GfMul(root, 0x02);
        }
        return result;
    }

    /// <summary>
    /// Divides the data polynomial by the generator using a shift register. Each byte's feedback
    /// factor is shifted in and scaled by the divisor. What remains after the last byte is the ECC
    /// block.
    /// </summary>
    static byte[] RsRemainder(byte[] data, byte[] div)
    {
        var result = new byte[div.Length];
        foreach (byte b in data)
        {
            int factor = b ^ result[0];
            Array.Copy(result, 1, result, 0, result.Length - 1);
            result[result.Length - 1] = 0;
            for (int i = 0; i < result.Length; i++) result[i] ^= (byte)GfMul(div[i], factor);
        }
        return result;
    }

    // ---- modül yerleşimi ----
    static void Set(bool[,] m, bool[,] fn, int x, int y, bool dark) { m[y, x] = dark; fn[y, x] = true; }

    /// <summary>
    /// Writes every fixed pattern and marks it in fn. Later writes overwrite earlier ones where
    /// they overlap.
    /// </summary>
    static void DrawFunction(bool[,] m, bool[,] fn, int ver, int size)
    {
        // Timing patterns fill row 6 and column 6, dark on even positions. Finders and alignment
        // patterns later overwrite their crossings.
        for (int i = 0; i < size; i++) { Set(m, fn, 6, i, i % 2 == 0); Set(m, fn, i, 6, i % 2 == 0); }
        // bulucular + ayırıcı (4 dış, 2 iç)
        int[][] finders = { new[] { 3, 3 }, new[] { size - 4, 3 }, new[] { 3, size - 4 } };
        // Each finder is centred 3 modules in from its corner. Chebyshev distance 0, 1 or 3 is
        // dark. Distance 2 is the light ring, and distance 4 is the light separator, clipped where
        // it falls off the grid.
        foreach (var f in finders)
            for (int dy = -4; dy <= 4; dy++)
                for (int dx = -4; dx <= 4; dx++)
                {
                    int d = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    int xx = f[0] + dx, yy = f[1] + dy;
                    if (xx < 0 || xx >= size || yy < 0 || yy >= size) continue;
                    Set(m, fn, xx, yy, d != 2 && d != 4);
                }
        // hizalama
        if (ver > 1)
        {
            int align = ver / 7 + 2;
            // Spaces the alignment centres evenly back from size-7. For version 7: align = 3 and
            // step = 35/4*2 = 16, and with size 45 the positions are 6, 22 and 38.
            int step = (ver * 4 + align * 2 + 1) / (align * 2 - 2) * 2;
            var pos = new int[align];
            pos[0] = 6;
            for (int i = align - 1, p = size - 7; i >= 1; i--, p -= step) pos[i] = p;
            for (int i = 0; i < align; i++)
                for (int j = 0; j < align; j++)
                {
                    // Skips the three positions that would overlap finders. Centres on row or
                    // column 6 still land on the timing lines and replace them.
                    if (i == 0 && j == 0) continue;
                    if (i == 0 && j == align - 1) continue;
                    if (i == align - 1 && j == 0) continue;
                    for (int dy = -2; dy <= 2; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                            Set(m, fn, pos[i] + dx, pos[j] + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
                }
        }
        // Reserves the format cells with a placeholder so Place leaves them free. Encode rewrites
        // them once the mask is known.
        DrawFormat(m, fn, 0, size); // yer tutucu
        // sürüm bilgisi (v7+)
        if (ver >= 7)
        {
            int rem = ver;
            // Appends a 12-bit BCH remainder under generator 0x1F25 to the 6-bit version. The 18
            // bits go into two mirrored 3×6 blocks beside the top-right and bottom-left finders.
            for (int i = 0; i < 12; i++) rem = rem << 1 ^ (rem >> 11) * 0x1F25;
            int bits = ver << 12 | rem;
            for (int i = 0; i < 18; i++)
            {
                bool b = (bits >> i & 1) != 0;
                int a = size - 11 + i % 3, c = i / 3;
                Set(m, fn, a, c, b);
                Set(m, fn, c, a, b);
            }
        }
    }

    /// <summary>
    /// Writes the 15-bit format word twice, once around the top-left finder and once split between
    /// the other two finders. It also sets the fixed dark module at (8, size-8).
    /// </summary>
    static void DrawFormat(bool[,] m, bool[,] fn, int mask, int size)
    {
        int data = 0 << 3 | mask; // düzeltme M (00)
        int rem = data;
        for (int i = 0; i < 10; i++) rem = rem << 1 ^ (rem >> 9) * 0x537;
        // The 5 data bits take a 10-bit BCH remainder under 0x537, and the whole word is XORed
        // with the standard mask 0x5412.
        int bits = (data << 10 | rem) ^ 0x5412;
        Func<int, bool> bit = i => (bits >> i & 1) != 0;
        for (int i = 0; i <= 5; i++) Set(m, fn, 8, i, bit(i));
        Set(m, fn, 8, 7, bit(6));
        Set(m, fn, 8, 8, bit(7));
        Set(m, fn, 7, 8, bit(8));
        for (int i = 9; i < 15; i++) Set(m, fn, 14 - i, 8, bit(i));
        for (int i = 0; i < 8; i++) Set(m, fn, size - 1 - i, 8, bit(i));
        for (int i = 8; i < 15; i++) Set(m, fn, 8, size - 15 + i, bit(i));
        Set(m, fn, 8, size - 8, true); // sabit koyu modül
    }

    static void Place(bool[,] m, bool[,] fn, byte[] data, int size)
    {
        int bitIdx = 0;
        // Walks two-column strips from the right edge. Strip direction alternates between upward
        // and downward, decided by ((right+1) & 2).
        for (int right = size - 1; right >= 1; right -= 2)
        {
            // Column 6 holds only the vertical timing pattern, so the strip moves one column left
            // and all later strips shift with it.
            if (right == 6) right = 5;
            for (int vert = 0; vert < size; vert++)
                for (int j = 0; j < 2; j++)
                {
                    int x = right - j;
                    int upward = ((right + 1) & 2) == 0 ? size - 1 - vert : vert;
                    if (fn[upward, x]) continue;
                    // Cells left over after the last codeword stay light.
                    if (bitIdx < data.Length * 8)
                    {
                        m[upward, x] = (data[bitIdx >> 3] >> (7 - (bitIdx & 7)) & 1) != 0;
                        bitIdx++;
                    }
                }
        }
    }

    /// <summary>
    /// Flips data modules wherever mask pattern k is true. Function modules are never touched, so
    /// calling it twice restores the matrix.
    /// </summary>
    static void ApplyMask(bool[,] m, bool[,] fn, int k, int size)
    {
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                if (fn[y, x]) continue;
                bool inv;
                switch (k)
                {
                    case 0: inv = (x + y) % 2 == 0; break;
                    case 1: inv = y % 2 == 0; break;
                    case 2: inv = x % 3 == 0; break;
                    case 3: inv = (x + y) % 3 == 0; break;
                    case 4: inv = (x / 3 + y / 2) % 2 == 0; break;
                    case 5: inv = x * y % 2 + x * y % 3 == 0; break;
                    case 6: inv = (x * y % 2 + x * y % 3) % 2 == 0; break;
                    default: inv = ((x + y) % 2 + x * y % 3) % 2 == 0; break;
                }
                if (inv) m[y, x] = !m[y, x];
            }
    }

    /// <summary>
    /// Lower scores are better. Runs of five equal modules score 3, plus 1 for each further module.
    /// Each 1:1:3:1:1 dark pattern adds 40, and each 2×2 block of one colour adds 3. Imbalance
    /// between dark and light is then added.
    /// </summary>
    static int Penalty(bool[,] m, int size)
    {
        int p = 0;
        // çalışma ve bulucu-örüntü cezası: önce satırlar (dir 0), sonra sütunlar (dir 1)
        for (int dir = 0; dir < 2; dir++)
            for (int i = 0; i < size; i++)
            {
                int run = 1;
                for (int j = 1; j < size; j++)
                {
                    bool cur = dir == 0 ? m[i, j] : m[j, i];
                    bool prev = dir == 0 ? m[i, j - 1] : m[j - 1, i];
                    if (cur == prev)
                    {
                        run++;
                        if (run == 5) p += 3;
                        else if (run > 5) p++;
                    }
                    else run = 1;
                }
                for (int j = 0; j + 6 < size; j++)
                {
                    Func<int, bool> at = k => dir == 0 ? m[i, j + k] : m[j + k, i];
                    if (at(0) && !at(1) && at(2) && at(3) && at(4) && !at(5) && at(6)) p += 40;
                }
            }
        // kutular + koyu modül sayısı
        int dark = 0;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                if (m[y, x]) dark++;
                if (y + 1 < size && x + 1 < size && m[y, x] == m[y, x + 1] && m[y, x] == m[y + 1, x] && m[y, x] == m[y + 1, x + 1]) p += 3;
            }
        int total = size * size;
        // The score adds 10 for each whole 5% step away from half dark. With size 21 and 250 dark:
        // |5000-4410| = 590, 590/441 = 1, which adds 10.
        p += Math.Abs(dark * 20 - total * 10) / total * 10;
        return p;
    }

    // ---- Windows çıkışı: beyaz zemin üzerinde QR'nin PNG baytları ----
    public static byte[] Png(bool[,] m, int scale = 6, int quiet = 4)
    {
        // The image side is (size + 2*quiet)*scale pixels. A 21-module code with defaults gives
        // 29*6 = 174.
        int size = m.GetLength(0);
        int units = size + quiet * 2;
        int px = units * scale;
        var raw = new MemoryStream();
        for (int y = 0; y < px; y++)
        {
            // Every PNG scanline starts with a filter-type byte, and 0 means unfiltered.
            raw.WriteByte(0); // filtre: yok
            int my = y / scale - quiet;
            for (int x = 0; x < px; x++)
            {
                int mx = x / scale - quiet;
                bool dark = my >= 0 && my < size && mx >= 0 && mx < size && m[my, mx];
                raw.WriteByte(dark ? (byte)0 : (byte)255);
            }
        }
        byte[] rawBytes = raw.ToArray();
        // IDAT: zlib başlığı + deflate verisi + adler32
        var idat = new MemoryStream();
        // DeflateStream emits raw deflate data, so the zlib header is written before it and the
        // Adler-32 after it. The stream is left open so the trailer can follow. It must be
        // disposed first so all compressed data is flushed.
        idat.WriteByte(0x78); idat.WriteByte(0x9C);
        using (var z = new System.IO.Compression.DeflateStream(idat, System.IO.Compression.CompressionLevel.Optimal, true))
            z.Write(rawBytes, 0, rawBytes.Length);
        uint a = 1, b = 0;
        foreach (byte v in rawBytes) { a = (a + v) % 65521; b = (b + a) % 65521; }
        uint adler = b << 16 | a;
        idat.WriteByte((byte)(adler >> 24)); idat.WriteByte((byte)(adler >> 16));
        idat.WriteByte((byte)(adler >> 8)); idat.WriteByte((byte)adler);

        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
        byte[] ihdr = new byte[13];
        // Width and height are big-endian. Bit depth is 8 and colour type 0 is grayscale.
        // Compression, filter and interlace stay 0.
        Be(ihdr, 0, px); Be(ihdr, 4, px); ihdr[8] = 8; ihdr[9] = 0;
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }

    static void Be(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
    static uint[] _crc;
    static void Chunk(Stream s, string type, byte[] data)
    {
        // The CRC-32 table for the reflected polynomial 0xEDB88320 is built on the first call and
        // reused.
        if (_crc == null)
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            System.Threading.Volatile.Write(ref _crc, table);
        }
        byte[] len = new byte[4]; Be(len, 0, data.Length);
        s.Write(len, 0, 4);
        byte[] tb = System.Text.Encoding.ASCII.GetBytes(type);
        s.Write(tb, 0, 4);
        s.Write(data, 0, data.Length);
        uint crc = 0xFFFFFFFF;
        // The chunk CRC covers the type bytes and the data, but not the length field.
        foreach (byte c in tb) crc = _crc[(crc ^ c) & 0xFF] ^ crc >> 8;
        foreach (byte c in data) crc = _crc[(crc ^ c) & 0xFF] ^ crc >> 8;
        crc ^= 0xFFFFFFFF;
        byte[] cb = new byte[4]; Be(cb, 0, (int)crc);
        s.Write(cb, 0, 4);
    }

    // ---- yerel ESC/POS akışı (Epson standart): hizala + boyut + düzeltme + yazdır ----
    public static byte[] EscPos(string text, int moduleSize)
    {
        byte[] payload = System.Text.Encoding.UTF8.GetBytes(text ?? "");
        var bytes = new List<byte>();
        bytes.AddRange(new byte[] { 0x1B, 0x61, 0x01 }); // ortala
        bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 4, 0, 0x31, 0x41, 0x32, 0x00 }); // model 2
        // GS ( k commands: model 2, module size clamped to 2..10 dots, level M, store data, print.
        // The printer builds the symbol itself.
        bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x43, (byte)Math.Max(2, Math.Min(10, moduleSize)) });
        bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x45, 0x31 }); // M
        // The little-endian length counts the payload plus the three bytes 0x31 0x50 0x30. A
        // 20-byte payload gives 23, 0.
        int len = payload.Length + 3;
        bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, (byte)(len & 0xFF), (byte)(len >> 8), 0x31, 0x50, 0x30 });
        bytes.AddRange(payload);
        bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x51, 0x30 }); // yazdır
        bytes.AddRange(new byte[] { 0x0A, 0x1B, 0x61, 0x00 });
        return bytes.ToArray();
    }
}
