using System;
using System.Collections.Generic;

namespace Shorthand.Core;

/// <summary>
/// What a snippet is being expanded with.
/// </summary>
public sealed class RenderContext
{
    public bool Preview { get; init; }
    /// <summary>
    /// The default is read when the context is built, so every date token in one expansion shares
    /// the same instant.
    /// </summary>
    public DateTime Now { get; init; } = DateTime.Now;

    /// <summary>
    /// Called only on demand; the default stands in for an empty clipboard.
    /// </summary>
    public Func<string> Clipboard { get; init; } = () => "";

    /// <summary>Resolves a snippet by name. Returns null for an unknown name.</summary>
    public Func<string, Snippet?> Lookup { get; init; } = _ => null;

    /// <summary>Remembered field values keyed by field name.</summary>
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
}
