namespace Shorthand.Core;

/// <summary>A warning about an abbreviation.</summary>
public sealed record AbbrWarning(string Text, bool Serious);
