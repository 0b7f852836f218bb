/*
 * Registers the get_log tool, which returns entries from the plugin's LogRingBuffer together with
 * its nextId, dropped count and session id. When includeEditor is set, it also returns the editor
 * console's entries. The ring is queried on the calling thread, while the console is read by
 * reflection through ctx.OnMainThread. LevelName maps a Unity LogType to the level strings used in
 * both kinds of entry.
 */
using System;
using System.Collections;
using System.Globalization;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using UnityEngine;

namespace PummelPartyMcp.Tools
{
    /// <summary>
    /// Log retrieval: the plugin's own ring and, opt-in, the editor's clean
    /// console ring.
    /// </summary>
    internal static class LogTools
    {
        public static void Register(ToolRegistry registry, LogRingBuffer ring, PluginRuntimeInfo info)
        {
            registry.Register(ToolDefinition.Read("get_log", ctx =>
            {
                // The requested count cannot exceed the ring's capacity.
                int max = ctx.GetInt("max", 200, 1, ring.Capacity);
                long? sinceId = ctx.GetLong("sinceId", 0L, long.MaxValue);
                bool includeEditor = ctx.GetBool("includeEditor", false);
                LogQueryResult result = ring.Query(max, sinceId);
                var entries = new JArray();
                foreach (LogEntry e in result.Entries)
                {
                    var entry = new JObject
                    {
                        ["id"] = e.Id,
                        ["time"] = e.TimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                        ["level"] = e.Level,
                        ["message"] = e.Message,
                        ["source"] = "unity"
                    };
                    if (e.Stack != null) entry["stack"] = e.Stack;
                    entries.Add(entry);
                }
                var obj = new JObject
                {
                    ["entries"] = entries,
                    ["nextId"] = result.NextId,
                    ["dropped"] = result.Dropped,
                    ["sessionId"] = info.SessionId
                };
                if (includeEditor)
                    obj["editorEntries"] = ctx.OnMainThread(ReadEditorConsole);
                return obj;
            }));
        }

        public static string LevelName(LogType type)
        {
            switch (type)
            {
                case LogType.Error: return "error";
                case LogType.Assert: return "assert";
                case LogType.Warning: return "warning";
                case LogType.Exception: return "exception";
                // LogType.Log and any unlisted value map to "info".
                default: return "info";
            }
        }

        private static JArray ReadEditorConsole()
        {
            // The console type is found by name at run time. If it is absent, the call fails with
            // an internal error instead of returning an empty list.
            Type consoleType = GameReflection.FindGameType("Console");
            if (consoleType == null)
                throw RpcException.Internal(GameReflection.MissingMessage(null, "Console"));
            // The three static lists are used as parallel lists indexed by entry. If the message
            // list is missing, the result is an empty array.
            var messages = GameReflection.GetStaticField(consoleType, "entriesClean") as IList;
            var types = GameReflection.GetStaticField(consoleType, "entryTypes") as IList;
            var stacks = GameReflection.GetStaticField(consoleType, "stackTraces") as IList;
            var arr = new JArray();
            if (messages == null) return arr;
            for (int i = 0; i < messages.Count; i++)
            {
                // When the types list is missing or shorter than the message list, or an element
                // is not a LogType, the entry defaults to Log and is reported as "info".
                LogType type = types != null && i < types.Count && types[i] is LogType
                    ? (LogType)types[i] : LogType.Log;
                var entry = new JObject
                {
                    ["index"] = i,
                    ["level"] = LevelName(type),
                    ["message"] = messages[i] as string,
                    ["source"] = "editor"
                };
                string stack = stacks != null && i < stacks.Count ? stacks[i] as string : null;
                // A stack is attached only for error, assert and exception entries, and is cut to
                // the ring buffer's MaxStackLength characters.
                if (!string.IsNullOrEmpty(stack) && type != LogType.Log && type != LogType.Warning)
                    entry["stack"] = stack.Length > LogRingBuffer.MaxStackLength ? stack.Substring(0, LogRingBuffer.MaxStackLength) : stack;
                arr.Add(entry);
            }
            return arr;
        }
    }
}
