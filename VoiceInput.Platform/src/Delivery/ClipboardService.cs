/*
 * Wraps the Win32 clipboard for paste-based text delivery. A caller calls Backup, writes its text
 * with SetText, and later passes the backup and the sequence number SetText returned to Restore.
 * Backup copies each format held in global memory as raw bytes, and flags the backup Unsafe where
 * a format cannot be copied that way. Restore writes the bytes back only while the sequence number
 * still matches, so a later change by anyone is kept. Every public call opens the clipboard with a
 * short retry and closes it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace VoiceInput.Platform.Delivery;

/// <summary>貼上前備份的剪貼簿內容：每個 HGLOBAL 格式一份位元組。</summary>
public sealed class ClipboardBackup
{
    /// <summary>
    /// Formats in clipboard enumeration order, each with the full bytes of its memory block;
    /// Restore writes them back in this order.
    /// </summary>
    internal readonly List<(uint Format, byte[] Data)> Items = new();

    /// <summary>有格式沒備到（GDI 控制代碼、延遲產生失敗、打不開剪貼簿），還原會弄丟東西，所以不還原。</summary>
    public bool Unsafe { get; internal set; }
}

/// <summary>Win32 剪貼簿：寫文字、備份、還原。序號（GetClipboardSequenceNumber）用來判斷別人有沒有改過。</summary>
public static class ClipboardService
{
    private const uint CF_BITMAP = 2, CF_METAFILEPICT = 3, CF_PALETTE = 9, CF_UNICODETEXT = 13,
        CF_ENHMETAFILE = 14, CF_DIB = 8, CF_DIBV5 = 17, CF_OWNERDISPLAY = 0x80,
        CF_DSPBITMAP = 0x82, CF_DSPMETAFILEPICT = 0x83, CF_DSPENHMETAFILE = 0x8E;
    /// <summary>
    /// SetClipboardData takes ownership of a movable global block, so Put allocates with this flag.
    /// </summary>
    private const uint GMEM_MOVEABLE = 0x0002;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint mem);
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint mem);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint mem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint mem);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint mem);

    // 別的程式可能正開著剪貼簿，重試幾次。
    private static bool Open()
    {
        // Up to 10 attempts 20 ms apart, about 200 ms in all, before giving up.
        for (var i = 0; i < 10; i++)
        {
            if (OpenClipboard(0)) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    private static bool Put(uint format, byte[] data)
    {
        // At least one byte is allocated, so an empty backed-up format still gets a block.
        var mem = GlobalAlloc(GMEM_MOVEABLE, (nuint)Math.Max(1, data.Length));
        if (mem == 0) return false;
        var p = GlobalLock(mem);
        if (p == 0) { GlobalFree(mem); return false; }
        Marshal.Copy(data, 0, p, data.Length);
        GlobalUnlock(mem);
        if (SetClipboardData(format, mem) != 0) return true;   // 成功後記憶體歸系統
        // The system did not take the block, so it is still ours to free.
        GlobalFree(mem);
        return false;
    }

    /// <summary>寫入文字。transient：貼上用的暫時內容，不進剪貼簿歷程與雲端剪貼簿。</summary>
    /// <returns>寫入後的剪貼簿序號；0 = 失敗</returns>
    public static uint SetText(string text, bool transient)
    {
        if (!Open()) return 0;
        bool ok;
        try
        {
            EmptyClipboard();
            // For "hi" this gives 6 bytes, and the last two stay zero as the terminator that
            // CF_UNICODETEXT needs.
            var bytes = new byte[(text.Length + 1) * 2];      // UTF-16 + 結尾 NUL
            MemoryMarshal.AsBytes(text.AsSpan()).CopyTo(bytes);
            ok = Put(CF_UNICODETEXT, bytes);
            // The marker formats are added only after the text succeeded, and their results are
            // ignored, so a failed marker still reports success.
            if (ok && transient)
            {
                Put(RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing"), new byte[4]);
                Put(RegisterClipboardFormat("CanIncludeInClipboardHistory"), new byte[4]);
                Put(RegisterClipboardFormat("CanUploadToCloudClipboard"), new byte[4]);
            }
        }
        finally { CloseClipboard(); }
        // The number read after the write identifies this content; Restore compares against it to
        // see whether anyone wrote since.
        return ok ? GetClipboardSequenceNumber() : 0;
    }

    public static ClipboardBackup Backup()
    {
        var backup = new ClipboardBackup();
        // If the clipboard never opens, an empty backup flagged Unsafe is returned, leaving
        // nothing to restore.
        if (!Open()) { backup.Unsafe = true; return backup; }
        try
        {
            var formats = new List<uint>();
            // EnumClipboardFormats(0) starts the walk and a 0 result ends it; all formats are
            // listed first so hasDib is known before any data is read.
            for (var f = EnumClipboardFormats(0); f != 0; f = EnumClipboardFormats(f)) formats.Add(f);
            // CF_BITMAP/CF_PALETTE 由系統從 DIB 合成，有 DIB 就不必另外備；0x200–0x3FF 是私有／GDI 控制代碼。
            var hasDib = formats.Contains(CF_DIB) || formats.Contains(CF_DIBV5);
            foreach (var f in formats)
            {
                // A screenshot holding CF_DIB and CF_BITMAP keeps only the DIB bytes; without a
                // DIB, the bitmap would flag the backup Unsafe.
                if (hasDib && f is CF_BITMAP or CF_PALETTE) continue;
                if (f is CF_BITMAP or CF_PALETTE or CF_METAFILEPICT or CF_ENHMETAFILE or CF_OWNERDISPLAY
                    or CF_DSPBITMAP or CF_DSPMETAFILEPICT or CF_DSPENHMETAFILE or (>= 0x200 and <= 0x3FF)) { backup.Unsafe = true; continue; }
                var h = GetClipboardData(f);
                // A null handle, for example when delayed rendering failed, gives size 0 and flags
                // the backup Unsafe; otherwise the whole block that GlobalSize reports is copied.
                var size = h == 0 ? 0 : (int)GlobalSize(h);
                var p = size == 0 ? 0 : GlobalLock(h);
                if (p == 0) { backup.Unsafe = true; continue; }
                try
                {
                    var data = new byte[size];
                    Marshal.Copy(p, data, 0, size);
                    backup.Items.Add((f, data));
                }
                finally { GlobalUnlock(h); }
            }
        }
        finally { CloseClipboard(); }
        return backup;
    }

    /// <summary>剪貼簿序號仍是 seq（沒人改過）才把備份放回去。</summary>
    public static bool Restore(ClipboardBackup backup, uint seq)
    {
        // Checked before opening to skip the open when the clipboard already changed, and again
        // after opening, because another program can write in between.
        if (GetClipboardSequenceNumber() != seq || !Open()) return false;
        try
        {
            if (GetClipboardSequenceNumber() != seq) return false;
            // Restore does not read Unsafe, so the caller has to decide whether a partial backup
            // should be put back.
            EmptyClipboard();
            var ok = true;
            // &= keeps restoring after a failed format, and the result is false if any format
            // failed.
            foreach (var (f, data) in backup.Items) ok &= Put(f, data);
            return ok;
        }
        finally { CloseClipboard(); }
    }
}
