using System;
using System.IO;
using BepInEx.Configuration;
using PummelPartyMcp.Core;

namespace PummelPartyMcp
{
    //   [General] PluginEnabled = true   master switch = Mod Editor on/off. true = the plugin starts when the Mod Editor
    //                                    opens and stops when it closes; false = it does nothing at all: no RPC server and
    //                                    no Workshop publish block (the only way to publish by hand). Read at game start.
    //   [Safety] EnableWrites           true/false: whether write tools act (they still only act on MCP_* mods). false = WRITES_DISABLED.
    //                                    Does not affect the Workshop publish block, which is on while the Mod Editor is open and the plugin is enabled.
    //   [Safety] AcceptedGameVersion    game version accepted although this plugin hasn't been tested with it (empty = none)
    //   [Safety] ForceGameVersionUntested  test switch: treat the running game version as untested
    //   [Server] Port / Enabled         RPC server port and switch
    //   [Assets] MaxImportFileMB / MaxModAssetsMB / MaxAudioSeconds / MaxCompressedAudioMB   import_asset limits (re-read on every import call; no restart needed)
    internal sealed class PluginConfig
    {
        public const int DefaultPort = 38917;

        private readonly ConfigFile m_file;
        private readonly ConfigEntry<bool> m_pluginEnabled;
        private readonly ConfigEntry<bool> m_enableWrites;
        private readonly ConfigEntry<string> m_acceptedGameVersion;
        private readonly ConfigEntry<bool> m_forceUntested;
        private readonly ConfigEntry<int> m_port;
        private readonly ConfigEntry<bool> m_serverEnabled;
        private readonly ConfigEntry<int> m_maxImportFileMB;
        private readonly ConfigEntry<int> m_maxModAssetsMB;
        private readonly ConfigEntry<int> m_maxAudioSeconds;
        private readonly ConfigEntry<int> m_maxCompressedAudioMB;
        private DateTime m_lastWriteUtc;

        public PluginConfig(ConfigFile config)
        {
            m_file = config;
            m_pluginEnabled = config.Bind("General", "PluginEnabled", true,
                "Master switch, read at game start. true = the plugin starts when the Mod Editor opens and stops when it closes. " +
                "false = the plugin does nothing at all: no RPC server and no Workshop publish block. Set false (and restart the game) to publish a mod to the Workshop by hand.");
            m_enableWrites = config.Bind("Safety", "EnableWrites", true,
                "Allow write tools (they still only act on mods named MCP_...). false = every write tool returns " +
                "WRITES_DISABLED. Does not affect the Workshop publish block, which is on while the Mod Editor is open and the plugin is enabled.");
            m_acceptedGameVersion = config.Bind("Safety", "AcceptedGameVersion", "",
                "Game version you accept although this plugin was not tested with it (the tested versions are listed in the log at startup and by get_status). " +
                "Empty = none. After a game update write tools return GAME_VERSION_UNTESTED (read tools keep working); run the self_test tool and, if it reports ok, set this to the exact running version, e.g. 1.14.2. " +
                "Applies only to that exact version string; the next game update closes the gate again. Re-read from this file on every write call, no restart needed.");
            m_forceUntested = config.Bind("Safety", "ForceGameVersionUntested", false,
                "Test switch: true = treat the running game version as untested even if it is in the tested list (write tools then return GAME_VERSION_UNTESTED unless AcceptedGameVersion equals the running version). " +
                "It can only make the gate stricter; no setting here can accept a version the plugin was not tested with other than AcceptedGameVersion.");
            m_port = config.Bind("Server", "Port", DefaultPort,
                new ConfigDescription("TCP port of the local RPC server (bound to 127.0.0.1 only, and only while the Mod Editor is open).", new AcceptableValueRange<int>(1024, 65535)));
            m_serverEnabled = config.Bind("Server", "Enabled", true,
                "Start the local RPC server while the Mod Editor is open. false = no server, but the Workshop publish block still applies while the Mod Editor is open (as long as [General] PluginEnabled = true).");
            m_maxImportFileMB = config.Bind("Assets", "MaxImportFileMB", 50,
                new ConfigDescription("import_asset: largest source file accepted, in MB. The editor itself has no limit; the game decodes audio on the main thread and waits for it, so keep this moderate. Re-read from this file on every import call, no restart needed.",
                    new AcceptableValueRange<int>(1, 1024)));
            m_maxModAssetsMB = config.Bind("Assets", "MaxModAssetsMB", 500,
                new ConfigDescription("import_asset: largest total size of the sandbox mod's Assets folder after an import, in MB. Re-read from this file on every import call, no restart needed.",
                    new AcceptableValueRange<int>(1, 8192)));
            m_maxAudioSeconds = config.Bind("Assets", "MaxAudioSeconds", 600,
                new ConfigDescription("import_asset: longest audio clip accepted, in seconds, read from the WAV/OGG/MP3 header of the copy (the game decodes the whole clip on the main thread and waits for it). Re-read on every import call, no restart needed.",
                    new AcceptableValueRange<int>(1, 7200)));
            m_maxCompressedAudioMB = config.Bind("Assets", "MaxCompressedAudioMB", 15,
                new ConfigDescription("import_asset: largest OGG/MP3 file accepted when its duration cannot be read from its header (e.g. a VBR MP3 without a Xing/VBRI header), in MB. Re-read on every import call, no restart needed.",
                    new AcceptableValueRange<int>(1, 1024)));
            // This baseline keeps the first RefreshIfChanged from reloading the file that Bind has
            // just read.
            m_lastWriteUtc = LastWrite();
        }

