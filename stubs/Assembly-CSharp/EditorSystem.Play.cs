// Stand-in for the game's Mod Editor (Assembly-CSharp): play mode and validation. Play saves the mod, hides
// the edit scene and, a few frames later, runs a copy of the mod's scene with a minigame (or board)
// controller and test players; Stop tears it down and shows the edit scene again.
using System.Collections.Generic;
using ModSystem.Logic;
using UnityEngine;

public partial class EditorSystem
{
    /// <summary>Frames the editor spends entering and leaving play mode.</summary>
    private const int PlayTransitionFrames = 2;

    private int m_playFramesLeft;
    private GameObject m_playScene;

    /// <summary>Moves the editor towards a state: EnterPlayMode is the Play button, ExitPlayMode the way back.</summary>
    public void SetEditorState(EditorState state)
    {
        if (state == EditorState.EnterPlayMode)
        {
            PummelMod mod = CurrentMod;
            if (State != EditorState.EditMode || mod == null || !mod.IsLoaded || m_hierarchyRoot == null) return;
            SaveCurrentMod(false);
            State = EditorState.EnterPlayMode;
            m_playFramesLeft = PlayTransitionFrames;
        }
        else if (state == EditorState.ExitPlayMode)
        {
            if (State != EditorState.InPlayMode && State != EditorState.EnterPlayMode) return;
            EndPlayScene();
            State = EditorState.ExitPlayMode;
            m_playFramesLeft = PlayTransitionFrames;
        }
        else
        {
            State = state;
        }
    }

    /// <summary>The play session ended (the Stop button disconnects it).</summary>
    internal void OnPlaytestDisconnected()
    {
        SetEditorState(EditorState.ExitPlayMode);
    }

    public ModValidationResult ValidateCurrentMod()
    {
        PummelMod mod = CurrentMod;
        if (mod == null) return null;
        return ModValidationSystem.Validate(mod, m_hierarchyRoot);
    }

    partial void UpdatePlay()
    {
        if (State == EditorState.EnterPlayMode && --m_playFramesLeft <= 0)
        {
            if (CurrentMod == null)
            {
                State = EditorState.EditMode;
                return;
            }
            BeginPlayScene();
            State = EditorState.InPlayMode;
        }
        else if (State == EditorState.ExitPlayMode && --m_playFramesLeft <= 0)
        {
            if (m_hierarchyRoot != null) m_hierarchyRoot.gameObject.SetActive(true);
            Time.timeScale = 1f;
            State = EditorState.EditMode;
        }
    }

    /// <summary>The play copy of the scene: the objects keep their guids, and action targets point into the copy.</summary>
    private void BeginPlayScene()
    {
        m_playScene = new GameObject("PlaytestScene");
        var copies = new Dictionary<GameObject, GameObject>();
        for (int i = 0; i < m_hierarchyRoot.childCount; i++)
        {
            GameObject source = m_hierarchyRoot.GetChild(i).gameObject;
            GameObject copy = ModHierarchySerializer.Clone(source, m_playScene.transform);
            MapCopy(source, copy, copies);
        }
        m_hierarchyRoot.gameObject.SetActive(false);
        var logics = new List<ModLogic>(m_playScene.GetComponentsInChildren<ModLogic>(true));
        foreach (ModLogic logic in logics)
        {
            foreach (ModLogicTrigger t in logic.Triggers)
            {
                RetargetTrigger(t, copies);
            }
        }
        int count = GameManager.NumTestPlayers;
        int[] teams = GameManager.PlayingTeamMode ? GameManager.TestPlayersTeamComposition : null;
        if (CurrentMod.ModType == PummelModType.Board)
        {
            var board = new GameObject("GameBoardController").AddComponent<GameBoardController>();
            board.transform.SetParent(m_playScene.transform, false);
            board.Setup(count, teams, GameManager.AIOnlyTest);
            GameManager.Board = board;
        }
        else if (CurrentMod.ModType == PummelModType.Minigame)
        {
            var controller = new GameObject("MinigameController").AddComponent<SimpleModController>();
            controller.transform.SetParent(m_playScene.transform, false);
            controller.Setup((CurrentMod as MinigameMod)?.MinigameSettings, logics, count, teams, GameManager.AIOnlyTest);
            GameManager.Minigame = controller;
        }
    }

    private void EndPlayScene()
    {
        GameManager.Minigame = null;
        GameManager.Board = null;
        if (m_playScene != null) Object.Destroy(m_playScene);
        m_playScene = null;
    }

    private static void MapCopy(GameObject source, GameObject copy, Dictionary<GameObject, GameObject> copies)
    {
        copies[source] = copy;
        ModBehaviour[] from = source.GetComponents<ModBehaviour>();
        ModBehaviour[] to = copy.GetComponents<ModBehaviour>();
        for (int i = 0; i < from.Length && i < to.Length; i++)
        {
            to[i].guid = from[i].guid;
        }
        for (int i = 0; i < source.transform.childCount && i < copy.transform.childCount; i++)
        {
            MapCopy(source.transform.GetChild(i).gameObject, copy.transform.GetChild(i).gameObject, copies);
        }
    }

    private static void RetargetTrigger(ModLogicTrigger trigger, Dictionary<GameObject, GameObject> copies)
    {
        if (trigger?.Actions == null) return;
        foreach (ModAction action in trigger.Actions)
        {
            if (action is TargetAction ta)
            {
                Component[] targets = ta.Targets;
                for (int i = 0; i < targets.Length; i++)
                {
                    GameObject copy;
                    if (targets[i] != null && copies.TryGetValue(targets[i].gameObject, out copy))
                        targets[i] = copy.GetComponent(targets[i].GetType());
                }
                ta.Targets = targets;
            }
            else if (action is BoardPopupAction popup)
            {
                foreach (ModLogicTrigger t in popup.ChoiceTriggers)
                {
                    RetargetTrigger(t, copies);
                }
            }
        }
    }
}
