using System.Runtime.InteropServices;
using System.Text;

namespace Shorthand.Core;

/// <summary>
/// Multi-format clipboard access over raw Win32. Saves and restores every transferable
/// format byte for byte, and writes plain text together with optional HTML and RTF peers,
/// marking the content as excluded from clipboard monitors, history and cloud sync.
/// </summary>
static class Clip
{
    static readonly uint Html = Native.RegisterClipboardFormatW("HTML Format");
    static readonly uint Rtf = Native.RegisterClipboardFormatW("Rich Text Format");
    static readonly uint Exclude = Native.RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing");
    static readonly uint NoHistory = Native.RegisterClipboardFormatW("CanIncludeInClipboardHistory");
    static readonly uint NoCloud = Native.RegisterClipboardFormatW("CanUploadToCloudClipboard");

    public const uint CF_TEXT = 1, CF_OEMTEXT = 7, CF_UNICODETEXT = 13, CF_LOCALE = 16;

    // Upper bound on the total size of a snapshot; beyond it the snapshot is abandoned.
    const long MaxBytes = 48 << 20;

    static bool Open()
    {
        // Clipboard is a shared resource someone else is always holding for a millisecond.
        for (int i = 0; i < 20; i++)
        {
            if (Native.OpenClipboard(0)) return true;
            Thread.Sleep(10);
        }
        return false;
    }

    static bool Skip(uint f) =>
        f is >= 0x0080 and <= 0x008E          // GDI handles — meaningless in another process
        or >= 0x0200 and <= 0x03FF            // GDIOBJ / OWNERDISPLAY / DSP*
        or 2 or 3 or 14 or 9;                 // BITMAP, METAFILEPICT, ENHMETAFILE, PALETTE

    /// <summary>Snapshot every format handed to us. Null if the clipboard could not be opened
    /// or the snapshot ran over its size or time budget.</summary>
    public static ClipSnapshot? Save()
    {
        if (!Open()) return null;
        try
        {
            var snap = new ClipSnapshot();
            var enumerated = new List<uint>();
            // Formats are listed first and read afterwards so the full list is known before the
            // loop. That lets the text formats Windows synthesizes be dropped whenever
            // CF_UNICODETEXT is present.
            for (uint f = Native.EnumClipboardFormats(0); f != 0; f = Native.EnumClipboardFormats(f))
                enumerated.Add(f);

            var hasUnicode = enumerated.Contains(CF_UNICODETEXT);
            long total = 0;
            var start = System.Diagnostics.Stopwatch.GetTimestamp();

            foreach (var f in enumerated)
            {
                if (Skip(f)) continue;
                // Synthesized from UNICODETEXT — skip on save, regenerate on set.
                if (hasUnicode && f is CF_TEXT or CF_OEMTEXT or CF_LOCALE) continue;

                nint h = Native.GetClipboardData(f);
                if (h == 0) continue;
                nuint size = Native.GlobalSize(h);
                if (size == 0) continue;

                // The size is counted before the lock, so a handle that fails to lock still uses
                // up budget. Crossing either limit discards the whole snapshot rather than keeping
                // part of it.
                total += (long)size;
                if (total > MaxBytes ||
                    System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds > 700)
                    return null;                        // over budget: give up

                nint p = Native.GlobalLock(h);
                if (p == 0) continue;
                try
                {
                    // GlobalSize can be larger than the data that was written, so the copy may
                    // carry trailing bytes past the payload. Restore puts them back unchanged.
                    var bytes = new byte[(int)size];
                    Marshal.Copy(p, bytes, 0, bytes.Length);
                    snap.Items.Add((f, bytes));
                }
                finally { Native.GlobalUnlock(h); }
            }
            return snap;
        }
        finally { Native.CloseClipboard(); }
    }

