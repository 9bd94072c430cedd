/*
 * Encodes text as a QR symbol: EncodeText picks the smallest version from 1 to 10 whose level-M
 * data capacity fits the UTF-8 bytes, and the constructor builds the matrix. Function patterns are
 * drawn first and marked in _fn, then data codewords get Reed–Solomon error correction per block,
 * are interleaved, and are laid along the zigzag path into cells outside _fn. Each of the eight
 * masks is applied, scored and removed again, and the lowest-scoring one is applied for good with
 * its format bits.
 */
using System;
using System.Collections.Generic;

namespace VoiceInput.Core.Qr;

/// <summary>
/// 自製 QR 編碼器：只做「文字 → QR 位元矩陣」這個純計算，沒有相依性。
///
/// 實作範圍刻意保守：Byte mode ＋ 修正等級 M ＋ 版號 1–10 ＋ 八種遮罩依罰分選最低。
/// 版號 10 最多約 213 位元組。
/// </summary>
public sealed class QrCode
{
    // 版號 1–10、等級 M，索引 = 版號：
    // (每區塊纠错碼字數, 群組1區塊數, 群組1每塊資料碼字數, 群組2區塊數, 群組2每塊資料碼字數)
    private static readonly (int N, int G1c, int G1k, int G2c, int G2k)[] M =
    {
        (0,0,0,0,0),
        (10,1,16,0,0), (16,1,28,0,0), (26,1,44,0,0), (18,2,32,0,0), (24,2,43,0,0),
        (16,4,27,0,0), (18,4,31,0,0), (22,2,38,2,39), (22,3,36,2,37), (26,4,43,1,44),
    };

    // 對齊圖樣座標，索引 = 版號。索引 0 不用；版號 1 沒有對齊圖樣
    private static readonly int[][] Align =
    {
        Array.Empty<int>(),
        Array.Empty<int>(),
        new[]{6,18}, new[]{6,22}, new[]{6,26}, new[]{6,30}, new[]{6,34},
        new[]{6,22,38}, new[]{6,24,42}, new[]{6,26,46}, new[]{6,28,50},
    };

    /// <summary>
    /// _m holds dark cells indexed [row, column]; _fn marks cells owned by function patterns, which
    /// placement and masking skip.
    /// </summary>
    private readonly bool[,] _m, _fn;
    public int Version { get; }
    public int Size { get; }
    public int Mask { get; private set; }

    /// <summary>
    /// Coordinates outside the symbol read as light.
    /// </summary>
    public bool Get(int x, int y) => x >= 0 && y >= 0 && x < Size && y < Size && _m[y, x];

    public static QrCode EncodeText(string text)
    {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
        for (int v = 1; v <= 10; v++)
        {
            var (N, g1c, g1k, g2c, g2k) = M[v];
            int cap = g1c * g1k + g2c * g2k;
            // 12 bits cover the 4-bit mode and an 8-bit length; version 10 widens the length field
            // to 16 bits, hence the extra 8. Example: 20 bytes needs 172 bits, which does not fit
            // version 1 (16 codewords = 128 bits), so version 2 (224 bits) is chosen.
            int need = 12 + data.Length * 8 + (v >= 10 ? 8 : 0);
            if (need <= cap * 8) return new QrCode(v, data);
        }
        // Reached past version 10: its 216 data codewords give 1728 bits, and 20 + 8n ≤ 1728
        // allows at most 213 bytes; empty text needs 12 bits and lands in version 1.
        throw new ArgumentException("資料太長（最多約 213 位元組）");
    }

    private QrCode(int version, byte[] data)
    {
        // Side grows by 4 per version: version 1 is 21×21, version 10 is 57×57.
        Version = version; Size = version * 4 + 17;
        _m = new bool[Size, Size]; _fn = new bool[Size, Size];
        // Must run before DrawCodewords, because placement relies on _fn to know which cells are
        // reserved.
        DrawFunction();
        byte[] cw = AddEcAndInterleave(BuildDataCodewords(data, version), version);
        DrawCodewords(cw);
        int bestMask = 0; long bestPen = long.MaxValue;
        for (int mask = 0; mask < 8; mask++)
        {
            // Format cells are function cells, so masking never flips them, and each DrawFormat
            // overwrites the previous mask's bits.
            ApplyMask(mask); DrawFormat(mask);
            long pen = Penalty();
            if (pen < bestPen) { bestPen = pen; bestMask = mask; }
            ApplyMask(mask); // 異或兩次等於原圖
        }
        Mask = bestMask; ApplyMask(bestMask); DrawFormat(bestMask);
    }

