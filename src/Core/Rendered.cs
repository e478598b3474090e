using System.Collections.Generic;
using System.Linq;

namespace Shorthand.Core;

/// <summary>The segments a template renders to.</summary>
public abstract record Segment;
public sealed record TextSeg(string Text) : Segment;
public sealed record RichSeg(RichDoc Doc) : Segment;
public sealed record KeySeg(ushort Vk, int Count) : Segment;

/// <summary>
/// `{wait: N}` — N milliseconds to pause before the next segment.
/// </summary>
public sealed record WaitSeg(int Ms) : Segment;

/// <summary>
/// The engine's answer to a snippet. Keystrokes and CaretLength both count over the same segments.
/// </summary>
public sealed class Rendered
{
    /// <summary>
    /// Waits count zero, and rich text counts the code points of its plain-text form.
    /// </summary>
    public int Keystrokes => Segments.Sum(s => s switch { TextSeg t =>Text.CodePoints(t.Text), RichSeg r =>Text.CodePoints(r.Doc.ToPlain()), KeySeg k =>k.Count, _ =>0 });
    /// <summary>
    /// Keys and waits add nothing here, unlike in Keystrokes, so a {tab} changes the keystroke
    /// count but not this one.
    /// </summary>
    public int CaretLength => Segments.Sum(s => s switch { TextSeg t =>Text.CodePoints(t.Text), RichSeg r =>r.Doc.CaretLength(), _ =>0 });
    public List<Segment> Segments { get; } = [];
    public int CursorBack { get; set; } = -1;
    public List<string> Problems { get; } = [];

    /// <summary>
    /// True when any segment is a key or a wait.
    /// </summary>
    public bool HasKeys => Segments.Any(s => s is KeySeg or WaitSeg);

    public bool IsEmpty => Segments.Count == 0;
}
