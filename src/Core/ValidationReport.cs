using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The editor validator's findings as the tools report them: errors first, then warnings,
    /// then information. Only errors make a mod invalid.
    /// </summary>
    public static class ValidationReport
    {
        public static JObject Summary(List<ValidationIssue> issues)
        {
            var list = Ordered(issues).ToList();
            int errors = list.Count(i => Rank(i.Severity) == 0);
            var items = new JArray();
            foreach (var i in list)
            {
                var o = new JObject
                {
                    ["severity"] = SeverityName(i.Severity),
                    ["title"] = i.Title,
                    ["description"] = i.Description,
                };
                if (!string.IsNullOrEmpty(i.HelpLink)) o["helpLink"] = i.HelpLink;
                if (i.Fixable) o["fixable"] = true;
                items.Add(o);
            }
            return new JObject
            {
                ["valid"] = errors == 0,
                ["errors"] = errors,
                ["warnings"] = list.Count(i => Rank(i.Severity) == 1),
                ["infos"] = list.Count(i => Rank(i.Severity) == 2),
                ["issues"] = items,
            };
        }

        /// <summary>The first <paramref name="max"/> errors' titles, with the count of the rest.</summary>
        public static string ErrorSummary(List<ValidationIssue> issues, int max)
        {
            var errors = issues.Where(i => Rank(i.Severity) == 0).ToList();
            if (errors.Count == 0) return "no errors";
            var parts = errors.Take(max).Select(i => string.IsNullOrEmpty(i.Description) ? i.Title : i.Title + ": " + i.Description);
            string text = errors.Count + " error" + (errors.Count == 1 ? "" : "s") + ": " + string.Join("; ", parts.ToArray());
            return errors.Count > max ? text + "; and " + (errors.Count - max) + " more" : text;
        }

        /// <summary>Errors, warnings, information; the validator's order within each.</summary>
        public static IEnumerable<ValidationIssue> Ordered(IEnumerable<ValidationIssue> issues)
        {
            // OrderBy is stable, so issues of one severity keep their order.
            return issues.OrderBy(i => Rank(i.Severity));
        }

        /// <summary>"error", "warning" or "info"; an unknown severity is reported in lower case.</summary>
        public static string SeverityName(string severity)
        {
            switch (Rank(severity))
            {
                case 0: return "error";
                case 1: return "warning";
                case 2: return "info";
                default: return (severity ?? "unknown").ToLowerInvariant();
            }
        }

        private static int Rank(string severity)
        {
            switch ((severity ?? "").ToLowerInvariant())
            {
                case "error": return 0;
                case "warning": return 1;
                case "info":
                case "information": return 2;
                default: return 3;
            }
        }
    }

    public static class BatchRules
    {
        /// <summary>At most <paramref name="max"/> characters, ending in "..." when cut.</summary>
        public static string Truncate(string s, int max)
        {
            if (s == null || s.Length <= max) return s;
            return s.Substring(0, Math.Max(0, max - 3)) + "...";
        }
    }
}