    // ── 資料碼字：模式4 byte + 長度 + 資料 + 終止符 + 對齊 + 填補 ────────────
    internal static byte[] BuildDataCodewords(byte[] data, int version)
    {
        var (_, g1c, g1k, g2c, g2k) = M[version];
        int capacity = (g1c * g1k + g2c * g2k) * 8;
        var bits = new List<bool>();
        void Put(int val, int len) { for (int i = len - 1; i >= 0; i--) bits.Add(((val >> i) & 1) != 0); }
        Put(0b0100, 4);
        Put(data.Length, version >= 10 ? 16 : 8);
        foreach (byte b in data) Put(b, 8);
        // Terminator is up to four zero bits, fewer when less room is left; for a version chosen
        // by EncodeText the room is never negative.
        Put(0, Math.Min(4, capacity - bits.Count));
        while (bits.Count % 8 != 0) bits.Add(false);
        var cw = new List<byte>();
        for (int i = 0; i < bits.Count; i += 8)
        {
            int v = 0; for (int j = 0; j < 8; j++) v = (v << 1) | (bits[i + j] ? 1 : 0);
            cw.Add((byte)v);
        }
        // pad ^= 0xEC ^ 0x11 toggles between the two pad bytes. Example: version 1, 5 bytes: 4 + 8
        // + 40 bits plus a 4-bit terminator make 56 bits, 7 codewords, so 9 pad bytes fill up to
        // 16.
        for (int pad = 0xEC; cw.Count < capacity / 8; pad ^= 0xEC ^ 0x11) cw.Add((byte)pad);
        return cw.ToArray();
    }

    // ── 纠错碼與區塊交錯（ISO/IEC 18004）──────────────────────────────────
    private static int Mul(int a, int b)
    {
        // Multiplies in GF(256) from b's top bit down: each step doubles p, reducing by 0x11D when
        // bit 8 would be set, then adds a when that bit of b is 1; addition is XOR.
        int p = 0;
        for (int i = 7; i >= 0; i--)
        { p = (p << 1) ^ ((p >> 7) * 0x11D); p ^= ((b >> i) & 1) * a; }
        return p;
    }

    // 生成多項式，degree 個係數，最高次項為 1
    internal static byte[] Generator(int degree)
    {
        // Coefficients below the implied leading 1, highest first; starting from the constant 1,
        // each round multiplies by (x + root), with root doubling in the field each round.
        var g = new byte[degree];
        g[degree - 1] = 1;
        int root = 1;
        for (int i = 0; i < degree; i++)
        {
            for (int j = 0; j < degree; j++)
            {
                g[j] = (byte)Mul(g[j], root);
                if (j + 1 < degree) g[j] ^= g[j + 1];
            }
            root = Mul(root, 2);
        }
        return g;
    }

    // 長除法，回傳 degree 位元組餘數（＝纠错碼）
    internal static byte[] RsRemainder(byte[] data, byte[] gen)
    {
        var rem = new byte[gen.Length];
        foreach (byte b in data)
        {
            // Shift-register division: the incoming byte XOR the leading remainder byte is the
            // quotient term, the remainder shifts one byte left, and factor times the generator is
            // XORed in.
            int factor = b ^ rem[0];
            Array.Copy(rem, 1, rem, 0, rem.Length - 1);
            rem[rem.Length - 1] = 0;
            for (int i = 0; i < rem.Length; i++) rem[i] ^= (byte)Mul(gen[i], factor);
        }
        return rem;
    }

    // 分區塊、各算纠错碼，再交錯成最終碼字序列
    internal static byte[] AddEcAndInterleave(byte[] data, int version)
    {
        var (_, g1c, g1k, g2c, g2k) = M[version];
        int numBlocks = g1c + g2c;
        var blocks = new List<byte[]>();
        var ecs = new List<byte[]>();
        byte[] gen = Generator(M[version].N);
        int k = 0;
        for (int bi = 0; bi < numBlocks; bi++)
        {
            int len = bi < g1c ? g1k : g2k;
            // Expects data to be exactly the version's data capacity, as BuildDataCodewords
            // yields; a shorter array makes AsSpan throw.
            byte[] blk = data.AsSpan(k, len).ToArray();
            k += len;
            blocks.Add(blk);
            ecs.Add(RsRemainder(blk, gen));
        }
        var result = new List<byte>();
        // Data is interleaved column by column; group 2 blocks are one byte longer, so the last
        // column comes only from them. Example: version 8 gives 2×38 + 2×39 = 154 data bytes, then
        // 4×22 = 88 EC bytes, 242 in all.
        for (int i = 0; i < Math.Max(g1k, g2k); i++)
            foreach (var blk in blocks)
                if (i < blk.Length) result.Add(blk[i]);
        for (int i = 0; i < M[version].N; i++)
            foreach (var ec in ecs) result.Add(ec[i]);
        return result.ToArray();
    }

