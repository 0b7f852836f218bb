using System;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The plugin's view of the editor's play state. Closed is the zero value: nothing has run yet.
    /// </summary>
    public enum PlayState
    {
        Closed = 0,
        Editing,
        EnteringPlayMode,
        PlayMode,
        ExitingPlayMode,
        /// <summary>Not a known state; the feed starts no playtest on it.</summary>
        Unknown,
    }

    /// <summary>
    /// One player at one collected tick. Health -1, Team -1 and Attacker -1 mean unknown or none;
    /// Aux int.MinValue means the mode supplies no aux value.
    /// </summary>
    public struct PlayerSnap
    {
        public int Id;
        public string Name;
        public bool IsAi;
        public int Team;
        public bool Dead;
        public int Score;
        public int Health;
        public int MaxHealth;
        public int Aux;
        public int Attacker;
        public bool Stunned;
    }

    /// <summary>The minigame controller at one collected tick.</summary>
    public struct MinigameSnap
    {
        public bool Present;
        public int State;
        public int Rounds;
        public int Round;
    }

    /// <summary>The editor as PlaytestFlow drives it: its state, the Play and Stop buttons.</summary>
    public interface IPlaytestHost
    {
        PlayState State { get; }

        /// <summary>Null while the mod the flow started with is still open.</summary>
        RpcException CheckSameMod();

        void EnterPlayMode();

        void PressStop();

        /// <summary>True once the editor is back in edit mode with its edit-time scene in place.</summary>
        bool EditSceneRestored();
    }
}
