/*
 * Builds the JSON reply for a playtest event query. Result pages the feed, converts each event
 * with Entry, and places the nextId cursor and drop flag next to the feed's collecting state,
 * playtest counter, suppressed-logic count and the caller's session ID.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    public sealed class MinigameStateIds
    {
        public int Playing;
        public int FinishedA;
        public int FinishedB;
    }

    public static class PlaytestEventJson
    {
        public static JObject Result(PlaytestFeed feed, int max, long? sinceId, bool logicEvents, string sessionId)
        {
            var queried = feed.Query(max, sinceId);
            var entries = new JArray();
            foreach (var e in queried.Entries)
            {
                entries.Add(Entry(e));
            }
            return new JObject
            {
                ["entries"] = entries,
                ["nextId"] = queried.NextId,
                ["dropped"] = queried.Dropped,
                ["running"] = feed.Collecting,
                ["playtest"] = feed.PlaytestSeq,
                ["logicEvents"] = logicEvents,
                ["suppressedLogicEvents"] = feed.LogicSuppressed,
                ["sessionId"] = sessionId
            };
        }

        public static JObject Entry(PlaytestEvent e)
        {
            var json = new JObject
            {
                ["id"] = e.Id,
                ["time"] = e.TimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                ["playSeconds"] = e.PlaySeconds,
                ["type"] = e.Type
            };
            // The name is written only together with a non-negative player index.
            if (e.Player >= 0)
            {
                json["player"] = e.Player;
                if (e.PlayerName != null)
                {
                    json["name"] = e.PlayerName;
                }
            }
            if (e.Data != null)
            {
                // Data properties are merged at the top level, so a property named like an
                // existing field, such as type, replaces it; DeepClone keeps the reply from
                // sharing tokens with the stored event.
                foreach (var p in e.Data.Properties())
                {
                    json[p.Name] = p.Value.DeepClone();
                }
            }
            return json;
        }
    }
}
