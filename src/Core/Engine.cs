using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;

namespace Shorthand.Core;

/// <summary>
/// Watches typing in every program and expands what it completes. Its own thread runs the
/// keyboard hook, the shortcuts and their message loop; expansions go out on a second thread, so
/// the hook never waits on SendInput. The rules that need no Win32 call (Typed, Back, TakeBack,
/// Pastes, Saved, Lookup, Render) can be called without a hook.
/// </summary>
public sealed unsafe class Engine
{
    const uint WM_RELOAD = Native.WM_APP + 1;
    const int HotkeySearch = 1, HotkeyNew = 2, HotkeyPause = 3;
    static readonly ushort[] Modifiers = [0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C];

    readonly Db _db;
    Matcher _matcher = new([]);
    Settings _settings = new();
    HashSet<string> _excluded = [];
    List<Snippet> _all = [];

    // What was typed in one window: only as much as the matcher can use, and whether a letter or
    // digit stood before it.
    readonly StringBuilder _typed = new();
    bool _midWord;
    nint _window;

    // The window in front, as the hook last saw it, and whether it is one of Shorthand's own.
    nint _front;
    string _app = "";
    bool _own;

    bool _paused, _blocked, _hookInstalled;
    Thread? _thread;
    uint _threadId;
    KeyboardHook? _hook;
    Native.WinEventProc? _foregroundProc;
    BlockingCollection<Action>? _work;
    // While an expansion goes out, the user's keys are held here and given back after it.
    volatile bool _sending;
    readonly ConcurrentQueue<(uint Vk, uint Scan, uint Flags)> _held = new();

    public Engine(Db db)
    {
        _db = db;
        Load();
    }

    /// <summary>Paused, ForegroundBlocked, HookInstalled, Running or the number of snippets changed.</summary>
    public event Action? StatusChanged;
    /// <summary>Raised on the engine's thread with HotkeyOk.</summary>
    public event Action<bool[]>? HotkeysRegistered;
    /// <summary>The search shortcut, with the window that was in front.</summary>
    public event Action<nint>? SearchRequested;
    /// <summary>The new-snippet shortcut, with the text that was selected.</summary>
    public event Action<string>? NewSnippetRequested;
    /// <summary>Asks the fields of a snippet before it expands; null when the user cancels.</summary>
    public Func<FormRequest, IReadOnlyDictionary<string, string>?>? AskForm { get; set; }

    public bool Running { get; private set; }
    public bool HookInstalled { get => _hookInstalled; private set => Set(ref _hookInstalled, value); }
    public bool Paused { get => _paused; set => Set(ref _paused, value); }
    /// <summary>The window in front runs elevated and Shorthand does not, so nothing can be sent to it.</summary>
    public bool ForegroundBlocked { get => _blocked; private set => Set(ref _blocked, value); }
    public int ActiveSnippets => _matcher.Count;
    /// <summary>Which of the search, new-snippet and pause shortcuts Windows took.</summary>
    public bool[] HotkeyOk { get; private set; } = [false, false, false];

    void Set(ref bool field, bool value)
    {
        if (field == value) return;
        field = value;
        StatusChanged?.Invoke();
    }

    void Load()
    {
        _settings = _db.LoadSettings();
        _excluded = new(_settings.Excluded.Select(Snippet.NormaliseApp), StringComparer.OrdinalIgnoreCase);
        _all = _db.Snippets();
        _matcher = new Matcher(_db.ActiveSnippets());
    }

    /// <summary>Snippets, groups and settings read again, and the shortcuts registered again.</summary>
    public void Reload()
    {
        Load();
        if (Running) Native.PostThreadMessageW(_threadId, WM_RELOAD, 0, 0);
        StatusChanged?.Invoke();
    }

