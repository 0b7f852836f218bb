using System;
using System.Collections.Generic;
using ModSystem.Logic;
using PummelPartyMcp.Core;

namespace PummelPartyMcp.Game;

/// <summary>One field write: the member under inspection and the action that assigns it.</summary>
internal sealed class ParamWrite
{
    public string Name;
    /// <summary>
    /// Runs only when ApplyAll is called, after the whole plan has been built.
    /// </summary>
    public Action Apply;
}

/// <summary>A whole request either applies atomically or not at all — every value validated and converted
/// before any field is written, so a half-applied action can never be observed.</summary>
internal sealed class ParamPlan
{
    public readonly List<ParamWrite> Writes = new();
    public readonly List<string> Clamped = new();
    /// <summary>The action's parameters after the plan (value entries only).</summary>
    public readonly Dictionary<string, object> Final = new(StringComparer.Ordinal);
    public bool IsEmpty => Writes.Count == 0;
    /// <summary>
    /// Writes run in the order they were added.
    /// </summary>
    public void ApplyAll() { foreach (var w in Writes) w.Apply(); }
}
