/*
 * Plain data: a HookGroup pairs an event, matcher, source and root with its HookCommand entries,
 * each holding type, command and timeout.
 */
using System;
using System.Collections.Generic;

internal sealed class HookCommand {
    public string Type;
    public string Command;
    public int Timeout;
}

internal sealed class HookGroup {
    public string Event;
    public string Matcher;
    public string Source;
    public string Root;
    public readonly List<HookCommand> Hooks = new List<HookCommand>();
}
