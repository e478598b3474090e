using System.Text;

namespace Shorthand.Core;

/// <summary>
/// Turns a snippet and a set of field values into what should be typed. Pure:
/// the clipboard and the clock are passed in, so this is testable and the
/// preview doesn't disturb the real clipboard.
/// </summary>
public static class Renderer
{
	private const int MaxDepth = 5;

	/// <summary>
	/// A rich snippet's content, flattened into the pieces of text it contains,
	/// each with the formatting it carries. A plain snippet is one piece. This
	/// boundary falls in one place only, which is why bullets and character
	/// formatting cannot disagree about how a piece of text is split.
	/// </summary>
	private static IEnumerable<(Run Style, string Text, BlockKind Kind, bool StartsBlock)>
		Pieces(Snippet s)
	{
		if(!s.Rich)
		{
			// Line endings are normalised to a single newline.
			yield return (new(), s.Content.Replace("\r\n", "\n"), BlockKind.Para, false);
			yield break;
		}
		var doc = RichDoc.Parse(s.Content);
		for(int b = 0; b < doc.Blocks.Count; b++)
		{
			var block = doc.Blocks[b];
			// An empty block still yields a piece, so its paragraph is started and kept.
			if(block.Runs.Count == 0)
				yield return (new(), "", block.Kind, true);
			for(int r = 0; r < block.Runs.Count; r++)
				yield return (block.Runs[r], block.Runs[r].Text, block.Kind, r == 0);
		}
	}

	/// <summary>
	/// Literal snippets are never parsed, so their markers are typed as plain text.
	/// </summary>
	private static List<Part> PartsOf(Snippet s, string text) =>
		s.Literal ? new List<Part> { new Lit(text) } : Template.Parse(text);

	/// <summary>
	/// Every field a snippet needs, in the order they appear, including those
	/// reached through nested references. Optional sections count as fields
	/// too: someone has to be asked whether to include one.
	/// </summary>
	public static List<Field> Fields(Snippet s, Func<string, Snippet?> lookup)
	{
		var found = new List<Field>();
		var seen = new HashSet<string>();
		void Walk(Snippet snippet, int depth, HashSet<long> chain)
		{
			foreach(var (_, text, _, _) in Pieces(snippet))
				foreach(var part in PartsOf(snippet, text))
				{
					// Fields are matched by key, so a field used in several places or snippets is
					// asked for once, where it first appears.
					if(part is FieldPart f && seen.Add(f.Field.Key))
						found.Add(f.Field);
					else if(part is OptStart o)
					{
						var yes = new Field(o.Label, FieldKind.Optional, "1", Array.Empty<string>());
						if(seen.Add(yes.Key)) found.Add(yes);
					}
					else if(part is NestedPart n && depth < MaxDepth)
					{
						var other = lookup(n.Ref);
						if(other is not null && chain.Add(other.Id))
						{
							Walk(other, depth + 1, chain);
							chain.Remove(other.Id);
						}
					}
				}
		}
		// The root is placed in the chain first so that a snippet referring to itself is never
		// expanded.
		Walk(s, 0, new() { s.Id });
		return found;
	}

