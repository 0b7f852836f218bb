// Stand-in for the game's play runtime (Assembly-CSharp, ZP.Net): the game manager's statics, the minigame
// controller with its players and rounds, the board controller, the audio system, and the network stop.
// A playtest runs the mod's own triggers: Start and Round Start when a round begins, Timer triggers on their
// interval, the player settings' triggers on spawn, tick, death, respawn and round end.
using System;
using System.Collections.Generic;
using ModSystem.Logic;
using UnityEngine;

public enum DisconnectUserEventType
{
    None = 0,
    StopButtonPressed,
    HostLeft,
}

public static partial class GameManager
{
    public static int TeamMode;
    public static int NumTestPlayers = 4;
    public static int[] TestPlayersTeamComposition;
    public static bool AIOnlyTest;
    public static DisconnectUserEventType disconnectUserEvent;

    public static MinigameController Minigame { get; set; }

    public static GameBoardController Board { get; set; }

    public static bool PlayingTeamMode
    {
        get { return TeamMode != 0; }
    }
}

public partial class GameTeam
{
    public int TeamID;
}

public partial class GamePlayer
{
    public int GlobalID;
    public string Name;
    public bool IsAI;
    public GameTeam GameTeam;
    public int MinigameScore;
}

public enum MinigameControllerState
{
    None = 0,
    Loading = 1,
    WaitingForPlayers = 2,
    Spawning = 3,
    Intro = 4,
    Countdown = 5,
    RoundStarting = 6,
    Playing = 7,
    Round_Rewards = 8,
    Minigame_Rewards = 9,
}

public partial class CharacterBase : MonoBehaviour
{
    public GamePlayer GamePlayer;
    public bool IsDead;
    public int Score;
}

public partial class SimpleModPlayer : CharacterBase, IEventReceiver
{
    public bool UsingHealth;
    public int CurHealth;
    public int MaxHealth;
    public bool HasFinished;
    public int Placement = int.MaxValue;
    public bool Stunned;
    public bool IsInulnerable;
    public SimpleModPlayer LastSourceOfPlayerDamage;

    private float m_lastDeathTime;
    private List<ModItem> m_filoHeldItemStack = new List<ModItem>();

    internal SimpleModController Controller;

    /// <summary>Applies a Change Health action. Without health the value is a 0/1 flag.</summary>
    public void ChangeHealth(HealthOperation op, int value, SimpleModPlayer source)
    {
        if (IsDead || IsInulnerable) return;
        if (!UsingHealth && value == 0) return;
        int result;
        switch (op)
        {
            case HealthOperation.Set: result = value; break;
            case HealthOperation.Add: result = CurHealth + value; break;
            case HealthOperation.Subtract: result = CurHealth - value; break;
            case HealthOperation.Multiply: result = CurHealth * value; break;
            default: result = value == 0 ? CurHealth : CurHealth / value; break;
        }
        int before = CurHealth;
        CurHealth = Mathf.Clamp(result, 0, UsingHealth ? MaxHealth : 1);
        if (CurHealth < before && source != null) LastSourceOfPlayerDamage = source;
        if (CurHealth <= 0) Kill(source);
    }

    public void Kill(SimpleModPlayer source)
    {
        if (IsDead || IsInulnerable) return;
        if (source != null) LastSourceOfPlayerDamage = source;
        IsDead = true;
        CurHealth = 0;
        m_lastDeathTime = Time.time;
        Controller?.OnPlayerDied(this);
    }

    public void AddScore(int value)
    {
        Score += value;
        if (GamePlayer != null) GamePlayer.MinigameScore += value;
    }

    internal void Respawn()
    {
        IsDead = false;
        CurHealth = UsingHealth ? MaxHealth : 1;
    }

    internal float LastDeathTime
    {
        get { return m_lastDeathTime; }
    }
}

public partial class MinigameController : MonoBehaviour
{
    public MinigameControllerState State;
    public int rounds = 1;
    public float RoundLength = 30f;
    public List<CharacterBase> players = new List<CharacterBase>();

    private int round;
    private float round_begin_time;

