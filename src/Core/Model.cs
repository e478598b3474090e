namespace Shorthand.Core;

public enum Scope { Everywhere, OnlyThese, AllExcept }
public enum Trigger { Immediate, Delimiter }
/// <summary>
/// Optional is the kind Fields gives each include-or-not section question.
/// </summary>
public enum FieldKind { Text, Lines, Choice, Optional }
public enum CaseStyle { AsWritten, Capitalised, Upper }
public enum BlockKind { Para, Bullet, Number }
