/*
 * Holds three mutable string fields, each null until assigned.
 */
namespace PummelPartyMcp
{
    internal sealed class PluginRuntimeInfo
    {
        public string GameVersion;
        public string UnityVersion;
        public string SessionId;
    }
}
