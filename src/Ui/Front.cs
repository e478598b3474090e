using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using Shorthand.Core;

namespace Shorthand.Ui;

/// <summary>Which window has the keyboard: taking it for a Shorthand window, and giving it back.</summary>
public static class Front
{
    /// <summary>Bring a Shorthand window to the front with focus, even when another program had it.</summary>
    public static void Take(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Windows lets a program take the front only from the one that has it, so Shorthand joins
        // that program's input for the moment of the switch.
        uint front = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out _), own = Native.GetCurrentThreadId();
        bool attach = front != own && Native.AttachThreadInput(own, front, true);
        Native.SetForegroundWindow(handle);
        window.Activate();
        if (attach) Native.AttachThreadInput(own, front, false);
    }

    /// <summary>Focus back to the window the user was typing in.</summary>
    public static void GiveBack(nint window)
    {
        if (window != 0) Native.SetForegroundWindow(window);
    }

    /// <summary>The programs with a window open now, as app names, sorted, Shorthand left out.</summary>
    public static List<string> RunningApps()
    {
        var own = Environment.ProcessId;
        var apps = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            using (p)
                if (p.Id != own && p.MainWindowHandle != 0) apps.Add(Snippet.NormaliseApp(p.ProcessName));
        }
        return apps.ToList();
    }
}