    public void Start()
    {
        if (Running) return;
        Running = true;
        var work = _work = new BlockingCollection<Action>();
        new Thread(() => Deliver(work)) { IsBackground = true, Name = "Shorthand delivery" }.Start();
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() => Loop(ready)) { IsBackground = true, Name = "Shorthand keyboard" };
        _thread.Start();
        ready.Wait();
    }

    public void Stop()
    {
        if (!Running) return;
        Running = false;
        Native.PostThreadMessageW(_threadId, Native.WM_QUIT, 0, 0);
        _thread?.Join();
        _work?.CompleteAdding();
        _work = null;
    }

    /// <summary>Insert a snippet into the target window, as the search popup asks.</summary>
    public void RequestInsert(long id, nint target)
    {
        if (_all.FirstOrDefault(s => s.Id == id) is { } s) _work?.Add(() => Expand(s, null, target, null));
    }

    // ------------------------------------------------------------ the rules

    /// <summary>Text typed in a window of an app, and the match it completes, if any.</summary>
    public Match? Typed(string text, nint window, string app)
    {
        if (window != _window) { Forget(); _window = window; }
        if (_paused || _excluded.Contains(app)) { Forget(); return null; }
        foreach (char c in text)
        {
            _typed.Append(c);
            if (_matcher.OnChar(_typed.ToString(), app, _midWord) is { } match)
            {
                Forget();
                return match;
            }
        }
        int over = _typed.Length - (_matcher.MaxLength + 1);
        if (over > 0)
        {
            _midWord = char.IsLetterOrDigit(_typed[over - 1]);
            _typed.Remove(0, over);
        }
        return null;
    }

    /// <summary>Backspace takes back one character, a surrogate pair whole.</summary>
    public void Back()
    {
        if (_typed.Length == 0) return;
        _typed.Length -= _typed.Length > 1 && char.IsLowSurrogate(_typed[^1]) && char.IsHighSurrogate(_typed[^2]) ? 2 : 1;
    }

    public void Forget()
    {
        _typed.Clear();
        _midWord = false;
    }

    /// <summary>Characters to delete: the typed abbreviation, less the key that was swallowed.</summary>
    public static int TakeBack(Match m) => Text.CodePoints(m.Typed) - (m.Delimiter == '\0' ? 1 : 0);

    /// <summary>Text goes by the clipboard when it is long or holds a line break or a tab.</summary>
    public bool Pastes(string text) => text.Length > _settings.TypeMaxChars || text.Contains('\n') || text.Contains('\t');

    /// <summary>Keystrokes saved: what was inserted less the abbreviation typed, not below 0.</summary>
    public static int Saved(Rendered r, Match? m) => Math.Max(0, r.Keystrokes - (m is null ? 0 : Text.CodePoints(m.Typed)));

    /// <summary>A nested snippet: the exact abbreviation first, then abbreviation or name ignoring case.</summary>
    public Snippet? Lookup(string name) =>
        _all.FirstOrDefault(x => x.Abbr == name)
        ?? _all.FirstOrDefault(x => x.Abbr.Equals(name, StringComparison.OrdinalIgnoreCase) || x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public Rendered Render(Snippet s, CaseStyle style, IReadOnlyDictionary<string, string>? values) =>
        Renderer.Render(s, new RenderContext { Clipboard = Clip.GetText, Lookup = Lookup, Values = values ?? new Dictionary<string, string>() }, style);

    // ------------------------------------------------------------ the engine's thread

    void Loop(ManualResetEventSlim ready)
    {
        _threadId = Native.GetCurrentThreadId();
        _hook = new KeyboardHook(OnKey, Forget);
        HookInstalled = _hook.Install();
        _foregroundProc = (_, _, hwnd, _, _, _, _) => { Forget(); Foreground(hwnd); };
        nint events = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND, 0,
            _foregroundProc, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
        Foreground(Native.GetForegroundWindow());
        RegisterHotkeys();
        ready.Set();

        while (Native.GetMessageW(out var msg, 0, 0, 0) > 0)
        {
            if (msg.message == Native.WM_HOTKEY) OnHotkey((int)msg.wParam);
            else if (msg.message == WM_RELOAD) RegisterHotkeys();
        }

        for (int id = HotkeySearch; id <= HotkeyPause; id++) Native.UnregisterHotKey(0, id);
        Native.UnhookWinEvent(events);
        _hook.Uninstall();
        HookInstalled = false;
    }

    void RegisterHotkeys()
    {
        string[] keys = [_settings.HotkeySearch, _settings.HotkeyNew, _settings.HotkeyPause];
        var ok = new bool[3];
        for (int i = 0; i < 3; i++)
        {
            Native.UnregisterHotKey(0, HotkeySearch + i);
            ok[i] = Hotkey.Parse(keys[i]) is { } h && Native.RegisterHotKey(0, HotkeySearch + i, h.Mods | Native.MOD_NOREPEAT, h.Vk);
        }
        HotkeyOk = ok;
        HotkeysRegistered?.Invoke(ok);
    }

    void OnHotkey(int id)
    {
        if (id == HotkeyPause) Paused = !Paused;
        else if (id == HotkeySearch) SearchRequested?.Invoke(Native.GetForegroundWindow());
        else if (id == HotkeyNew && !_excluded.Contains(_app)) _work?.Add(CopySelection);
    }

    /// <summary>The window in front: its app, and whether it runs above Shorthand.</summary>
    void Foreground(nint window)
    {
        _front = window;
        Native.GetWindowThreadProcessId(window, out uint pid);
        _own = pid == Environment.ProcessId;
        try
        {
            using var process = Process.GetProcessById((int)pid);
            _app = Snippet.NormaliseApp(process.ProcessName);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { _app = ""; }
        ForegroundBlocked = !Environment.IsPrivilegedProcess && Elevated(pid);
    }

    static bool Elevated(uint pid)
    {
        nint process = Native.OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, pid);
        if (process == 0) return false;
        try
        {
            // A token Shorthand may not even read belongs to a process above it.
            if (!Native.OpenProcessToken(process, 0x8 /* TOKEN_QUERY */, out nint token)) return true;
            try { return Native.GetTokenInformation(token, 20 /* TokenElevation */, out int elevated, 4, out _) && elevated != 0; }
            finally { Native.CloseHandle(token); }
        }
        finally { Native.CloseHandle(process); }
    }

    static bool Down(int vk) => Native.GetAsyncKeyState(vk) < 0;

    /// <summary>Every key event the hook sees; true swallows it.</summary>
    bool OnKey(uint vk, uint scan, uint flags, nuint extra)
    {
        if (_sending) { _held.Enqueue((vk, scan, flags)); return true; }
        if ((flags & Native.LLKHF_UP) != 0) return false;
        var window = Native.GetForegroundWindow();
        if (window != _front) Foreground(window);
        // Shorthand's own windows are where snippets are written and fields filled in.
        if (_blocked || _own) return false;
        if (vk == 0x08) { Back(); return false; }
        // Ctrl, Alt, the arrows, Home, End, Page Up/Down, Delete and Escape move or act rather
        // than type.
        if (Down(0x11) || Down(0x12) || vk is 0x11 or 0x12 or (>= 0xA2 and <= 0xA5) or 0x1B or (>= 0x21 and <= 0x28) or 0x2E)
        {
            Forget();
            return false;
        }
        string text = vk switch
        {
            0x0D => "\n",
            0x09 => "\t",
            Native.VK_PACKET => ((char)scan).ToString(),
            _ => ToText(vk, scan, window),
        };
        if (text.Length == 0 || Typed(text, window, _app) is not { } match) return false;
        _work?.Add(() => Expand(match.Snippet, match, window, (vk, scan, flags)));
        return true;
    }

    /// <summary>The key in the window's own layout, without changing the keyboard's state.</summary>
    static string ToText(uint vk, uint scan, nint window)
    {
        var state = new byte[256];
        if (Down(0x10)) state[0x10] = 0x80;
        if ((Native.GetKeyState(0x14) & 1) != 0) state[0x14] = 1;
        var layout = Native.GetKeyboardLayout(Native.GetWindowThreadProcessId(window, out _));
        char* buffer = stackalloc char[8];
        int n = Native.ToUnicodeEx(vk, scan, state, buffer, 8, 0x4, layout);
        return n > 0 ? new string(buffer, 0, n) : "";
    }

    // ------------------------------------------------------------ the delivery thread

    static void Deliver(BlockingCollection<Action> work)
    {
        foreach (var job in work.GetConsumingEnumerable())
        {
            try { job(); }
            catch (Exception e) { Log.Error("Expansion", e); }
        }
    }

    /// <summary>Sends with the modifier keys still held released first and pressed again after.</summary>
    static void WithModifiersUp(Action send)
    {
        var held = Modifiers.Where(k => Down(k)).ToArray();
        foreach (var k in held) Injector.KeyUp(k);
        try { send(); }
        finally { foreach (var k in held) Injector.KeyDown(k); }
    }

    void Expand(Snippet s, Match? m, nint target, (uint Vk, uint Scan, uint Flags)? swallowed)
    {
        IReadOnlyDictionary<string, string>? values = null;
        var fields = Renderer.Fields(s, Lookup);
        if (fields.Count > 0)
        {
            values = AskForm?.Invoke(new FormRequest(s.Name, fields, target));
            if (values is null)
            {
                // Left as typed: the key that completed the abbreviation is given back.
                if (swallowed is { } key) Injector.ReplayKey(key.Vk, key.Scan, key.Flags);
                return;
            }
        }
        var r = Render(s, m?.Case ?? CaseStyle.AsWritten, values);
        var settings = _settings;
        ClipSnapshot? clipboard = null;
        bool pasted = false;
        _sending = true;
        try
        {
            WithModifiersUp(() =>
            {
                if (m is not null) Injector.Backspace(TakeBack(m));
                foreach (var segment in r.Segments)
                {
                    switch (segment)
                    {
                        case TextSeg t when !Pastes(t.Text): Injector.Type(t.Text); break;
                        case TextSeg t: Paste(t.Text, null, null); break;
                        case RichSeg rich: Paste(rich.Doc.ToPlain(), rich.Doc.ToClipboardHtml(), rich.Doc.ToRtf()); break;
                        case KeySeg k: Injector.Tap(k.Vk, k.Count); break;
                        case WaitSeg w: Thread.Sleep(w.Ms); break;
                    }
                }
                bool kept = m is not null && m.Delimiter != '\0' && s.KeepDelimiter;
                if (kept) Injector.Type(m!.Delimiter.ToString());
                if (r.CursorBack >= 0) Injector.Tap(0x25, r.CursorBack + (kept ? 1 : 0));
            });
        }
        finally
        {
            _sending = false;
            while (_held.TryDequeue(out var key)) Injector.ReplayKey(key.Vk, key.Scan, key.Flags);
        }
        if (clipboard is not null)
        {
            Thread.Sleep(settings.ClipboardRestoreMs);
            Clip.Restore(clipboard);
        }
        _db.CountUse(s.Id, Saved(r, m));

        void Paste(string text, byte[]? html, string? rtf)
        {
            if (!pasted) clipboard = Clip.Save();
            pasted = true;
            Clip.Set(text, html, rtf);
            Injector.Paste(false);
            // The program reads the clipboard once the keys reach it, so the next segment waits.
            Thread.Sleep(50);
        }
    }

    /// <summary>The selection in the window in front, copied by Ctrl+C with the clipboard put back after.</summary>
    void CopySelection()
    {
        var snapshot = Clip.Save();
        // Emptied first, so that nothing selected gives no text rather than the old clipboard.
        Clip.Set("", null, null);
        string text = "";
        WithModifiersUp(() =>
        {
            Injector.Copy();
            Thread.Sleep(150);
            text = Clip.GetText();
        });
        if (snapshot is not null) Clip.Restore(snapshot);
        NewSnippetRequested?.Invoke(text);
    }
}
