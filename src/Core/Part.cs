namespace Shorthand.Core;

/// <summary>A parsed expansion script. Text is literal.</summary>
public abstract record Part;
/// <summary>
/// Literal text inside a parsed expansion script.
/// </summary>
public sealed record Lit(string Text) : Part;
