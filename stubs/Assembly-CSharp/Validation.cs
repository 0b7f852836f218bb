// Stand-in for the game's mod validator (Assembly-CSharp): the editor's Validate and Play buttons run every
// validator on the open mod; each adds the problems it finds (errors block Play and Publish).
using System;
using System.Collections.Generic;
using ModSystem.Logic;
using UnityEngine;

public enum ModIssueSeverity
{
    Error = 0,
    Warning,
    Information,
}

public partial class ModIssueInfo
{
    public ModIssueSeverity Severity;
    public string Title;
    public string Description;
    public string HelpLink;

    private readonly Action m_fixAction;

    public ModIssueInfo(ModIssueSeverity severity, string title, string description, Action fixAction = null)
    {
        Severity = severity;
        Title = title;
        Description = description;
        m_fixAction = fixAction;
    }

    public bool HasFixAction()
    {
        return m_fixAction != null;
    }
}

public partial class ModValidationResult
{
    public List<ModIssueInfo> Errors = new List<ModIssueInfo>();
    public List<ModIssueInfo> Warnings = new List<ModIssueInfo>();
    public List<ModIssueInfo> Info = new List<ModIssueInfo>();

    public void Add(ModIssueInfo issue)
    {
        switch (issue.Severity)
        {
            case ModIssueSeverity.Error: Errors.Add(issue); break;
            case ModIssueSeverity.Warning: Warnings.Add(issue); break;
            default: Info.Add(issue); break;
        }
    }
}

public abstract partial class ModValidationCallbackReceiver
{
    public abstract void Validate(PummelMod mod, Transform sceneRoot, ModValidationResult result);

    /// <summary>The checks every mod's logic gets: empty action slots and triggers that do nothing.</summary>
    protected static void ValidateLogic(Transform sceneRoot, ModValidationResult result)
    {
        if (sceneRoot == null) return;
        foreach (ModLogic logic in sceneRoot.GetComponentsInChildren<ModLogic>(true))
        {
            ModLogicTrigger[] triggers = logic.Triggers;
            for (int i = 0; i < triggers.Length; i++)
            {
                ModLogicTrigger t = triggers[i];
                string where = "'" + logic.gameObject.name + "' Logic trigger " + i;
                if (t == null)
                {
                    result.Add(new ModIssueInfo(ModIssueSeverity.Error, "Empty trigger", where + " has no trigger"));
                    continue;
                }
                ModAction[] actions = t.Actions ?? new ModAction[0];
                if (actions.Length == 0)
                    result.Add(new ModIssueInfo(ModIssueSeverity.Warning, "Trigger without actions", where + " (" + t.TriggerType + ") has no actions"));
                if (Array.IndexOf(actions, null) >= 0)
                    result.Add(new ModIssueInfo(ModIssueSeverity.Error, "Empty action", where + " (" + t.TriggerType + ") has an empty action slot"));
            }
        }
    }
}

public partial class ModMinigameValidator : ModValidationCallbackReceiver
{
    public override void Validate(PummelMod mod, Transform sceneRoot, ModValidationResult result)
    {
        if (mod.ModType != PummelModType.Minigame) return;
        if (sceneRoot == null || sceneRoot.GetComponentsInChildren<ModPlayerSpawn>(true).Length == 0)
            result.Add(new ModIssueInfo(ModIssueSeverity.Error, "No player spawn", "The minigame has no Player Spawn object; add one so the players have somewhere to start"));
        ValidateLogic(sceneRoot, result);
    }
}

public partial class ModBoardValidator : ModValidationCallbackReceiver
{
    public override void Validate(PummelMod mod, Transform sceneRoot, ModValidationResult result)
    {
        if (mod.ModType != PummelModType.Board) return;
        if (sceneRoot == null || sceneRoot.GetComponentsInChildren<ModBoardSpace>(true).Length == 0)
            result.Add(new ModIssueInfo(ModIssueSeverity.Error, "No board spaces", "The board has no Board Space objects"));
        ValidateLogic(sceneRoot, result);
    }
}

public static partial class ModValidationSystem
{
    /// <summary>Built once, on the first validation, from every validator class of the game.</summary>
    private static List<ModValidationCallbackReceiver> m_validators;

    public static ModValidationResult Validate(PummelMod mod, Transform sceneRoot)
    {
        if (m_validators == null)
        {
            m_validators = new List<ModValidationCallbackReceiver>();
            foreach (Type t in typeof(ModValidationSystem).Assembly.GetTypes())
            {
                if (!t.IsAbstract && t.IsSubclassOf(typeof(ModValidationCallbackReceiver)))
                    m_validators.Add((ModValidationCallbackReceiver)Activator.CreateInstance(t));
            }
        }
        var result = new ModValidationResult();
        foreach (ModValidationCallbackReceiver v in m_validators)
        {
            v.Validate(mod, sceneRoot, result);
        }
        return result;
    }
}
