// Stand-in for the game's in-game console (Assembly-CSharp): it keeps every Unity log message with its
// type and stack trace in parallel static lists. Internal, so it does not hide System.Console from the
// code that references the game; the plug-in finds it by name.
using System.Collections.Generic;
using UnityEngine;

internal partial class Console : MonoBehaviour
{
    public static List<string> entriesClean = new List<string>();
    public static List<LogType> entryTypes = new List<LogType>();
    public static List<string> stackTraces = new List<string>();

    private static bool s_attached;

    /// <summary>Starts collecting the log (once per process).</summary>
    public static void Attach()
    {
        if (s_attached) return;
        s_attached = true;
        Application.logMessageReceivedThreaded += Add;
    }

    private static void Add(string condition, string stackTrace, LogType type)
    {
        lock (entriesClean)
        {
            entriesClean.Add(condition);
            entryTypes.Add(type);
            stackTraces.Add(stackTrace);
        }
    }
}
