// One question posed to the user before a snippet expands: the snippet's name,
// the fields to fill in, and the window that had focus.

namespace Shorthand.Core;

/// <summary>
/// Target is the window handle to return focus to once the form has been answered, so the text goes
/// where the user was typing.
/// </summary>
public sealed record FormRequest(string SnippetName, IReadOnlyList<Field> Fields, nint Target);
