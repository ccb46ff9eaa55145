/*
 * Defines the service contract for local and remote user accounts, sign-in and sign-out, syncing
 * with a server, server settings, and reading and editing a user's books, packs and cards.
 * Sign-in, sync and config-save methods pair a success flag with an error or message string. Sync
 * state is pushed to callbacks registered through SubscribeToSyncState and can also be polled
 * through GetCurrentSyncState. The service is disposable, so whoever creates it owns its disposal.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrinoRex.Core
{
    /// <summary>
    /// 同步状态
    /// </summary>
    public enum SyncState
    {
        /// <summary>
        /// Idle is the first member with value 0, so it is also the default of an uninitialized
        /// SyncState.
        /// </summary>
        Idle,
        Connecting,
        Uploading,
        Downloading,
        Processing,
        Completed,
        Error
    }

    public interface ILegacyUserSyncService : IDisposable
    {
        // 本地用户管理
        Task SyncFromLegacyAsync(string? preferredUid = null);
        /// <summary>
        /// All four avatar methods take an int index; only GetAvatarUrl is synchronous and takes no
        /// uid.
        /// </summary>
        Task SaveAvatarAsync(string uid, int index, string sourcePath);
        Task SetCurrentAvatarIndexAsync(string uid, int index);
        string GetAvatarUrl(int index);
        Task<string> GetAvatarBase64Async(string uid, int index);
        Task<List<LocalUserInfo>> GetAllUsersAsync();
        Task<bool> DeleteUserAsync(string uid);
        /// <summary>
        /// Both last-used getters may return null, so callers need a fallback.
        /// </summary>
        string? GetLastUsedUid();
        string? GetLastRemoteEmail();

        // 登录/登出
        Task<(bool success, string? error)> SignInLocalUserAsync(string uid);
        /// <summary>
        /// Remembering the password is opt-in: rememberPassword defaults to false.
        /// </summary>
        Task<(bool success, string? error)> SignInRemoteUserAsync(string email, string password, bool rememberPassword = false);
        Task<(bool success, string? error)> SignInAsGuestAsync();
        Task<(bool success, string? error)> AddNewUserOidcAsync();
        Task<(bool success, string? error)> TryAutoSignInAsync();
        Task<(bool success, string? error)> ResetPasswordViaOidcAsync(string uid);
        Task LogoutAsync();

        // 同步操作
        Task<(bool success, string message)> SyncNowAsync();
        /// <summary>
        /// SyncInAsync and SyncOutAsync take an optional force flag that defaults to false;
        /// SyncNowAsync takes none.
        /// </summary>
        Task<(bool success, string message)> SyncInAsync(bool force = false);
        Task<(bool success, string message)> SyncOutAsync(bool force = false);
        DateTime? GetLastSyncTime();
        bool GetAutoSyncEnabled();
        void SetAutoSyncEnabled(bool enabled);
        void SubscribeToSyncState(Action<SyncState> callback);
        /// <summary>
        /// Removal takes a delegate, so keep the same callback instance that was subscribed.
        /// </summary>
        void UnsubscribeFromSyncState(Action<SyncState> callback);
        SyncState GetCurrentSyncState();

        // 服务器配置
        Task<ServerConfigModel> GetServerConfigAsync();
        Task<(bool success, string? error)> SaveServerConfigAsync(ServerConfigModel config);

        // 事件
        event Action? OnDataChanged;
        /// <summary>
        /// The four progress arguments are unnamed in this signature; only the third is numeric.
        /// </summary>
        event Action<string, string, double, string>? OnExtractVocabularyProgress;

        // Dashboard
        Task<EasyRoteDashboardData?> GetDashboardDataAsync(string uid);
        /// <summary>
        /// Both filters default to null, and the kbiid filter is a nullable int.
        /// </summary>
        Task<ReviewSummaryData?> GetReviewSummaryDataAsync(string uid, int? kbiid = null, string? bkid = null);
        Task<KbookDetailModel?> GetKbookDetailAsync(string uid, string bkid);

        // 列表查询
        Task<List<KbookInfoModel>> GetReviewKbaseTabsAsync(string uid);
        Task<List<KbookInfoModel>> GetFavKbooksAsync(string uid);
        Task<List<KbookInfoModel>> GetUmKbooksAsync(string uid);
        Task<List<KbookInfoModel>> GetKbooksAsync(string uid, string type);
        Task<List<KbookInfoModel>> GetKbooksByBkidsAsync(string uid, List<string> bkids);
        Task<List<SxKataModel>> GetKatasAsync(string? parentId = null);
        /// <summary>
        /// Unlike the nullable kbiid in GetReviewSummaryDataAsync, kbiidFilter uses -1 as its
        /// default.
        /// </summary>
        Task<List<SxKpackModel>> GetKpacksAsync(string uid, string? nameFilter = null, int kbiidFilter = -1, bool onlyDicts = false);
        Task<List<SxLangPackModel>> GetLangPacksAsync(string uid, string? nameFilter = null);
        Task<string?> GetFavsIdAsync(string uid);

        // 词卡核心
        Task<SxKitemListResult> GetKitemsAsync(string uid, string bkid, int startIndex, int count, string? textFilter = null, List<int>? kbiidsFilter = null);
        Task<SxKitemDetailResult> GetKitemByIdAsync(string uid, string bkid, string kitemId);
        Task<List<string>> GetPicKitemImageUrlsAsync(string uid, string bkid, string kitemId);
        Task<string?> GetVocabWordPicUrlAsync(string uid, string bkid, string kitemId);
        Task<string?> GetListenKitemAudioUrlAsync(string uid, string bkid, string kitemId);
        Task<string?> GetAuditionKitemAudioUrlAsync(string uid, string bkid, string kitemId);
        Task<string?> GetOralKitemAudioUrlAsync(string uid, string bkid, string kitemId);

        // 管理操作
        Task<SxKbookPackState> GetKbookPackStateAsync(string uid, string bkid);
        /// <summary>
        /// Pack, book and card edits report only a bool; ExtractVocabularyAsync also returns a
        /// message.
        /// </summary>
        Task<bool> InstallKbookPackAsync(string uid, string bkid);
        Task<bool> UninstallKbookPackAsync(string uid, string bkid);
        Task<bool> RenameKbookAsync(string uid, string bkid, string newName);
        Task<bool> CreateKitemAsync(string uid, string bkid, string question, string answer);
        Task<bool> UpdateKbookTextAsync(string uid, string bkid, string text);
        Task<(bool success, string message)> ExtractVocabularyAsync(string uid, string bkid);
        Task<bool> ToggleFavKbookAsync(string uid, string bkid);
        Task<bool> DeleteKbookAsync(string uid, string bkid);
    }
}
