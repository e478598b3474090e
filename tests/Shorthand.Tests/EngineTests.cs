using System.Runtime.InteropServices;
using Shorthand.Core;

namespace Shorthand.Tests;

/// <summary>The engine's typing rules, without the hook that feeds them on Windows.</summary>
public class EngineTests
{
    /// <summary>
    /// Each character goes to the engine on its own, as the hook delivers them; only the match from
    /// the last one is returned.
    /// </summary>
    static Match? Type(Engine e, string keys, nint window = 1, string app = "notepad.exe")
    {
        Match? m = null;
        foreach (char c in keys) m = e.Typed(c.ToString(), window, app);
        return m;
    }

    [Fact]
    public void TypedAbbreviationCompletesAndIsTakenBack()
    {
        var db = Seeded.NewDb();
        db.SaveSnippet(new Snippet { GroupId = db.Groups()[0].Id, Abbr = "zq1", Content = "now", Trigger = Trigger.Immediate });
        var engine = new Engine(db);

        var m = Type(engine, "so ;ty ")!;
        Assert.Equal(";ty", m.Snippet.Abbr);
        // A delimiter match takes back 3, the length of ";ty".
        Assert.Equal(3, Engine.TakeBack(m));
        Assert.Equal("thank you", Seeded.Plain(engine.Render(m.Snippet, m.Case, null)));

        m = Type(engine, ";Ty.")!;
        Assert.Equal('.', m.Delimiter);
        Assert.Equal("Thank you", Seeded.Plain(engine.Render(m.Snippet, m.Case, null)));

        m = Type(engine, "zq1")!;
        Assert.Equal('\0', m.Delimiter);
        // With an immediate trigger the take-back is one less than the abbreviation's length: 2
        // for "zq1".
        Assert.Equal(2, Engine.TakeBack(m));

        // Lookup finds a snippet by its expanded text or by its abbreviation, in any case.
        Assert.Equal(";ty", engine.Lookup("THANK YOU")!.Abbr);
        Assert.Equal(";ty", engine.Lookup(";TY")!.Abbr);
    }

    [Fact]
    public void BackspaceWindowChangeExcludedAppsAndPauseShapeWhatIsKept()
    {
        var engine = new Engine(Seeded.NewDb());
        Type(engine, ";tx");
        // Back drops the "x", so ";t" plus "y " still completes ";ty".
        engine.Back();
        Assert.NotNull(Type(engine, "y "));

        Type(engine, ";t", window: 1);
        // Moving to another window forgets what was typed in the first.
        Assert.Null(Type(engine, "y ", window: 2));

        Assert.Null(Type(engine, ";ty ", app: "keepass.exe"));

        engine.Paused = true;
        Assert.Null(Type(engine, ";ty "));
        engine.Paused = false;
        Assert.NotNull(Type(engine, ";ty "));

        // A word typed after a long run of letters is still inside that word.
        Assert.Null(Type(engine, new string('a', 60) + "teh "));
        Assert.NotNull(Type(engine, "teh "));
    }

    [Fact]
    public void LongOrMultiLineTextIsPastedAndSavedKeystrokesAreCounted()
    {
        var db = Seeded.NewDb();
        var engine = new Engine(db);
        Assert.False(engine.Pastes("thank you"));
        Assert.True(engine.Pastes("a\nb"));
        Assert.True(engine.Pastes("a\tb"));
        // Tabs and newlines always go by paste, and so does text longer than the limit that
        // TypeMaxChars sets.
        Assert.True(engine.Pastes(new string('x', 201)));

        var s = db.LoadSettings();
        s.TypeMaxChars = 5;
        db.SaveSettings(s);
        engine.Reload();
        Assert.True(engine.Pastes("thank you"));

        var m = Type(engine, ";addr ")!;
        var r = engine.Render(m.Snippet, m.Case, null);
        // Saved keystrokes are the expansion's 47 less the 5 typed for ";addr"; with no match
        // nothing is taken off.
        Assert.Equal(47 - 5, Engine.Saved(r, m));
        Assert.Equal(47, Engine.Saved(r, null));
    }

    [Fact]
    public void InputHasTheSizeSendInputChecks() =>
        Assert.Equal(IntPtr.Size == 8 ? 40 : 28, Marshal.SizeOf<Native.INPUT>());
}