    public float TimeRemaining
    {
        get { return RoundLength - (Time.time - round_begin_time); }
    }

    protected int Round
    {
        get { return round; }
        set { round = value; }
    }

    protected void BeginRoundClock()
    {
        round_begin_time = Time.time;
    }
}

public partial class SimpleModController : MinigameController
{
    /// <summary>Frames the intro and the rewards screens last.</summary>
    private const int ScreenFrames = 5;

    /// <summary>Seconds between two firings of the players' tick trigger.</summary>
    private const float TickInterval = 1f;

    public SimpleModPlayerSettings PlayerSettings;
    public SimpleModControllerSettings ControllerSettings = new SimpleModControllerSettings();
    public int pointsToWin = 10;
    public int minPlayersAlive = 1;
    public int FinishedPlayers;

    private readonly List<ModLogic> m_logics = new List<ModLogic>();
    private readonly Dictionary<TimerTrigger, float> m_timers = new Dictionary<TimerTrigger, float>();
    private readonly System.Random m_random = new System.Random(1);
    private int m_framesLeft;
    private float m_nextTick;
    private int m_seed;

    /// <summary>Spawns the players and binds the mod's Logic components; the intro starts on the next frame.</summary>
    public void Setup(MinigameModSettings settings, IEnumerable<ModLogic> logics, int playerCount, int[] teams, bool aiOnly)
    {
        PlayerSettings = settings?.SimpleModPlayerSettings ?? new SimpleModPlayerSettings();
        ControllerSettings = settings?.SimpleMinigameSettings ?? new SimpleModControllerSettings();
        rounds = Mathf.Max(1, ControllerSettings.roundCount);
        RoundLength = ControllerSettings.roundLength;
        pointsToWin = ControllerSettings.pointsToWin;
        m_logics.AddRange(logics);
        foreach (ModLogic logic in m_logics)
        {
            ModLogicTrigger[] triggers = logic.Triggers;
            for (int i = 0; i < triggers.Length; i++)
            {
                triggers[i]?.Init(logic, i);
            }
        }
        for (int i = 0; i < playerCount; i++)
        {
            var go = new GameObject("Player " + (i + 1));
            go.transform.SetParent(transform, false);
            go.transform.position = new Vector3(i * 2f, 0f, 0f);
            var p = go.AddComponent<SimpleModPlayer>();
            p.Controller = this;
            p.GamePlayer = new GamePlayer
            {
                GlobalID = i,
                Name = "Player " + (i + 1),
                IsAI = aiOnly || i > 0,
                GameTeam = teams != null && i < teams.Length ? new GameTeam { TeamID = teams[i] } : null,
            };
            p.UsingHealth = PlayerSettings.useHealth;
            p.MaxHealth = PlayerSettings.useHealth ? PlayerSettings.health : 1;
            p.CurHealth = p.MaxHealth;
            players.Add(p);
        }
        State = MinigameControllerState.Intro;
        m_framesLeft = ScreenFrames;
    }

    private void Update()
    {
        switch (State)
        {
            case MinigameControllerState.Intro:
                if (--m_framesLeft <= 0) StartRound();
                break;
            case MinigameControllerState.Playing:
                UpdatePlaying();
                break;
            case MinigameControllerState.Round_Rewards:
                if (--m_framesLeft > 0) break;
                if (Round + 1 < rounds)
                {
                    Round = Round + 1;
                    State = MinigameControllerState.Intro;
                    m_framesLeft = ScreenFrames;
                }
                else
                {
                    State = MinigameControllerState.Minigame_Rewards;
                }
                break;
        }
    }

    private void StartRound()
    {
        BeginRoundClock();
        State = MinigameControllerState.Playing;
        m_nextTick = Time.time + TickInterval;
        m_timers.Clear();
        foreach (CharacterBase c in players)
        {
            ((SimpleModPlayer)c).Respawn();
        }
        if (Round == 0)
        {
            FireLogic(ModTriggerType.Start, ModEventType.Start);
            FirePlayers(PlayerSettings.onFirstSpawnTrigger, 6, ModEventType.FirstSpawn);
        }
        FireLogic(ModTriggerType.RoundStart, ModEventType.RoundStart);
    }

