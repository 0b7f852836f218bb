/*
 * AssetEntry pairs an asset's identity fields with a JSON row. AssetListing filters a sequence of
 * entries by whitespace-separated name terms, by a "location" value read from each row, and by a
 * type or alias, then returns one sorted page with counts. Query checks limit, offset and location
 * first. It then applies search and location once, tallies types over that set, and only
 * afterwards applies the type filter, ordering and paging. The helper methods keep no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    public sealed class AssetEntry
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }       // asset type, e.g. "GameObject"
        public string[] TypeAliases { get; set; } // other names for the same type
        public JObject Row { get; set; }       // public-shape description
    }

    // Paging / filtering over the in-memory asset lists.
    public static class AssetListing
    {
        public const int DefaultLimit = 100;
        public const int MaxLimit = 500;

        // Null when there's nothing to filter by; otherwise the case-insensitive AND terms.
        public static string[] ParseSearch(string search)
        {
            if (string.IsNullOrWhiteSpace(search)) return null;
            // A null separator array splits on any whitespace, so "  red  box " gives ["red",
            // "box"].
            var terms = search.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return terms.Length == 0 ? null : terms;
        }

        public static bool MatchesSearch(string name, string[] terms)
        {
            // A null term list, which ParseSearch returns for blank input, matches every name. A
            // null name is searched as empty, so it fails any term.
            if (terms == null) return true;
            string s = name ?? string.Empty;
            foreach (string t in terms)
                if (s.IndexOf(t, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        public static bool MatchesType(AssetEntry e, string typeFilter)
        {
            if (typeFilter == null) return true;
            // The filter matches Type or any alias, ignoring case. A null alias is compared as
            // empty.
            if (string.Equals(typeFilter, e.Type, StringComparison.OrdinalIgnoreCase)) return true;
            if (e.TypeAliases != null)
                foreach (string a in e.TypeAliases)
                    if (string.Equals(typeFilter, a ?? string.Empty, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // typeCounts is over everything matching `search`+`location` (ignoring `type`);
        // total counts the type-filtered matches; `assets` are one page after skipping `offset`.
        public static JObject Query(IEnumerable<AssetEntry> entries, string typeFilter, string search,
                                    int limit, int offset, string locationFilter = null)
        {
            if (limit < 1 || limit > MaxLimit)
                throw RpcException.InvalidParams($"'limit' must be between 1 and {MaxLimit}");
            if (offset < 0)
                throw RpcException.InvalidParams("'offset' must be >= 0");
            string[] terms = ParseSearch(search);
            if (locationFilter != null && locationFilter != "external" && locationFilter != "internal")
                throw RpcException.InvalidParams("'location' must be \"external\" (the mod's own custom assets) or \"internal\" (built-in)");

            // A row with no "location" key casts to null, so it passes only when no location
            // filter is given.
            var matched = entries
                .Where(e => MatchesSearch(e.Name, terms))
                .Where(e => locationFilter == null || (string)e.Row["location"] == locationFilter)
                .ToList();

            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (AssetEntry e in matched)
            {
                // Null types are counted under the empty key. The dictionary ignores case, so
                // "Mesh" and "mesh" share one count, kept under the first spelling seen.
                string t = e.Type ?? string.Empty;
                counts.TryGetValue(t, out int c);
                counts[t] = c + 1;
            }
            var typeCounts = new JObject();
            foreach (var kv in counts.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                typeCounts[kv.Key] = kv.Value;

            // Sorting by type, then name, then guid keeps page boundaries stable when names
            // repeat.
            var ordered = matched
                .Where(e => MatchesType(e, typeFilter))
                .OrderBy(e => e.Type ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Guid ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();
            int total = ordered.Count;
            var page = ordered.Skip(offset).Take(limit).Select(e => e.Row).ToList();
            // hasMore uses long so a large offset cannot overflow. For example, total 250, offset
            // 200 and limit 100 return 50 assets with hasMore false. An offset past total gives an
            // empty page, not an error.
            return new JObject
            {
                ["total"] = total, ["offset"] = offset, ["limit"] = limit,
                ["returned"] = page.Count, ["hasMore"] = (long)offset + page.Count < total,
                ["typeCounts"] = typeCounts,
                ["assets"] = new JArray(page),
            };
        }
    }
}
