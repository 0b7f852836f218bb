namespace PummelPartyMcp.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Status of the game version gate. Core keeps plain strings only, so its rules stay
    /// testable without Unity.
    /// </summary>
    public sealed class GameVersionStatus
    {
        public string Running;
        public string[] Tested;

        /// <summary>The running version was read as a non-empty string: without that, write
        /// tools are refused (fail closed).</summary>
        public bool Readable;

        /// <summary>The running version equals a tested version (and the forced path is off):
        /// write tools are allowed by default.</summary>
        public bool IsTested;

        /// <summary>[Safety] AcceptedGameVersion equals the running version by ordinal compare.</summary>
        public bool Accepted;

        /// <summary>True when the test switch [Safety] ForceGameVersionUntested is on: the
        /// running version is then treated as untested.</summary>
        public bool ForcedUntested;

        /// <summary>
        /// Either fact is enough on its own. Acceptance can allow writes for an untested version,
        /// even when ForcedUntested is set.
        /// </summary>
        public bool WritesAllowed => IsTested || Accepted;
    }

    /// <summary>
    /// What the running game says about its version, against the versions this plugin is
    /// tested with: no write tool may change the live game while the version is untested
    /// and not explicitly accepted.
    /// </summary>
    public static class GameVersionGate
    {
        /// <summary>
        /// Versions this plugin was tested against.
        /// </summary>
        public static readonly string[] TestedVersions = new[] { "1.14.1k" };

        /// <summary>
        /// Gate facts for a running version. <paramref name="acceptedConfig"/> is the [Safety]
        /// AcceptedGameVersion value (empty or whitespace: not accepted). <paramref name="running"/>
        /// null or whitespace means: unreadable.
        /// <paramref name="forceUntested"/> is the test switch
        /// ([Safety] ForceGameVersionUntested): the running version counts as NOT tested
        /// (IsTested false), so the fail-closed branch is testable on demand. It does not
        /// change acceptance or Readable.
        /// </summary>
        public static GameVersionStatus Evaluate(string running, IEnumerable<string> tested, string acceptedConfig,
            bool forceUntested = false)
        {
            // A null tested list means no tested versions, so only acceptance can allow writes.
            string[] versions = (tested ?? Array.Empty<string>()).ToArray();
            bool readable = !string.IsNullOrWhiteSpace(running);
            // Only the config value is trimmed; running is compared exactly as read. A config
            // value of only whitespace becomes empty, which means not accepted.
            string accepted = acceptedConfig?.Trim();
            return new GameVersionStatus
            {
                Running = running,
                Tested = versions,
                Readable = readable,
                ForcedUntested = forceUntested,
                IsTested = readable && !forceUntested && versions.Contains(running, StringComparer.Ordinal),
                Accepted = readable && !string.IsNullOrEmpty(accepted)
                           && string.Equals(running, accepted, StringComparison.Ordinal),
            };
        }

        /// <summary>Always-allowed status for hosts that have no game (tests).</summary>
        public static GameVersionStatus AlwaysTested() => Evaluate(TestedVersions[0], TestedVersions, null);

        /// <summary>
        /// The refusal for write tools as an RPC error; null when writes are allowed.
        /// </summary>
        public static RpcException Refusal(GameVersionStatus s)
        {
            // No status means refusal (fail closed).
            if (s == null)
            {
                return new RpcException("GAME_VERSION_UNTESTED", "the game version could not be determined (no status); write tools are refused (fail closed)");
            }

            if (s.WritesAllowed)
            {
                return null;
            }

            string tested = s.Tested == null || s.Tested.Length == 0 ? "none" : string.Join(", ", s.Tested);
            // Unreadable is checked before ForcedUntested, so it decides the message. Acceptance
            // cannot help here because Accepted requires Readable.
            if (!s.Readable)
            {
                return new RpcException("GAME_VERSION_UNTESTED",
                    "the running game version could not be read, so it cannot be compared with the tested versions ("
                    + tested + "); write tools are refused. Read tools still work. See the BepInEx log; "
                    + "this cannot be accepted in the config until the version is readable.");
            }

            string why = s.ForcedUntested
                ? "the running game version '" + s.Running + "' is treated as untested because [Safety] ForceGameVersionUntested = true"
                : "the running game version '" + s.Running + "' has not been tested with this plugin (tested versions: "
                  + tested + ")";

            // s.Running is inserted verbatim, so the text to paste is exactly the string the
            // ordinal compare expects.
            return new RpcException("GAME_VERSION_UNTESTED",
                why
                + "; write tools are refused, read tools still work. Run the self_test tool; "
                + "if it reports ok, accept this exact version by setting "
                + "[Safety] AcceptedGameVersion = " + s.Running
                + " in BepInEx\\config\\com.pummelpartymcp.plugin.cfg (the plugin re-reads the file "
                + "on the next call; no restart needed). Acceptance applies only to this exact version string.");
        }

        /// <summary>The plugin's config file named in the acceptance sentence.</summary>
        public const string CfgName = @"BepInEx\config\com.pummelpartymcp.plugin.cfg";
    }
}
