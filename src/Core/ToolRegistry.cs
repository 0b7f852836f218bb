using System;
using System.Collections.Generic;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The tools by name, the write queue, and the write guard. The guard is the one place that
    /// refuses a write for the session's safety rules: writes switched off, an incomplete
    /// Workshop publish block, an untested game version, an editor not ready, or a mod that is
    /// not a test mod.
    /// </summary>
    public sealed class ToolRegistry
    {
        private readonly WriteSafety m_safety;
        private readonly Dictionary<string, RegisteredTool> m_tools = new Dictionary<string, RegisteredTool>(StringComparer.Ordinal);

        public WriteQueue WriteQueue { get; }

        public ToolRegistry(WriteSafety safety, WriteQueue queue)
        {
            m_safety = safety ?? throw new ArgumentNullException(nameof(safety));
            WriteQueue = queue ?? throw new ArgumentNullException(nameof(queue));
        }

        /// <summary>Adds a tool; a second tool under the same name throws.</summary>
        public void Register(ToolDefinition def)
        {
            lock (m_tools)
            {
                m_tools.Add(def.Name, new RegisteredTool(this, def));
            }
        }

        /// <summary>Exact, case-sensitive lookup.</summary>
        public bool TryGet(string name, out RegisteredTool tool)
        {
            lock (m_tools)
            {
                return m_tools.TryGetValue(name, out tool);
            }
        }

        /// <summary>A write's parsed arguments; null for a write without a parse.</summary>
        public static object ParseWriteArgs(ToolDefinition def, ToolContext ctx)
        {
            return def.Parse == null ? null : def.Parse(ctx);
        }

        /// <summary>
        /// On the main thread: runs the write guard, then the write. A refusal, or a throw from
        /// the write's synchronous part, settles <paramref name="completion"/> with the error.
        /// </summary>
        public void StartGuarded(ToolDefinition def, ToolContext ctx, object args, IWorkCompletion completion)
        {
            try
            {
                RpcException refused = Guard(def, args);
                if (refused != null)
                {
                    completion.SetException(refused);
                    return;
                }
                def.Execute(new WriteInvocation(args, completion));
            }
            catch (Exception e)
            {
                completion.SetException(e);
            }
        }

        private RpcException Guard(ToolDefinition def, object args)
        {
            if (!m_safety.WritesEnabled())
                return new RpcException("WRITES_DISABLED",
                    "write tools are switched off ([Safety] EnableWrites = false in " + GameVersionGate.CfgName +
                    "; the plugin re-reads the file on the next call). Nothing was changed.");
            if (!m_safety.PublishBlockComplete())
                return new RpcException("PUBLISH_BLOCK_INCOMPLETE",
                    "the Workshop publish block is not complete; write tools are off until the Mod Editor is closed. " +
                    "Nothing was changed. See get_status.publishBlock and the BepInEx log.");
            RpcException version = GameVersionGate.Refusal(m_safety.GameVersion());
            if (version != null) return version;

            EditorSnapshot s = m_safety.Host.Capture();
            if (!s.EditorOpen) return new RpcException("EDITOR_NOT_OPEN", "the mod editor is not open");
            if (s.IsLoading) return new RpcException("BUSY_LOADING", "the editor is loading a mod");

            WriteGuard guard = def.Guard;
            if (guard.Kind == WriteGuardKind.Lifecycle)
            {
                if (!s.IsEditing)
                    return new RpcException("INVALID_STATE", "the editor is not in edit mode (state " + s.StateName + ")");
                string target = guard.TargetName(args);
                string reason = TestModName.Validate(target);
                if (reason != null)
                    return new RpcException("GUARD_NOT_TEST_MOD",
                        def.Name + " only acts on test mods; '" + target + "' is not a test-mod name: it " + reason);
                return null;
            }

            if (!s.ModOpen) return new RpcException("NO_MOD_OPEN", "no mod is open in the editor");
            if (!s.ModLoaded) return new RpcException("BUSY_LOADING", "the open mod has not finished loading");
            if (s.ModNameError != null) return RpcException.Internal(s.ModNameError);
            if (!s.OpenModIsTestMod)
                return new RpcException("GUARD_NOT_TEST_MOD",
                    "the open mod " + s.OpenModLabel + " is not a test mod; write tools only act on test mods " +
                    "(open or create one with open_test_mod / create_test_mod). Nothing was changed.");
            if (!s.IsEditing && !guard.AllowPlayMode)
                return new RpcException("INVALID_STATE", "the editor is not in edit mode (state " + s.StateName + "); stop the playtest first");
            // A Workshop item id carried over from a published mod is reset before any write, so
            // no save can target that item.
            m_safety.Host.EnforceDefaultWorkshopId();
            return null;
        }
    }
}
