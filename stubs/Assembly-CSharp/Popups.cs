// Stand-in for the game's menus and dialogs (Assembly-CSharp): the editor's popup manager, the new-mod
// and load-mod dialogs and the main menu, which create, open and delete mods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EditorPopup
{
    private readonly string m_title;

    protected EditorPopup(string title)
    {
        m_title = title;
    }

    public string GetTitle()
    {
        return m_title;
    }

    /// <summary>True when <paramref name="input"/> can be used as a file or folder name.</summary>
    public static bool IsValidFilenameInput(string input)
    {
        if (string.IsNullOrEmpty(input) || input.Trim() != input || input == "." || input == "..") return false;
        return input.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && input.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) < 0;
    }
}

public static partial class EditorPopupManager
{
    /// <summary>The dialog the editor shows; null when none is open.</summary>
    public static EditorPopup CurrentPopup;
}

public partial class NewModPopup : EditorPopup
{
    /// <summary>One field of the dialog ("Name", "Type") with the text entered or chosen.</summary>
    public class NewModOption
    {
        public string name;
        public string value;
    }

    public NewModPopup() : base("New Mod")
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateNewMod(List<NewModOption> options)
    {
        NewModOption modName = options.Find(o => o.name == "Name");
        NewModOption type = options.Find(o => o.name == "Type");
        EditorSystem.Instance.CreateNewMod(Path.Combine(EditorSystem.ModFolder, modName.value),
            type != null ? (PummelModType)Enum.Parse(typeof(PummelModType), type.value) : PummelModType.Minigame, null);
    }
}

public partial class LoadModPopup : EditorPopup
{
    private EditorAvailableMod m_selectedMod;

    public LoadModPopup(EditorAvailableMod selectedMod) : base("Load Mod")
    {
        m_selectedMod = selectedMod;
    }

    /// <summary>The answer of the delete confirmation: 0 deletes the selected mod.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeleteModResult(int result)
    {
        ModDeletion.Delete(m_selectedMod, result);
    }
}

public partial class MainMenuWidget : MonoBehaviour
{
    private EditorAvailableMod m_selectedMod;

    /// <summary>The answer of the delete confirmation: 0 deletes the selected mod.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeleteModResult(int result)
    {
        ModDeletion.Delete(m_selectedMod, result);
    }
}

internal static class ModDeletion
{
    public static void Delete(EditorAvailableMod mod, int result)
    {
        if (result != 0 || mod == null) return;
        string folder = Path.Combine(EditorSystem.ModFolder, Path.GetFileName(mod.ModFolderName));
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        EditorSystem editor = EditorSystem.Instance;
        if (editor != null) editor.GetAvailableModManager().GetAvailableMods().Remove(mod);
    }
}
