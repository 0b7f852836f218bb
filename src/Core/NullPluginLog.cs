/*
 * An IPluginLog whose four methods discard every message, used by RpcHandler and RpcHttpServer
 * whenever they are given no log.
 */
namespace PummelPartyMcp.Core
{
    /// <summary>Log sink that discards every message.</summary>
    public sealed class NullPluginLog : IPluginLog
    {
        public static readonly NullPluginLog Instance = new NullPluginLog();

        public void Debug(string message) { }
        public void Info(string message) { }
        public void Warning(string message) { }
        public void Error(string message) { }
    }
}