	public static Rendered Render(Snippet s, RenderContext ctx,
		CaseStyle style = CaseStyle.AsWritten)
	{
		var b = new Builder(s.Rich, ctx.Preview);
		string? clipboard = null;
		var open = new Stack<bool>();   // which optional sections are currently shown

		void Walk(Snippet snippet, Run? inherit, int depth, HashSet<long> chain)
		{
			bool bodyLevel = inherit is null;
			// Whether the caller opened the block in progress, and whether an optional section in
			// it was hidden.
			bool opened = false, hid = false;
			foreach(var (style, text, kind, start) in Pieces(snippet))
			{
				var ownStyle = inherit ?? style;
				// Only the caller's own blocks count as document structure.
				if(bodyLevel && snippet.Rich && start)
				{
					// A block the caller opened, framing nothing at all once it is finished. One
					// whose optional sections ended up showing nothing would otherwise type as an
					// empty bullet.
					if(opened && hid) b.DropEmptyBlock();
					opened = !open.Contains(false);
					hid = false;
					if(opened) b.StartBlock(kind);
				}
				foreach(var part in PartsOf(snippet, text))
				{
					switch(part)
					{
						case OptStart o:
							// A section with no stored answer is shown, and an empty answer hides
							// it. The preview shows every section so that nothing in it is hidden.
							open.Push(ctx.Preview ||
								(ctx.Values.TryGetValue("?" + o.Label.ToLowerInvariant(), out var v)
									? v.Length > 0 : true));
							hid |= !open.Peek();
							break;
						case OptEnd:
							// An end with no matching start is ignored rather than throwing.
							if(open.Count > 0) open.Pop();
							break;
						case Lit l:
							// Hidden sections can nest, so one hidden section anywhere in the
							// stack hides everything inside it.
							if(!open.Contains(false)) b.Add(ownStyle, l.Text);
							break;
						case DatePart d:
							if(open.Contains(false)) break;
							// A date that will not parse or format is typed exactly as written and
							// reported as a problem, so the mistake stays visible.
							if(DateMath.TryParse(d.Expr, ctx.Now, out var when))
							{
								var formatted = DateMath.Format(when,
									d.Format ?? (d.Time ? "t" : "d"));
								if(formatted is not null) { b.Add(ownStyle, formatted); break; }
							}
							b.Out.Problems.Add(d.Raw);
							b.Add(ownStyle, d.Raw);
							break;
						case ClipPart:
							if(open.Contains(false)) break;
							// The clipboard is read at most once for each render, and only if a
							// clipboard reference is reached. Every reference then types the same
							// value.
							b.Add(ownStyle, ctx.Preview
								? "[clipboard]"
								: (clipboard ??= ctx.Clipboard()));
							break;
						case CursorPart:
							if(!open.Contains(false)) b.Cursor(ownStyle);
							break;
						case KeyPart k:
							if(!open.Contains(false)) b.Key(ownStyle, k);
							break;
						case WaitPart w:
							if(!open.Contains(false)) b.Wait(w.Ms);
							break;
						case FieldPart f:
							if(open.Contains(false)) break;
							// A field without a default stands out in a preview, so
							// it shows the thing to fill in rather than hiding it.
							b.Add(ownStyle, ctx.Preview
								? (f.Field.Default.Length > 0 ? f.Field.Default : "‹" + f.Field.Name + "›")
								: ctx.Values.TryGetValue(f.Field.Key, out var value)
									? value : f.Field.Default);
							break;
						case NestedPart n:
							if(open.Contains(false)) break;
							if(depth < MaxDepth)
							{
								var other = ctx.Lookup(n.Ref);
								// The chain holds only the snippets on the current path, so a
								// snippet may appear twice side by side but cannot include itself.
								// Depth stops nesting after MaxDepth levels.
								if(other is not null && chain.Add(other.Id))
								{
									// Take the styling from where the other snippet
									// is being used. Its own colours only apply when
									// it's being produced directly.
									var inner = other;
									if(inner.Rich)
									{
										// The clone keeps the stored snippet unchanged while its
										// plain content is typed in the caller's style.
										inner = inner.Clone();
										inner.Rich = false;
										inner.Content = other.PlainContent;
									}
									Walk(inner, ownStyle, depth + 1, chain);
									chain.Remove(inner.Id);
									break;
								}
							}
							// A reference that is missing, circular or too deep is typed as
							// written and reported.
							b.Out.Problems.Add(n.Raw);
							b.Add(ownStyle, n.Raw);
							break;
					}
				}
			}
			if(opened && hid) b.DropEmptyBlock();
		}
		Walk(s, null, 0, new() { s.Id });

		var result = b.Finish();
		if(style != CaseStyle.AsWritten) ApplyCase(result, style);
		return result;
	}

	/// <summary>
	/// Applies the capitalisation to what a snippet will type, after everything
	/// else has been assembled. Done here rather than where the text is written
	/// because the capital letter belongs at the front of the output, which is
	/// only known once the optional sections have been decided.
	/// </summary>
	private static void ApplyCase(Rendered r, CaseStyle style)
	{
		bool done = false;
		string Case(string t)
		{
			if(style == CaseStyle.Upper)
				return t.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
			// Capitalised changes only the first text containing a letter, and that check carries
			// across every segment. Upper changes all of the text.
			if(done || !t.Any(char.IsLetter)) return t;
			done = true;
			return Text.UpperFirst(t);
		}
		for(int i = 0; i < r.Segments.Count; i++)
		{
			if(r.Segments[i] is TextSeg ts) { r.Segments[i] = new TextSeg(Case(ts.Text)); continue; }
			if(r.Segments[i] is RichSeg rs) rs.Doc.Transform(Case);
		}
	}

	/// <summary>The preview window shows the result as a formatted page, so it
	/// asks for a rich document back rather than flattening it to text.</summary>
	public static RichDoc Preview(Snippet s, Func<string, Snippet?> lookup, out List<string> problems)
	{
		var r = Render(s, new RenderContext { Preview = true, Lookup = lookup });
		problems = r.Problems;
		var doc = new RichDoc();
		foreach(var seg in r.Segments)
			if(seg is RichSeg rs) doc.Blocks.AddRange(rs.Doc.Blocks);
			else if(seg is TextSeg ts) doc.Blocks.AddRange(RichDoc.FromPlain(ts.Text).Blocks);
		return doc;
	}

