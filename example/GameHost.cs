using System;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace PummelPartyMcp.Example
{
    /// <summary>
    /// The host's part around the plug-in: the paths and version the game reports, the Mod Editor
    /// opening and closing, the mod loader creating the plug-in, and the frames.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        public const string GameVersion = "1.14.1k";

        public GameHost(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            Paths.ConfigPath = Path.Combine(DataDir, "BepInEx", "config");
            Application.persistentDataPath = Path.Combine(DataDir, "persistent");
            Application.version = GameVersion;
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Application.persistentDataPath);
        }

        public string DataDir { get; }

        public PummelPartyMcpPlugin Plugin { get; private set; }

        /// <summary>
        /// Loads the plug-in as the mod loader does: a GameObject with the plug-in component.
        /// </summary>
        public void LoadPlugin()
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<PummelPartyMcpPlugin>();
        }

        public void OpenEditor()
        {
            if (EditorSystem.Instance == null)
            {
                new GameObject("EditorSystem").AddComponent<EditorSystem>();
            }
            SceneManager.LoadScene("ModEditorScene");
        }

        public void CloseEditor()
        {
            EditorSystem editor = EditorSystem.Instance;
            if (editor != null)
            {
                Object.Destroy(editor.gameObject);
            }
            SceneManager.LoadScene("MainMenu");
        }

        public void Frame()
        {
            EngineLoop.Frame();
        }

        /// <summary>
        /// Presses the Workshop Publish button on the open mod; true when the publish ran.
        /// </summary>
        public bool Publish()
        {
            EditorSystem editor = EditorSystem.Instance;
            return WorkshopPopup.PressPublish(editor == null ? null : editor.CurrentMod);
        }

        public void Dispose()
        {
            EngineLoop.Quit();
        }
    }
}
