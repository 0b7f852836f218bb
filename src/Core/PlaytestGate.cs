/*
 * Turns the editor's play state into either null, meaning a playtest is running, or an
 * INVALID_STATE RpcException whose message tells the client why nothing is running and what to do
 * next, so callers can refuse work that needs a live playtest.
 */
namespace PummelPartyMcp.Core
{
    public static class PlaytestGate
    {
        /// <summary>Null when a playtest is running; otherwise why none is.</summary>
        public static RpcException CheckRunning(PlayState state)
        {
            switch (state)
            {
                // Only PlayMode counts as running; EnteringPlayMode is refused with a hint to
                // retry.
                case PlayState.PlayMode:
                    return null;
                case PlayState.EnteringPlayMode:
                    return new RpcException("INVALID_STATE",
                        "the playtest is still starting (editor state EnteringPlayMode): " +
                        "the minigame/board is not running yet; retry in a moment (get_status.playtest.state)");
                case PlayState.ExitingPlayMode:
                    return new RpcException("INVALID_STATE",
                        "the playtest is ending (editor state ExitingPlayMode): its runtime state is gone; " +
                        "read what happened with get_playtest_events (kept until the next playtest starts)");
                case PlayState.Closed:
                    return new RpcException("INVALID_STATE",
                        "no playtest is running: the Mod Editor is not open; get_playtest_events still " +
                        "returns the last playtest's events");
                // Every other state, Editing included, gets the Editing message that points to
                // start_playtest.
                default:
                    return new RpcException("INVALID_STATE",
                        "no playtest is running (editor state Editing); start one with start_playtest (or the Play button). " +
                        "get_playtest_events still returns the last playtest's events");
            }
        }
    }
}