    static unsafe bool Put(uint format, ReadOnlySpan<byte> data)
    {
        // GMEM_MOVEABLE — SetClipboardData transfers ownership on success only.
        nint h = Native.GlobalAlloc(0x0002, (nuint)Math.Max(1, data.Length));
        if (h == 0) return false;
        nint p = Native.GlobalLock(h);
        if (p == 0) { Native.GlobalFree(h); return false; }
        data.CopyTo(new Span<byte>((void*)p, data.Length));
        Native.GlobalUnlock(h);
        // The handle has to be unlocked before it is passed on. Once the call succeeds the
        // clipboard owns it and it must not be freed here.
        if (Native.SetClipboardData(format, h) == 0)
        {
            Native.GlobalFree(h);   // we still own it — don't leak
            return false;
        }
        return true;
    }

    /// <summary>Put back what <see cref="Save"/> took — byte-exact, every format that was
    /// saved.</summary>
    public static bool Restore(ClipSnapshot snap)
    {
        if (!Open()) return false;
        try
        {
            Native.EmptyClipboard();
            // Each Put result is ignored, so a format that fails to write is silently dropped. The
            // method still returns true once the clipboard has been opened and emptied.
            foreach (var (format, data) in snap.Items) Put(format, data);
            return true;
        }
        finally { Native.CloseClipboard(); }
    }

    /// <summary>Write text with optional HTML and RTF peers, plus the exclusion markers.
    /// CF_OEMTEXT and CF_LOCALE are not written.</summary>
    public static bool Set(string text, byte[]? html, string? rtf)
    {
        if (!Open()) return false;
        try
        {
            Native.EmptyClipboard();

            // Every line ending becomes CRLF. "a\r\nb" and "a\nb" both end up as "a\r\nb". The
            // added NUL gives the terminator that readers of CF_UNICODETEXT expect.
            var ok = Put(CF_UNICODETEXT,
                MemoryMarshal.AsBytes((text.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\0").AsSpan()));
            if (html != null) Put(Html, html);
            // RTF is written as ASCII, so any character above 0x7F turns into '?'. Callers need to
            // pass RTF that is already escaped.
            if (rtf != null) Put(Rtf, Encoding.ASCII.GetBytes(rtf + "\0"));
            Put(Exclude, [0, 0, 0, 0]);
            Put(NoHistory, [0, 0, 0, 0]);   // DWORD 0 = opt out
            Put(NoCloud, [0, 0, 0, 0]);
            // Only the CF_UNICODETEXT write decides the result. A failure on the HTML, RTF or
            // marker formats is not reported.
            return ok;
        }
        finally { Native.CloseClipboard(); }
    }

    /// <summary>Pulls CF_UNICODETEXT out of the clipboard as a .NET string, truncated at the
    /// first NUL and bounded in length.</summary>
    public static unsafe string GetText()
    {
        if (!Open()) return "";
        try
        {
            nint h = Native.GetClipboardData(CF_UNICODETEXT);
            if (h == 0) return "";
            nint p = Native.GlobalLock(h);
            if (p == 0) return "";
            try
            {
                // Granule size rounds up — could be one char past the real data
                int len = (int)Math.Min((long)Native.GlobalSize(h) / 2, 2_000_000);
                var span = new ReadOnlySpan<char>((void*)p, len);
                int nul = span.IndexOf('\0');
                return new string(nul < 0 ? span : span[..nul]);
            }
            finally { Native.GlobalUnlock(h); }
        }
        finally { Native.CloseClipboard(); }
    }

    /// <summary>Decode a CF_UNICODETEXT payload whose byte count may be odd, up to the
    /// first NUL.</summary>
    public static string Decode(byte[] unicode)
    {
        // Clearing the low bit drops an odd final byte, so that the cast to two-byte chars cannot
        // fail. For example, 7 bytes decode as 3 chars.
        var chars = MemoryMarshal.Cast<byte, char>(unicode.AsSpan(0, unicode.Length & ~1));
        int nul = chars.IndexOf('\0');
        return new string(nul < 0 ? chars : chars[..nul]);
    }
}
