// Stand-in for the Steamworks.NET wrapper (com.rlabrecque.steamworks.net): the Workshop calls
// the publish block patches. Each call is recorded in Calls; no Steam client is reached.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Steamworks
{
    public struct AppId_t
    {
        public static readonly AppId_t Invalid = new AppId_t(0);
        public uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
    }

    public struct PublishedFileId_t
    {
        public static readonly PublishedFileId_t Invalid = new PublishedFileId_t(0);
        public ulong m_PublishedFileId;
        public PublishedFileId_t(ulong value) { m_PublishedFileId = value; }
    }

    public struct UGCUpdateHandle_t
    {
        public static readonly UGCUpdateHandle_t Invalid = new UGCUpdateHandle_t(0xffffffffffffffff);
        public ulong m_UGCUpdateHandle;
        public UGCUpdateHandle_t(ulong value) { m_UGCUpdateHandle = value; }
    }

    public struct UGCQueryHandle_t
    {
        public static readonly UGCQueryHandle_t Invalid = new UGCQueryHandle_t(0xffffffffffffffff);
        public ulong m_UGCQueryHandle;
        public UGCQueryHandle_t(ulong value) { m_UGCQueryHandle = value; }
    }

    public struct SteamAPICall_t
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0x0);
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
    }

    public enum EWorkshopFileType
    {
        k_EWorkshopFileTypeCommunity = 0,
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2,
    }

    public struct CreateItemResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
    }

    public struct SteamUGCQueryCompleted_t
    {
        public UGCQueryHandle_t m_handle;
        public EResult m_eResult;
    }

    public static class SteamUGC
    {
        /// <summary>Every call that reached the stand-in, in order ("CreateItem", ...).</summary>
        internal static readonly List<string> Calls = new List<string>();

        private static ulong s_nextCall = 1;

        private static SteamAPICall_t Record(string call)
        {
            lock (Calls) Calls.Add(call);
            // Handles are 1, 2, 3 and so on, taken from one counter shared by every call, and
            // nothing in this stub ever completes them, unlike Steamworks, which delivers a result
            // such as CreateItemResult_t for each handle.
            return new SteamAPICall_t(s_nextCall++);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType)
        {
            return Record("CreateItem");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID)
        {
            Record("StartItemUpdate");
            // The update handle is simply the published file id, unlike Steam, which hands out its
            // own handle.
            return new UGCUpdateHandle_t(nPublishedFileID.m_PublishedFileId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle)
        {
            Record("SetItemTitle");
            // This always returns true whatever the handle is, while Steamworks returns false for
            // a handle it does not know; the two Set calls below behave the same way.
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder)
        {
            Record("SetItemContent");
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile)
        {
            Record("SetItemPreview");
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote)
        {
            return Record("SubmitItemUpdate");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SteamAPICall_t DeleteItem(PublishedFileId_t nPublishedFileID)
        {
            return Record("DeleteItem");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SteamAPICall_t AddDependency(PublishedFileId_t nParentPublishedFileID, PublishedFileId_t nChildPublishedFileID)
        {
            return Record("AddDependency");
        }
    }

    public static class SteamRemoteStorage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
        {
            lock (SteamUGC.Calls) SteamUGC.Calls.Add("FileWrite");
            // No file is written; the call is only logged in SteamUGC.Calls and always reports
            // success, unlike Steam Remote Storage, which stores the bytes and can fail.
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool FileDelete(string pchFile)
        {
            lock (SteamUGC.Calls) SteamUGC.Calls.Add("FileDelete");
            return true;
        }
    }
}
