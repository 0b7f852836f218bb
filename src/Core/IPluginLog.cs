namespace PummelPartyMcp.Core
{
    /// <summary>The plugin's log sink: the BepInEx log in the game, <see cref="NullPluginLog"/> elsewhere.</summary>
    public interface IPluginLog
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }
}