    private void UpdatePlaying()
    {
        float now = Time.time;
        foreach (ModLogic logic in m_logics)
        {
            if (logic == null || !logic.isActiveAndEnabled) continue;
            foreach (ModLogicTrigger t in logic.Triggers)
            {
                var timer = t as TimerTrigger;
                if (timer == null) continue;
                float due;
                if (!m_timers.TryGetValue(timer, out due))
                {
                    m_timers[timer] = now + timer.NextInterval(m_random);
                    continue;
                }
                if (now < due) continue;
                m_timers[timer] = now + timer.NextInterval(m_random);
                timer.Init(logic, Array.IndexOf(logic.Triggers, t));
                timer.RunActionsLocal(new ModEvent(ModEventType.Timer, null, logic, ++m_seed));
            }
        }
        if (now >= m_nextTick)
        {
            m_nextTick = now + TickInterval;
            FirePlayers(PlayerSettings.tickTrigger, 2, ModEventType.Tick);
        }
        if (PlayerSettings.respawnEnabled)
        {
            foreach (CharacterBase c in players)
            {
                var p = (SimpleModPlayer)c;
                if (!p.IsDead || now - p.LastDeathTime < PlayerSettings.respawnTime) continue;
                p.Respawn();
                Fire(PlayerSettings.onRespawnTrigger, p, 5, ModEventType.Respawn, null);
            }
        }
        bool timeUp = (ControllerSettings.EndConditions & SimpleMinigameEndCondition.Time) != 0 && TimeRemaining <= 0f;
        bool points = false;
        int alive = 0;
        foreach (CharacterBase c in players)
        {
            if (!c.IsDead) alive++;
            if (c.Score >= pointsToWin) points = true;
        }
        bool survival = (ControllerSettings.EndConditions & SimpleMinigameEndCondition.SurvivalOrDeathmatch) != 0
            && !PlayerSettings.respawnEnabled && alive <= minPlayersAlive;
        points &= (ControllerSettings.EndConditions & SimpleMinigameEndCondition.Points) != 0;
        if (timeUp || points || survival) EndRound();
    }

    private void EndRound()
    {
        FireLogic(ModTriggerType.RoundEnd, ModEventType.RoundEnd);
        FirePlayers(PlayerSettings.onRoundEndTrigger, 7, ModEventType.RoundEnd);
        State = MinigameControllerState.Round_Rewards;
        m_framesLeft = ScreenFrames;
    }

    internal void OnPlayerDied(SimpleModPlayer p)
    {
        Fire(PlayerSettings.onDeathTrigger, p, 4, ModEventType.Death, p.LastSourceOfPlayerDamage);
    }

    private void FireLogic(ModTriggerType type, ModEventType eventType)
    {
        foreach (ModLogic logic in m_logics)
        {
            if (logic == null || !logic.isActiveAndEnabled) continue;
            ModLogicTrigger[] triggers = logic.Triggers;
            for (int i = 0; i < triggers.Length; i++)
            {
                if (triggers[i] == null || triggers[i].TriggerType != type) continue;
                triggers[i].Init(logic, i);
                triggers[i].RunActionsLocal(new ModEvent(eventType, null, logic, ++m_seed));
            }
        }
    }

    private void FirePlayers(ModLogicTrigger trigger, int index, ModEventType eventType)
    {
        foreach (CharacterBase c in players.ToArray())
        {
            Fire(trigger, (SimpleModPlayer)c, index, eventType, null);
        }
    }

    private void Fire(ModLogicTrigger trigger, SimpleModPlayer player, int index, ModEventType eventType, SimpleModPlayer source)
    {
        if (trigger == null || trigger.Actions == null || trigger.Actions.Length == 0) return;
        trigger.Init(player, index);
        trigger.RunActionsLocal(new ModEvent(eventType, (IEventReceiver)source ?? player, player, ++m_seed));
    }
}

[Flags]
public enum SimpleMinigameEndCondition
{
    None = 0,
    Time = 1,
    Points = 2,
    SurvivalOrDeathmatch = 4,
    InitialPlayersFinished = 8,
}