    // 測試用：文字在指定版號下的完整碼字序列
    internal static byte[] AllCodewords(string text, int version) =>
        AddEcAndInterleave(BuildDataCodewords(System.Text.Encoding.UTF8.GetBytes(text), version), version);

    // ── 矩陣繪製。_fn 標記功能圖樣。───────────────────────────────

    private void Set(int x, int y, bool dark, bool fn = true)
    { _m[y, x] = dark; if (fn) _fn[y, x] = true; }

    private void DrawFunction()
    {
        // Timing lines alternate starting dark; finders and alignment patterns drawn afterwards
        // overwrite the crossings.
        for (int i = 0; i < Size; i++) { Set(6, i, i % 2 == 0); Set(i, 6, i % 2 == 0); } // 定時
        Finder(3, 3); Finder(Size - 4, 3); Finder(3, Size - 4);
        var ap = Align[Version];
        for (int i = 0; i < ap.Length; i++)
            for (int j = 0; j < ap.Length; j++)
            {
                // Skips the three corner positions that would overlap finders; version 7 with
                // coordinates 6, 22, 38 draws 6 of 9.
                if (i == 0 && j == 0) continue;                       // 左上定位圖樣
                if (i == 0 && j == ap.Length - 1) continue;           // 右上
                if (i == ap.Length - 1 && j == 0) continue;           // 左下
                AlignPat(ap[i], ap[j]);
            }
        // Reserves the format cells in _fn so codewords avoid them; the chosen mask's bits are
        // written later.
        DrawFormat(0);
        DrawVersion();
    }

    private void Finder(int cx, int cy)
    {
        for (int dy = -4; dy <= 4; dy++)
            for (int dx = -4; dx <= 4; dx++)
            {
                int x = cx + dx, y = cy + dy;
                if (x < 0 || y < 0 || x >= Size || y >= Size) continue;
                int d = Math.Max(Math.Abs(dx), Math.Abs(dy));
                // Ring distance from center: 0, 1 and 3 are dark, 2 and 4 light, giving the 7×7
                // finder plus a one-cell separator, clipped at the symbol edge.
                Set(x, y, d != 2 && d != 4);
            }
    }

