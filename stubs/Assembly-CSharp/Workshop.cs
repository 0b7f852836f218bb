// Stand-in for the game's Steam Workshop publishing (Assembly-CSharp): the Publish button's popup, the
// installer that creates and updates the Workshop item through SteamUGC, and the browser's delete.
using System.IO;
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

public partial class WorkshopPopup : EditorPopup
{
    private bool m_isPublishing;

    public WorkshopPopup() : base("Workshop")
    {
    }

    /// <summary>Presses the popup's Publish button for <paramref name="mod"/>; true when the publish ran.</summary>
    public static bool PressPublish(PummelMod mod)
    {
        var popup = new WorkshopPopup();
        popup.PublishMod(mod);
        return popup.m_isPublishing;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PublishMod(PummelMod mod)
    {
        m_isPublishing = true;
        Debug.Log("Workshop: publishing '" + (mod != null ? mod.GetModName() : "(no mod)") + "'");
        new WorkshopModInstaller(mod).PublishItem();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetPublishFileIdAndRetryPublish(PummelMod mod)
    {
        if (mod != null && mod.workshopItem != null) mod.workshopItem.publishedFileId = ModWorkshopItem.DefaultWorkshopID;
        PublishMod(mod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeleteBlankWorkshopItemOnFailedPublish(PummelMod mod)
    {
        if (mod == null || mod.workshopItem == null || mod.workshopItem.publishedFileId == ModWorkshopItem.DefaultWorkshopID) return;
        // SteamUGC.DeleteItem only starts the deletion, and its DeleteItemResult_t comes back
        // later through a CallResult. This stub never reads that result, so the next line clears
        // the stored id whether or not the delete succeeds.
        SteamUGC.DeleteItem(new PublishedFileId_t(mod.workshopItem.publishedFileId));
        mod.workshopItem.publishedFileId = ModWorkshopItem.DefaultWorkshopID;
    }
}

public partial class WorkshopModInstaller
{
    private static readonly AppId_t s_appId = new AppId_t(880940);
    private static ulong s_nextFileId = 1000;

    private readonly PummelMod m_mod;

    public WorkshopModInstaller(PummelMod mod)
    {
        m_mod = mod;
    }

    /// <summary>Creates the Workshop item on the first publish, then updates its content.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PublishItem()
    {
        ulong id = m_mod != null && m_mod.workshopItem != null ? m_mod.workshopItem.publishedFileId : ModWorkshopItem.DefaultWorkshopID;
        if (id != ModWorkshopItem.DefaultWorkshopID)
        {
            BeginUGCItemContentUpdate(new PublishedFileId_t(id));
            return;
        }
        // SteamUGC.CreateItem in Steamworks.NET only starts the request and returns a
        // SteamAPICall_t, and the real result reaches a CallResult<CreateItemResult_t> later, once
        // SteamAPI.RunCallbacks runs. This stub drops that handle and hands OnCreateItem a made-up
        // id from a counter that starts at 1000 for each run, so the first publish gets 1000 and
        // the next one gets 1001.
        SteamUGC.CreateItem(s_appId, EWorkshopFileType.k_EWorkshopFileTypeCommunity);
        // The stand-in Steam answers at once.
        OnCreateItem(new CreateItemResult_t { m_eResult = EResult.k_EResultOK, m_nPublishedFileId = new PublishedFileId_t(s_nextFileId++) }, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCreateItem(CreateItemResult_t result, bool ioFailure)
    {
        if (ioFailure || result.m_eResult != EResult.k_EResultOK) return;
        if (m_mod != null && m_mod.workshopItem != null) m_mod.workshopItem.publishedFileId = result.m_nPublishedFileId.m_PublishedFileId;
        BeginUGCItemContentUpdate(result.m_nPublishedFileId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUGCItemContentUpdate(PublishedFileId_t fileId)
    {
        UGCUpdateHandle_t handle = SteamUGC.StartItemUpdate(s_appId, fileId);
        if (m_mod != null)
        {
            SteamUGC.SetItemTitle(handle, m_mod.GetModName());
            SteamUGC.SetItemContent(handle, m_mod.GetModPath());
        }
        // SubmitItemUpdate in Steamworks.NET returns a SteamAPICall_t, and the upload's outcome
        // arrives later as a SubmitItemUpdateResult_t. This stub throws that handle away, so the
        // code here never learns whether the update succeeded.
        SteamUGC.SubmitItemUpdate(handle, "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitItemUpdate(UGCQueryHandle_t queryHandle)
    {
        if (m_mod != null && m_mod.workshopItem != null)
            BeginUGCItemContentUpdate(new PublishedFileId_t(m_mod.workshopItem.publishedFileId));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSteamUpdateUGCQuery(SteamUGCQueryCompleted_t result, bool ioFailure)
    {
        if (ioFailure || result.m_eResult != EResult.k_EResultOK) return;
        SetUGCPreviewFiles(result.m_handle, m_mod);
        SubmitItemUpdate(result.m_handle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetUGCPreviewFiles(UGCQueryHandle_t queryHandle, PummelMod mod)
    {
        if (mod == null || mod.workshopItem == null) return;
        UGCUpdateHandle_t handle = SteamUGC.StartItemUpdate(s_appId, new PublishedFileId_t(mod.workshopItem.publishedFileId));
        SteamUGC.SetItemPreview(handle, Path.Combine(mod.GetModPath(), "Data", "Preview.jpg"));
    }
}

public partial class WorkshopBrowserItem
{
    private readonly PublishedFileId_t m_fileId;

    public WorkshopBrowserItem(PublishedFileId_t fileId)
    {
        m_fileId = fileId;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Delete()
    {
        SteamUGC.DeleteItem(m_fileId);
    }
}
