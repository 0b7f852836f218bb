/*
 * Turns the playtest "players" setting into a toolbar choice index (0..11) and describes that
 * choice. ParsePlayers reads a JSON token and returns an index, or null when the token is absent.
 * Describe maps an index to a Choice with its label, team mode, player count and per-player team
 * numbers. ToJson reports a Choice together with an AI-only flag.
 */
using System;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The playtest player choices in toolbar order and the player count and team composition
    /// each of them stands for.
    /// </summary>
    public static class PlaytestOptions
    {
        public static readonly string[] Labels =
        {
            "2 Players", "3 Players", "4 Players", "5 Players", "6 Players", "7 Players", "8 Players",
            "2v2 Teams", "2v2v2 Teams", "2v2v2v2 Teams", "3v3 Teams", "4v4 Teams"
        };

        /// <summary>
        /// Index 2 is the "4 Players" entry of Labels.
        /// </summary>
        public const int DefaultChoice = 2;

        private static readonly string[] TeamShort = { "2v2", "2v2v2", "2v2v2v2", "3v3", "4v4" };

        /// <summary>The player count and team composition for choice index 0..11 (the toolbar order).</summary>
        public static Choice Describe(int index)
        {
            if (index < 0 || index >= Labels.Length)
                throw new ArgumentOutOfRangeException(nameof(index));
            var c = new Choice { Index = index, Label = Labels[index] };
            // Indices 0..6 are free-for-all counts, so the player count is index + 2 (index 4
            // gives "6 Players") and TeamComposition stays null.
            if (index <= 6)
            {
                c.TeamMode = 0;
                c.NumTestPlayers = index + 2;
            }
            else
            {
                c.TeamMode = 1;
                // TeamComposition gives each test player a team number. For index 10 ("3v3 Teams")
                // that is six players on teams 0,0,0,1,1,1. After the range check, default can
                // only be index 11 ("4v4").
                switch (index)
                {
                    case 7:  c.NumTestPlayers = 4; c.TeamComposition = new[] { 0, 0, 1, 1 }; break;
                    case 8:  c.NumTestPlayers = 6; c.TeamComposition = new[] { 0, 0, 1, 1, 2, 2 }; break;
                    case 9:  c.NumTestPlayers = 8; c.TeamComposition = new[] { 0, 0, 1, 1, 2, 2, 3, 3 }; break;
                    case 10: c.NumTestPlayers = 6; c.TeamComposition = new[] { 0, 0, 0, 1, 1, 1 }; break;
                    default: c.NumTestPlayers = 8; c.TeamComposition = new[] { 0, 0, 0, 0, 1, 1, 1, 1 }; break;
                }
            }
            return c;
        }

        /// <summary>
        /// Parses a "players" value: null when absent/null (= use default), otherwise an index 0..11.
        /// Accepts an int 2-8, the toolbar label ("7 Players") or a short form ("2v2", "3v3", "7").
        /// Throws RpcException InvalidParams otherwise.
        /// </summary>
        public static int? ParsePlayers(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null)
                return null;
            string s;
            // A float counts as a whole number only when it is within 1e-9 of its rounded value.
            // So 5.0 gives index 3, while 5.5 fails the string check below and throws.
            if (t.Type == JTokenType.Integer ||
                (t.Type == JTokenType.Float && Math.Abs((double)t - Math.Round((double)t)) < 1e-9))
            {
                double d = (double)t;
                if (d >= 2 && d <= 8)
                    return (int)d - 2;
                throw Invalid(t.ToString());
            }
            if (t.Type != JTokenType.String)
                throw Invalid(t.ToString());
            s = ((string)t).Trim();
            // Matching runs in order: the full toolbar label, then the short team forms (short
            // form i becomes index 7 + i), then a single digit '2'..'8' mapped like an integer
            // ("7" gives 5).
            for (int i = 0; i < Labels.Length; i++)
                if (string.Equals(s, Labels[i], StringComparison.OrdinalIgnoreCase))
                    return i;
            for (int i = 0; i < TeamShort.Length; i++)
                if (string.Equals(s, TeamShort[i], StringComparison.OrdinalIgnoreCase))
                    return 7 + i;
            if (s.Length == 1 && s[0] >= '2' && s[0] <= '8')
                return s[0] - '2';
            throw Invalid("\"" + BatchRules.Truncate(s, 40) + "\"");
        }

        private static RpcException Invalid(string got)
        {
            return RpcException.InvalidParams("'players' must be 2-8" +
                " or one of the toolbar's choices: " + string.Join(", ", Labels) +
                " (also \"2v2\", \"2v2v2\", \"2v2v2v2\", \"3v3\", \"4v4\"); got " + got);
        }

        public static JObject ToJson(Choice c, bool aiOnly)
        {
            // "teams" is a JSON null for the plain player-count choices.
            return new JObject
            {
                ["players"] = c.Label,
                ["playerCount"] = c.NumTestPlayers,
                ["teams"] = c.TeamComposition != null
                    ? (JToken)new JArray(c.TeamComposition) : JValue.CreateNull(),
                ["aiOnly"] = aiOnly
            };
        }

        public sealed class Choice
        {
            public int Index;
            public string Label;
            public int TeamMode;
            public int NumTestPlayers;
            public int[] TeamComposition;
        }
    }
}