        public AssetLimits AssetLimits
        {
            get
            {
                // Each call builds a new AssetLimits from the current entry values, so a reload
                // between import calls takes effect on the next one. Each value is range-checked
                // again here and falls back to its default if outside the range declared in its
                // Bind above. For example, MaxImportFileMB = 0 gives 50, and MaxModAssetsMB = 9000
                // gives 500. Keep these bounds and defaults in step with the Bind calls.
                return new AssetLimits(
                    m_maxImportFileMB.Value >= 1 && m_maxImportFileMB.Value <= 1024 ? m_maxImportFileMB.Value : 50,
                    m_maxModAssetsMB.Value >= 1 && m_maxModAssetsMB.Value <= 8192 ? m_maxModAssetsMB.Value : 500,
                    m_maxAudioSeconds.Value >= 1 && m_maxAudioSeconds.Value <= 7200 ? m_maxAudioSeconds.Value : 600,
                    m_maxCompressedAudioMB.Value >= 1 && m_maxCompressedAudioMB.Value <= 1024 ? m_maxCompressedAudioMB.Value : 15);
            }
        }

        public bool PluginEnabled { get { return m_pluginEnabled.Value; } }
        public bool EnableWrites { get { return m_enableWrites.Value; } }
        /// <summary>
        /// An empty or null value both mean no accepted version, so the gate never receives null.
        /// </summary>
        public string AcceptedGameVersion { get { return m_acceptedGameVersion.Value ?? ""; } }
        public bool ForceGameVersionUntested { get { return m_forceUntested.Value; } }
        /// <summary>
        /// Same fallback as the asset limits: a Port of 80 or 70000 yields DefaultPort (38917)
        /// instead of an unusable port.
        /// </summary>
        public int Port { get { return m_port.Value >= 1024 && m_port.Value <= 65535 ? m_port.Value : DefaultPort; } }
        public bool ServerEnabled { get { return m_serverEnabled.Value; } }

        private DateTime LastWrite()
        {
            // DateTime.MinValue stands for "timestamp unreadable". If the file stays unreadable,
            // both readings match and no reload is attempted.
            try { return File.GetLastWriteTimeUtc(m_file.ConfigFilePath); }
            catch { return DateTime.MinValue; }
        }

        // Reloads the file when it has changed on disk since the last read,
        // so the caller sees the new values immediately without a restart.
        public void RefreshIfChanged()
        {
            try
            {
                DateTime lastWrite = LastWrite();
                // This is an equality test, not a newer-than test, so any change of timestamp
                // triggers a reload. That includes a file restored with an older time.
                if (lastWrite == m_lastWriteUtc)
                {
                    return;
                }
                m_file.Reload();
                // The timestamp is read again after Reload rather than reusing the earlier
                // reading, so it reflects the file as it was just loaded.
                m_lastWriteUtc = LastWrite();
            }
            catch
            {
                // Even when Reload throws, the timestamp is recorded. A broken file is then not
                // reloaded on every call, only after its next change, and the previously loaded
                // values stay in use.
                m_lastWriteUtc = LastWrite();
            }
        }

        /// <summary>
        /// This reads the values currently held in memory. Call RefreshIfChanged first to pick up
        /// an AcceptedGameVersion edited on disk.
        /// </summary>
        public GameVersionStatus CurrentGameVersion(string running)
        {
            return GameVersionGate.Evaluate(running, GameVersionGate.TestedVersions, AcceptedGameVersion, ForceGameVersionUntested);
        }
    }
}
