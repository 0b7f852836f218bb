// Stand-in for the game's action catalog (Assembly-CSharp): each action class with its category, the mod
// types it is offered in, where it may be used, and its help text.
using System;
using System.Collections.Generic;
using ModSystem.Logic;

public enum ActionCategory
{
    General = 0,
    Player,
    Objects,
    Board,
}

public partial class ModActionMeta
{
    private static Dictionary<Type, ModActionMeta> s_actions;

    private string m_uiName;

    public ActionCategory Category;
    public ModTypeFlags ModTypes;
    public ActionUsageFlags UsageFlags;
    public string HelpText;

    private readonly ModActionType m_type;

    private ModActionMeta(ModActionType type, string uiName, ActionCategory category, ModTypeFlags modTypes, ActionUsageFlags usage, string help)
    {
        m_type = type;
        m_uiName = uiName;
        Category = category;
        ModTypes = modTypes;
        UsageFlags = usage;
        HelpText = help;
    }

    /// <summary>The palette label, prefixed with the action's number ("3 Change Health").</summary>
    public string UIString
    {
        get { return (int)m_type + " " + m_uiName; }
    }

    public static IEnumerable<KeyValuePair<Type, ModActionMeta>> GetAllActions()
    {
        if (s_actions == null)
        {
            const ModTypeFlags everywhere = ModTypeFlags.All;
            s_actions = new Dictionary<Type, ModActionMeta>
            {
                [typeof(WaitAction)] = new ModActionMeta(ModActionType.Wait, "Wait", ActionCategory.General, everywhere, ActionUsageFlags.None, "Waits before the next action."),
                [typeof(ShowMessageAction)] = new ModActionMeta(ModActionType.ShowMessage, "Show Message", ActionCategory.General, everywhere, ActionUsageFlags.None, "Shows a message on screen."),
                [typeof(ChangeHealthAction)] = new ModActionMeta(ModActionType.ChangeHealth, "Change Health", ActionCategory.Player, ModTypeFlags.Minigame | ModTypeFlags.Item, ActionUsageFlags.None, "Changes the health of player targets."),
                [typeof(KillAction)] = new ModActionMeta(ModActionType.Kill, "Kill/Destroy", ActionCategory.Player, ModTypeFlags.Minigame | ModTypeFlags.Item, ActionUsageFlags.None, "Kills player targets; other targets are deactivated."),
                [typeof(AddScoreAction)] = new ModActionMeta(ModActionType.AddScore, "Add Score", ActionCategory.Player, ModTypeFlags.Minigame, ActionUsageFlags.None, "Adds to the score of player targets."),
                [typeof(SetObjectActiveAction)] = new ModActionMeta(ModActionType.SetObjectActive, "Set Active", ActionCategory.Objects, everywhere, ActionUsageFlags.None, "Shows or hides the target objects."),
                [typeof(SpawnPrefabAction)] = new ModActionMeta(ModActionType.SpawnPrefab, "Spawn Prefab", ActionCategory.Objects, everywhere, ActionUsageFlags.None, "Spawns prefabs of the mod."),
                [typeof(BoardPopupAction)] = new ModActionMeta(ModActionType.BoardPopup, "Display Popup", ActionCategory.Board, ModTypeFlags.Map | ModTypeFlags.BoardSpace, ActionUsageFlags.BoardSpace, "Shows a popup with choices."),
                [typeof(GiveItemAction)] = new ModActionMeta(ModActionType.GiveItem, "Give Item", ActionCategory.Board, ModTypeFlags.Map | ModTypeFlags.BoardSpace, ActionUsageFlags.None, "Gives board items."),
                [typeof(SetPlayerVisualAction)] = new ModActionMeta(ModActionType.SetPlayerVisual, "Set Player Visual", ActionCategory.Player, ModTypeFlags.Minigame, ActionUsageFlags.None, "Replaces the look of player targets."),
            };
        }
        return s_actions;
    }

    public static string GetCategoryName(ActionCategory category)
    {
        return category.ToString();
    }
}
