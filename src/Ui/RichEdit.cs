/*
 * Converts between a WPF FlowDocument and RichDoc, a flat list of blocks, each a paragraph, bullet
 * item or numbered item holding styled runs. Read walks the block tree recursively and passes a
 * Reader and a Cursor by ref, so every nested call appends to the same RichDoc and the same
 * current block. Write rebuilds the FlowDocument from scratch and groups adjacent list items into
 * List elements. Show renders a RichDoc as static TextBlocks, and NewBox creates the editor, whose
 * pastes are reduced to plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Shorthand.Core;
using Block = Shorthand.Core.Block;
using Run = System.Windows.Documents.Run;

namespace Shorthand.Ui;

/// <summary>Reads and writes a RichTextBox as Shorthand's simple RichDoc (paragraphs, lists,
/// bold, italic, underline and links).</summary>
public static class RichEdit
{
    /// <summary>
    /// Every top-level paragraph starts as BlockKind.Para; only paragraphs found inside a List get
    /// Bullet or Number. Block types other than Paragraph, List and Section are skipped, so their
    /// text is not read.
    /// </summary>
    public static RichDoc Read(FlowDocument doc)
    {
        var reader = new Reader { result = new RichDoc() };
        Append(doc.Blocks, BlockKind.Para, ref reader);
        return reader.result;
    }

    /// <summary>
    /// Replaces the whole document content. A Para block resets the current list, and consecutive
    /// list blocks with the same marker share one List; e.g. Bullet, Bullet, Number, Para, Bullet
    /// gives a two-item disc list, a one-item decimal list, a paragraph and a new one-item disc
    /// list.
    /// </summary>
    public static void Write(FlowDocument doc, RichDoc content)
    {
        doc.Blocks.Clear();
        List? list = null;
        foreach (var b in content.Blocks)
        {
            var p = new Paragraph { Margin = new Thickness(0) };
            foreach (var r in b.Runs) p.Inlines.Add(Make(r));
            if (b.Kind == BlockKind.Para) { list = null; doc.Blocks.Add(p); continue; }

            var marker = b.Kind == BlockKind.Number ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc;
            if (list is null || list.MarkerStyle != marker)
            {
                list = new List { MarkerStyle = marker, Margin = new Thickness(0), Padding = new Thickness(22, 0, 0, 0) };
                doc.Blocks.Add(list);
            }
            list.ListItems.Add(new ListItem(p));
        }
        // An empty RichDoc still produces one empty paragraph, so the document is never left
        // without a block.
        if (doc.Blocks.Count == 0) doc.Blocks.Add(new Paragraph { Margin = new Thickness(0) });
    }

    /// <summary>Builds a read-only view of a snippet, for showing it in a list.</summary>
    public static StackPanel Show(RichDoc content, double size = 13)
    {
        var stack = new StackPanel();
        var number = 0;
        foreach (var b in content.Blocks)
        {
            // The counter restarts at 0 whenever a non-numbered block appears, so Number, Number,
            // Bullet, Number shows as 1., 2., •, 1.
            number = b.Kind == BlockKind.Number ? number + 1 : 0;
            // MinHeight keeps a block with no runs one line tall; at the default size 13 that is
            // 17.55.
            var line = new TextBlock { FontSize = size, Foreground = Kit.Fg, TextWrapping = TextWrapping.Wrap, MinHeight = size * 1.35 };
            if (b.Kind != BlockKind.Para)
            {
                line.Margin = new Thickness(8, 0, 0, 0);
                line.Inlines.Add(new Run(b.Kind == BlockKind.Bullet ? "•  " : $"{number}.  ") { Foreground = Kit.Dim });
            }
            foreach (var r in b.Runs)
            {
                var run = new Run(r.Text);
                if (r.Bold) run.FontWeight = FontWeights.Bold;
                if (r.Italic) run.FontStyle = FontStyles.Italic;
                // Linked runs are always underlined here, and the link target is visible only as
                // the tooltip.
                if (r.Underline || r.Link != null) run.TextDecorations = TextDecorations.Underline;
                if (r.Link != null) { run.Foreground = Kit.Accent; run.ToolTip = r.Link; }
                line.Inlines.Add(run);
            }
            stack.Children.Add(line);
        }
        return stack;
    }

    public static RichTextBox NewBox()
    {
        var box = new RichTextBox { AcceptsTab = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Segoe UI") };
        // With IsDocumentEnabled false, hyperlinks inside the box are not interactive elements
        // while editing.
        box.IsDocumentEnabled = false;
        box.Document.PagePadding = new Thickness(2, 0, 2, 0);
        box.Document.Blocks.Clear();
        box.Document.Blocks.Add(new Paragraph { Margin = new Thickness(0) });

        // The implicit Paragraph style gives zero margin to paragraphs the user creates by
        // pressing Enter, matching the ones Write adds.
        var style = new Style(typeof(Paragraph));
        style.Setters.Add(new Setter(Paragraph.MarginProperty, new Thickness(0)));
        box.Resources.Add(typeof(Paragraph), style);

        DataObject.AddPastingHandler(box, (_, e) =>
        {
            // Pastes are converted to plain Unicode text; data with no text form, such as only an
            // image, is refused.
            if (e.DataObject.GetDataPresent(DataFormats.UnicodeText)) e.FormatToApply = DataFormats.UnicodeText;
            else e.CancelCommand();
        });
        return box;
    }

    private static Inline Make(Core.Run r)
    {
        var visual = new System.Windows.Documents.Run(r.Text);
        if (r.Bold) visual.FontWeight = FontWeights.Bold;
        if (r.Italic) visual.FontStyle = FontStyles.Italic;
        // Underline is set only on unlinked runs; a linked run is wrapped in a Hyperlink instead.
        // If the link string does not parse as a URI, NavigateUri stays unset, and Read later
        // finds no target on that Hyperlink.
        if (r.Underline && r.Link is null) visual.TextDecorations = TextDecorations.Underline;
        if (r.Link is null) return visual;

        var link = new Hyperlink(visual);
        if (Uri.TryCreate(r.Link, UriKind.RelativeOrAbsolute, out var uri)) link.NavigateUri = uri;
        return link;
    }

    /// <summary>
    /// Both are structs passed by ref. A new block set by a LineBreak deep inside a Span is
    /// therefore still the current block when the caller moves on to the next inline.
    /// </summary>
    private struct Reader { public RichDoc result; }
    private struct Cursor { public Block block; public BlockKind kind; }

    /// <summary>
    /// Each Paragraph becomes a new block of the given kind and starts with no link.
    /// </summary>
    private static void Start(Paragraph p, BlockKind kind, ref Reader r)
    {
        var c = new Cursor { kind = kind };
        c.block = new Block { Kind = c.kind };
        r.result.Blocks.Add(c.block);
        Append(p.Inlines, null, ref r, ref c);
    }

    private static void Append(InlineCollection inlines, string? link, ref Reader r, ref Cursor c)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                // Empty runs are skipped. A weight of 600 or more, which includes SemiBold, counts
                // as bold, and any non-normal style, such as oblique, counts as italic. Underline
                // is not recorded inside a link, so a linked run keeps only its Link.
                case System.Windows.Documents.Run text when text.Text.Length > 0:
                    var run = new Core.Run
                    {
                        Text = text.Text,
                        Bold = text.FontWeight.ToOpenTypeWeight() >= 600,
                        Italic = text.FontStyle != FontStyles.Normal,
                        Underline = link is null && text.TextDecorations.Any(d => d.Location == TextDecorationLocation.Underline),
                        Link = link,
                    };
                    // merge with the one before if it looks the same
                    if (c.block.Runs.Count > 0 && c.block.Runs[^1].SameStyle(run)) c.block.Runs[^1].Text += run.Text;
                    else c.block.Runs.Add(run);
                    break;
                // This case must stay above the Span case, because Hyperlink is itself a Span. A
                // Hyperlink without a NavigateUri keeps the outer link, if there is one.
                case System.Windows.Documents.Hyperlink h:
                    Append(h.Inlines, h.NavigateUri?.OriginalString ?? link, ref r, ref c);
                    break;
                // Bold, Italic and Underline elements are Spans and are handled here; their inner
                // inlines are read with the same link.
                case Span s:
                    Append(s.Inlines, link, ref r, ref c);
                    break;
                case LineBreak:
                    // A line break splits the paragraph into a further block of the same kind, so
                    // a Shift+Enter inside a list item comes back from Write as a separate item.
                    c.block = new Block { Kind = c.kind };
                    r.result.Blocks.Add(c.block);
                    break;
            }
        }
    }

    private static void Append(IEnumerable<System.Windows.Documents.Block> blocks, BlockKind kind, ref Reader r)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph p:
                    Start(p, kind, ref r);
                    break;
                case List list:
                    // Decimal, Roman and Latin markers count as numbered; every other marker,
                    // including None and Box, becomes a bullet. A nested list takes its kind from
                    // its own marker, not from the outer list.
                    var sub = list.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerRoman or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperRoman or TextMarkerStyle.UpperLatin
                        ? BlockKind.Number : BlockKind.Bullet;
                    foreach (var item in list.ListItems) Append(item.Blocks, sub, ref r);
                    break;
                // A Section adds no kind of its own: its blocks keep the kind of the surrounding
                // context.
                case Section s:
                    Append(s.Blocks, kind, ref r);
                    break;
            }
        }
    }
}
