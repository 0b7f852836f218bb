// Stand-in for the game's Mod Editor (Assembly-CSharp): the settings part of the editor — loading and saving the
// mod's settings, the scene view camera with its post-processing layer, the volume showing the selected screen effects, and the screen
// grab that stores the scene view as Assets/Textures/Screenshot<N>.jpg in the open mod.
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

public partial class EditorSystem
{
    public PostProcessVolume m_postProcessVolume;
    public Camera m_sceneViewCamera;
    private bool m_willTakePlaymodeScreenshot;
    private bool m_isTakingScreenShot;

    partial void AwakeSettings()
    {
        var camera = new GameObject("Scene View Camera");
        m_sceneViewCamera = camera.AddComponent<Camera>();
        camera.AddComponent<PostProcessLayer>();
        m_postProcessVolume = new GameObject("Post Process Volume").AddComponent<PostProcessVolume>();
    }

    partial void LoadSettings(PummelMod mod)
    {
        mod.ReadSettings();
        // The volume shows the mod's selected screen effects.
        if (mod.postProcess != null) m_postProcessVolume.sharedProfile = mod.postProcess.GetPostProcessProfile();
        if (mod.lighting != null) mod.lighting.ApplyLightingChangesToRenderSettings(true);
    }

    partial void SaveSettings(PummelMod mod)
    {
        mod.WriteSettings();
    }

    /// <summary>Grabs the scene view at the end of the frame and stores it in the open mod as a new
    /// Screenshot&lt;N&gt; texture over the following frames.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeScreenGrab()
    {
        if (m_isTakingScreenShot || CurrentMod == null) return;
        m_isTakingScreenShot = true;
        StartCoroutine(ScreenGrab());
    }

    private IEnumerator ScreenGrab()
    {
        try
        {
            yield return new WaitForEndOfFrame();
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            yield return null;
            // The file goes to the mod that is open when it is written.
            PummelMod mod = CurrentMod;
            if (mod == null) yield break;
            string folder = mod.FullTexturesFolder;
            Directory.CreateDirectory(folder);
            int n = 1;
            while (File.Exists(Path.Combine(folder, "Screenshot" + n + ".jpg"))) n++;
            string path = Path.Combine(folder, "Screenshot" + n + ".jpg");
            File.WriteAllBytes(path, shot.EncodeToJPG());
            yield return null;
            mod.ImportFile(new FileInfo(path), false);
        }
        finally
        {
            m_isTakingScreenShot = false;
        }
    }
}