    private void AlignPat(int cx, int cy)
    {
        // 5×5 pattern: dark center, light ring at distance 1, dark outer ring.
        for (int dy = -2; dy <= 2; dy++)
            for (int dx = -2; dx <= 2; dx++)
                Set(cx + dx, cy + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
    }

    // 格式資訊：2 位元等級（M=00）+ 3 位元遮罩 + BCH(15,5) + 異或遮罩
    private static int FormatBits(int mask)
    {
        int data = (0 << 3) | mask; // 等級 M = 00
        int rem = data;
        // Computes data·x^10 modulo the generator 0x537; rem stays within 10 bits because the
        // generator's top bit clears bit 10 each step.
        for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
        // XOR with a fixed non-zero pattern keeps the word non-zero even for mask 0, where data
        // and remainder are both 0.
        return ((data << 10) | rem) ^ 0b101010000010010;
    }

    // 測試用：遮罩對應的 15 位元格式資訊
    internal static int FormatInfo(int mask) => FormatBits(mask);

    private void DrawFormat(int mask)
    {
        int bits = FormatBits(mask);
        bool B(int i) => ((bits >> i) & 1) != 0;
        // 左上
        for (int i = 0; i <= 5; i++) Set(8, i, B(i));
        // Bit 6 at row 7 and bit 8 at column 7 step around the timing lines on row 6 and column 6.
        Set(8, 7, B(6)); Set(8, 8, B(7)); Set(7, 8, B(8));
        for (int i = 9; i < 15; i++) Set(14 - i, 8, B(i));
        // 右上與左下各一份
        for (int i = 0; i < 8; i++) Set(Size - 1 - i, 8, B(i));
        for (int i = 8; i < 15; i++) Set(8, Size - 15 + i, B(i));
        Set(8, Size - 8, true); // 常暗模組
    }

    // 版本資訊：僅版 ≥7 有。6 位元版號 + 12 位元 BCH 餘數。
    private void DrawVersion()
    {
        if (Version < 7) return;
        int rem = Version;
        for (int i = 0; i < 12; i++) rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
        int bits = (Version << 12) | rem; // 18 位元，最低位先放
        for (int i = 0; i < 18; i++)
        {
            bool bit = ((bits >> i) & 1) != 0;
            // Bit i goes to column Size-11 + i%3, row i/3 in the top-right block and is mirrored
            // into the bottom-left one; version 7 (Size 45) uses columns 34–36.
            int a = Size - 11 + i % 3, b = i / 3;
            Set(a, b, bit); Set(b, a, bit);
        }
    }

    // 碼字路徑放置：從右下兩欄一組往左走，上下來回，跳過功能圖樣
    private void DrawCodewords(byte[] data)
    {
        int bit = 0, total = data.Length * 8;
        for (int x = Size - 1; x >= 1; x -= 2)
        {
            if (x == 6) x = 5; // 排除時間模式欄
            for (int vert = 0; vert < Size; vert++)
                for (int j = 0; j < 2; j++)
                {
                    int xx = x - j;
                    // Direction from (x+1)&2 keeps alternating across the jump past column 6: for
                    // version 1, x = 20 up, 18 down, … 8 up, then 5 down, 3 up, 1 down.
                    bool up = ((x + 1) & 2) == 0;
                    int y = up ? Size - 1 - vert : vert;
                    if (_fn[y, xx]) continue;
                    if (bit < total)
                    {
                        _m[y, xx] = ((data[bit >> 3] >> (7 - (bit & 7))) & 1) != 0;
                        bit++;
                    }
                }
        }
    }

    private static bool MaskBit(int mask, int x, int y) => mask switch
    {
        0 => (x + y) % 2 == 0,
        1 => y % 2 == 0,
        2 => x % 3 == 0,
        3 => (x + y) % 3 == 0,
        4 => (x / 3 + y / 2) % 2 == 0,
        5 => (x * y % 2) + (x * y % 3) == 0,
        6 => ((x * y % 2) + (x * y % 3)) % 2 == 0,
        _ => ((x + y) % 2 + (x * y % 3)) % 2 == 0,
    };

    private void ApplyMask(int mask)
    {
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                if (!_fn[y, x] && MaskBit(mask, x, y)) _m[y, x] = !_m[y, x];
    }

    // ISO 罰分四項：連續同色、2×2 區塊、1:1:3:1:1、黑白比例
    private long Penalty()
    {
        long score = 0;
        for (int pass = 0; pass < 2; pass++)        // 行、列
        {
            for (int i = 0; i < Size; i++)          // 行或列號
            {
                int run = 1; bool prev = Cell(pass, i, 0);
                var states = new List<int>(); // 各段連續長度
                for (int j = 1; j < Size; j++)
                {
                    bool cur = Cell(pass, i, j);
                    if (cur == prev) { run++; continue; }
                    // Runs of five or more same-colored cells cost 3 plus 1 per extra cell; a run
                    // of 7 adds 5.
                    if (run >= 5) score += 3 + (run - 5);
                    states.Add(run); run = 1; prev = cur;
                }
                if (run >= 5) score += 3 + (run - 5);
                states.Add(run);
                // 搜尋 1011101 前後接四格白的圖樣
                var line = new List<bool>();
                for (int j = 0; j < Size; j++) line.Add(Cell(pass, i, j));
                // Each 11-cell window matching a finder-like 1:1:3:1:1 pattern with four light
                // cells on either side adds 40.
                for (int j = 0; j + 11 <= Size; j++)
                {
                    if (Match(line, j, new[]{true,false,true,true,true,false,true,false,false,false,false}))
                        score += 40;
                    if (Match(line, j, new[]{false,false,false,false,true,false,true,true,true,false,true}))
                        score += 40;
                }
            }
        }
        for (int y = 0; y < Size - 1; y++)
            for (int x = 0; x < Size - 1; x++)
            {
                bool c = _m[y, x];
                if (c == _m[y, x + 1] && c == _m[y + 1, x] && c == _m[y + 1, x + 1]) score += 3;
            }
        int dark = 0;
        foreach (bool b in _m) if (b) dark++;
        int total = Size * Size;
        // k is the dark share's distance from 50% in 5% steps, rounded up, minus one; total is
        // odd, so the difference is never zero. Example: 265 dark of 441: |5300 − 4410| = 890,
        // (890 + 440) / 441 = 3, k = 2, adds 20.
        int k = (int)((Math.Abs(dark * 20L - total * 10L) + total - 1) / total) - 1;
        score += k * 10;
        return score;
    }

    /// <summary>
    /// Pass 0 reads row a, column b; pass 1 swaps them to read columns.
    /// </summary>
    private bool Cell(int pass, int a, int b) => pass == 0 ? _m[a, b] : _m[b, a];

    private static bool Match(List<bool> l, int s, bool[] pat)
    {
        for (int i = 0; i < pat.Length; i++) if (l[s + i] != pat[i]) return false;
        return true;
    }
}