	/// <summary>
	/// Builds the output the way rich text editors do: one text run per stretch
	/// of styling, kept inside a document until something that can't travel
	/// inline interrupts it. Keys and pauses interrupt it, which is why keys
	/// can't sit inside a styled run - the rest of what was being typed has to
	/// follow them rather than carry on inheriting the style.
	/// </summary>
	private sealed class Builder
	{
		public readonly Rendered Out = new();

		private readonly StringBuilder _text = new();     // plain output in progress
		private RichDoc _doc = new();                     // rich output in progress
		private bool _docOpen;

		public Builder(bool rich, bool preview)
		{
			_rich = rich;
			_preview = preview;
		}
		private readonly bool _rich;
		private readonly bool _preview;

		private int _cursorSegment = -1;     // where the caret wants to go
		private int _cursorOffset;           // ... and how far into that output, in characters

		private BlockKind _kind;

		public void StartBlock(BlockKind kind)
		{
			// A new block opens a new paragraph even when the one before it had
			// no text at all. This is what lets two bullets follow each other.
			_kind = kind;
			if(!_rich) return;
			_doc.Blocks.Add(new Block { Kind = kind });
			_docOpen = true;
		}

		/// <summary>
		/// Removes a block the caller opened and then left empty.
		///
		/// When an optional section ends up showing nothing, the block around it
		/// would type as an empty list item, so a block framing nothing is
		/// simply left out.
		/// </summary>
		public void DropEmptyBlock()
		{
			if(!_rich || _doc.Blocks.Count == 0) return;
			var last = _doc.Blocks[^1];
			if(last.Runs.Count == 0)
				_doc.Blocks.RemoveAt(_doc.Blocks.Count - 1);
		}

		public void Add(Run style, string text)
		{
			// Empty text never opens a document, so a section that renders nothing leaves no
			// segment.
			if(text.Length == 0) return;
			if(!_rich) { _text.Append(text); return; }

			// Text added before any StartBlock goes into a block of the most recent kind.
			if(_doc.Blocks.Count == 0) _doc.Blocks.Add(new Block { Kind = _kind });
			_doc.Append(style, text);
			_docOpen = true;
		}

		/// <summary>Length of the output so far, in characters, for placing the caret.</summary>
		private int OpenLength => _rich ? _doc.CaretLength() : Text.CodePoints(_text.ToString());

		private void Flush()
		{
			if(_rich)
			{
				// A document is only recorded if it ended up containing something.
				if(_docOpen && !_doc.IsEmpty) Out.Segments.Add(new RichSeg(_doc));
				_doc = new();
				_docOpen = false;
				return;
			}
			if(_text.Length > 0)
			{
				Out.Segments.Add(new TextSeg(_text.ToString()));
				_text.Clear();
			}
		}

		public void Key(Run style, KeyPart k)
		{
			if(_preview)
			{
				// In the preview a key is shown as a symbol or its name in
				// brackets rather than being sent.
				var glyph = k.Vk switch { 0x09 => "⇥", 0x0D => "⏎", _ => "[" + k.Name + "]" };
				// A count of zero shows nothing.
				Add(style, string.Concat(Enumerable.Repeat(glyph, k.Count)));
				return;
			}
			Flush();
			Out.Segments.Add(new KeySeg(k.Vk, k.Count));
		}

		public void Wait(int ms)
		{
			if(_preview) return;          // nothing to wait for in the preview window
			Flush();
			Out.Segments.Add(new WaitSeg(ms));
		}

		public void Cursor(Run style)
		{
			// In the preview every marker shows, which is the whole point of the
			// preview - look for the ones that came out in the wrong place.
			if(_preview) { Add(style, "▮"); return; }
			if(_cursorSegment >= 0) return;       // only the first one moves the caret

			_cursorSegment = Out.Segments.Count;
			// The caret is recorded as the index of the next segment to be flushed plus the length
			// already built within it.
			_cursorOffset = OpenLength;
		}

		public Rendered Finish()
		{
			Flush();
			if(_cursorSegment >= 0)
			{
				// The caret has to be in the window that has focus too, so once a
				// key has been sent the back-shift can't be counted as keystrokes.
				bool afterKey = Out.Segments.Skip(_cursorSegment).Any(s => s is KeySeg);
				// If a key comes after the caret, CursorBack is left unset.
				if(!afterKey)
				{
					int back = 0;
					for(int i = _cursorSegment; i < Out.Segments.Count; i++)
					{
						int n = Out.Segments[i] is TextSeg t ? Text.CodePoints(t.Text)
							: Out.Segments[i] is RichSeg r ? r.Doc.CaretLength() : 0;
						// For example, a caret placed after "Hel" in "Hello", followed by a wait
						// and then " there", gives back = 2 + 0 + 6 = 8.
						back += i == _cursorSegment ? Math.Max(0, n - _cursorOffset) : n;
					}
					Out.CursorBack = back;
				}
			}
			return Out;
		}
	}
}