public enum SimpleMinigamePlacementCondition
{
    Score = 0,
    Finishes,
    Survival,
}

public enum SimpleModPlayerType
{
    Character = 0,
    Vehicle,
}

/// <summary>How the controller reads the minigame's end conditions, placement and player type.</summary>
public partial class SimpleModControllerSettings
{
    public SimpleMinigameEndCondition EndConditions
    {
        get { return (SimpleMinigameEndCondition)(int)endConditions; }
    }

    public SimpleMinigamePlacementCondition PlacementCondition { get; set; }

    public SimpleModPlayerType ChosenPlayerType { get; set; }
}

public enum BoardState
{
    Starting = 0,
    Playing,
    Finished,
}

public enum BoardPlayerState
{
    Idle = 0,
    Moving,
}

public partial class BoardNode : MonoBehaviour
{
    public int NodeID;
}

public partial class BoardPlayer : MonoBehaviour
{
    public GamePlayer GamePlayer;
    public short ServerHealth = 30;
    public short maxHealth = 30;
    public int Gold;
    public int GoalScore;
    public BoardNode CurrentNode;
    public BoardPlayerState PlayerState;
}

/// <summary>The board's turn loop: each player's turn lasts a few frames.</summary>
public partial class GameBoardController : MonoBehaviour
{
    private const int TurnFrames = 30;

    public List<BoardPlayer> BoardPlayers = new List<BoardPlayer>();
    public BoardState BoardState;
    public int CurTurnNum;
    public BoardPlayer CurPlayer;

    private int m_framesLeft;

    public void Setup(int playerCount, int[] teams, bool aiOnly)
    {
        for (int i = 0; i < playerCount; i++)
        {
            var go = new GameObject("Board Player " + (i + 1));
            go.transform.SetParent(transform, false);
            var p = go.AddComponent<BoardPlayer>();
            p.GamePlayer = new GamePlayer
            {
                GlobalID = i,
                Name = "Player " + (i + 1),
                IsAI = aiOnly || i > 0,
                GameTeam = teams != null && i < teams.Length ? new GameTeam { TeamID = teams[i] } : null,
            };
            BoardPlayers.Add(p);
        }
        BoardState = BoardState.Playing;
        CurTurnNum = 1;
        CurPlayer = BoardPlayers.Count > 0 ? BoardPlayers[0] : null;
        m_framesLeft = TurnFrames;
    }

    private void Update()
    {
        if (BoardState != BoardState.Playing || BoardPlayers.Count == 0 || --m_framesLeft > 0) return;
        m_framesLeft = TurnFrames;
        int next = BoardPlayers.IndexOf(CurPlayer) + 1;
        if (next >= BoardPlayers.Count)
        {
            next = 0;
            CurTurnNum++;
        }
        CurPlayer = BoardPlayers[next];
    }
}

public enum SoundType
{
    Effect = 0,
    Music,
    Ambience,
}

public partial class TempAudioSource
{
    public AudioSource audioSource;
    public SoundType SoundType;

    public bool IsPlaying
    {
        get { return audioSource != null && audioSource.isPlaying; }
    }
}

public partial class AudioSystemObj
{
    private TempAudioSource currentMusic;
    private List<TempAudioSource> audioSources = new List<TempAudioSource>();
}

public static partial class AudioSystem
{
    private static AudioSystemObj audioSystemObj = new AudioSystemObj();
    private static float masterVolume = 1f;
    private static float musicVolume = 1f;
    private static float effectsVolume = 1f;
}

namespace ZP.Net
{
    public enum NetworkDisconnectReason
    {
        None = 0,
        Timeout,
        Kicked,
    }

    public static partial class NetSystem
    {
        /// <summary>Ends the session; in a playtest the editor takes back over.</summary>
        public static void OnDisconnect(NetworkDisconnectReason reason)
        {
            EditorSystem editor = EditorSystem.Instance;
            if (editor != null) editor.OnPlaytestDisconnected();
            GameManager.disconnectUserEvent = DisconnectUserEventType.None;
        }
    }
}
