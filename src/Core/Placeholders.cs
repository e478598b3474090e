namespace Shorthand.Core
{
    /// <summary>
    /// A date placeholder: the expression, its format, whether a time is
    /// included, and the original placeholder text.
    /// </summary>
    public sealed record DatePart(string Expr, string? Format, bool Time, string Raw) : Part;

    /// <summary>
    /// Inserts the clipboard content at this position.
    /// </summary>
    public sealed record ClipPart() : Part;

    /// <summary>
    /// Marks where the caret should land after typing.
    /// </summary>
    public sealed record CursorPart() : Part;

    /// <summary>
    /// A reference to another template by short name.
    /// Raw holds the original placeholder text.
    /// </summary>
    public sealed record NestedPart(string Ref, string Raw) : Part;

    /// <summary>A synthetic keystroke with its virtual-key code and repeat count.</summary>
    public sealed record KeyPart(string Name, ushort Vk, int Count) : Part;

    /// <summary>Start of an optional block, with its label.</summary>
    public sealed record OptStart(string Label) : Part;

    /// <summary>
    /// End of an optional block.
    /// </summary>
    public sealed record OptEnd() : Part;


    /// <summary>A pause of the given number of milliseconds.</summary>
    public sealed record WaitPart(int Ms) : Part;

    /// <summary>
    /// A field placeholder carrying its field descriptor.
    /// </summary>
    public sealed record FieldPart(Field Field) : Part;

    /// <summary>A field descriptor.</summary>
    public sealed record Field(
        string     Name,
        FieldKind  Kind,
        string     Default,
        string[]   Options)
    {
        /// <summary>Case-insensitive key for dictionary lookups. Optional fields are prefixed with ?.</summary>
        public string Key => (Kind == FieldKind.Optional ? "?" : "") + Name.ToLowerInvariant();
    }
}
