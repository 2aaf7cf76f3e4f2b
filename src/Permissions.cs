/// <summary>
/// Four plain enumerations whose members carry no explicit numeric values.
/// </summary>
internal enum Answer { Allow, Always, Forever, Deny }

internal enum Verdict { Allow, AskWeb, AskLocal, Deny }

internal enum ToolClass { Read, Edit, Execute }

internal enum LocalCap { Follow, ConfirmHere, ReadOnly, Paused }
