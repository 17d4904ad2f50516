/*
 * Keeps a migration's progress in a JSON file in a cache directory: the configs, a forms-sync flag
 * and one state entry per trustee. Callers either resume by passing a file name to Init or start
 * fresh and call Save(true) to create a timestamp-named file. SyncAccountStates merges current
 * users and groups into the entries. The setters and update methods change the shared in-memory
 * AppState and then call Save, which rewrites the whole file. GetApplicationStateFiles scans the
 * directory for files whose work is still unfinished.
 */
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration.LfdsManagement;
using Obnevio.ITrusteeMigration.LfsManagement;
using Obnevio.ITrusteeMigration.Properties;
using Obnevio.ITrusteeMigration.SharedModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AppStateManager
{
    public class AppStateManager<T> : IAppStateManager where T : AccountState, new()
    {
        /// <summary>
        /// Null until Init or Save(true) sets it; while it is null, Save writes nothing and all
        /// changes stay in memory only.
        /// </summary>
        private string _filePath;
        private readonly string _cacheDir;
        internal readonly AppState<T> _appState;
        private readonly ITraceManager _traceManager;

        #region Public Methods

        public AppStateManager(IList<T> accountStates, ITraceManager traceManager, ICacheIO cacheIo)
        {
            // The cache directory is resolved, and created if absent, once at construction; all
            // state files are read from and written to it.
            _cacheDir = cacheIo.CheckCacheDir();
            _appState = new AppState<T>
            {
                AccountStates = accountStates
            };
            _traceManager = traceManager;
        }

        /// <summary>
        /// Initializes the instance's state with the specified AppState file. Call once per instance before using other methods.
        /// </summary>
        /// <param name="filename">AppState file to use to initialize state.</param>
        /// <returns>True if existing AppState is complete, else false.</returns>
        public bool Init(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException(nameof(filename));
            }
            // The name is given without extension, for example "run1" maps to "run1.json" inside
            // the cache directory; a missing file makes File.ReadAllText throw here.
            _filePath = GetFilePathFromFilename(filename);
            _traceManager.Verbose(string.Format(
                Resources.AppStateMgr_RetrievingAppState, _filePath));

            AppState<T> fileCache = DeserializeCacheFromFile(_filePath);
            _appState.LfsConfig = fileCache.LfsConfig;
            _appState.LfdsConfig = fileCache.LfdsConfig;
            _appState.FormsConfigs = fileCache.FormsConfigs;
            _appState.FormsSync = fileCache.FormsSync;
            // Refills the existing AccountStates collection in place instead of assigning the
            // file's collection to it.
            _appState.AccountStates.Clear();
            fileCache.AccountStates.ToList().ForEach(ce => _appState.AccountStates.Add(ce));

            IsExecutionResumed = true;
            // Rewrites the loaded file at once, so it is re-serialized from the in-memory state
            // before any further work.
            Save();

            // Complete only when forms sync is on and no loaded entry has a status ordered before
            // Completed; an empty entry list with FormsSync true counts as complete.
            var appStateIsComplete = _appState.FormsSync &&
                                     !fileCache.AccountStates.Any(ce => ce.TrusteeStatus < TrusteeStatus.Completed);
            _traceManager.Data(Resources.AppStateMgr_RetrievingAppState_Success, _appState);
            return appStateIsComplete;
        }

        public IEnumerable<AppStateFileInfo> GetApplicationStateFiles()
        {
            _traceManager.Verbose(string.Format(
                Resources.AppStateMgr_RetrievingIncompleteAppState, _cacheDir));
            // Paths are sorted as strings; for the timestamp names made by Save(true) this lists
            // files in creation order.
            var files = Directory.GetFiles(_cacheDir, "*.json").OrderBy(fp => fp);
            var cacheFiles = new List<AppStateFileInfo>();

            foreach (var file in files)
            {
                AppState<T> fileCache = DeserializeCacheFromFile(file);
                // A file is listed only if both configs are present and work remains: some entry
                // is in a status from None up to, but not including, Completed; or forms sync is
                // on with no forms configs; or forms sync is on and some Completed entry has fewer
                // recorded forms databases than there are forms configs. When FormsConfigs is null
                // the second clause is already true, so the Count in the third is never read on
                // null.
                var validFileCache = fileCache.LfsConfig != null &&
                                     fileCache.LfdsConfig != null &&
                                     (fileCache.AccountStates.Any(ce => ce.TrusteeStatus >= TrusteeStatus.None && ce.TrusteeStatus < TrusteeStatus.Completed) ||
                                      (fileCache.FormsSync && (fileCache.FormsConfigs == null || fileCache.FormsConfigs.Count == 0)) ||
                                      (fileCache.FormsSync && fileCache.FormsConfigs.Count > 0 &&
                                                               fileCache.AccountStates.Any(ce => ce.TrusteeStatus == TrusteeStatus.Completed &&
                                                                                                 (ce.FormsDbs == null ||
                                                                                                 ce.FormsDbs.Count < fileCache.FormsConfigs.Count))));
                if (validFileCache)
                {
                    var fileName = Path.GetFileNameWithoutExtension(file);

                    LfsConfig lfsConfig = fileCache.LfsConfig;
                    LfdsConfig lfdsConfig = fileCache.LfdsConfig;

                    // Parentheses are stripped from the organization for display, so "(Sales)"
                    // becomes "Sales"; a null organization leaves an empty last segment.
                    var targetOrg = lfdsConfig.loginOrganization?.Replace("(", string.Empty).Replace(")", string.Empty);

                    cacheFiles.Add(new AppStateFileInfo
                    {
                        Filename = fileName,
                        SourceInfo = $"{lfsConfig.ServerName}.{lfsConfig.DatabaseName}",
                        TargetInfo = $"{lfdsConfig.serverName}.{lfdsConfig.database}.{targetOrg}",
                    });
                }
            }

            _traceManager.Data(Resources.AppStateMgr_RetrievingIncompleteAppState_Successs, cacheFiles);
            return cacheFiles;
        }

        public bool IsExecutionResumed { get; private set; }

        /// <summary>
        /// Each setter persists at once through Save, which only writes once a file path exists.
        /// </summary>
        public LfsConfig LfsConfig
        {
            get => _appState.LfsConfig;
            set
            {
                _appState.LfsConfig = value;
                Save();
            }
        }

        public LfdsConfig LfdsConfig
        {
            get => _appState.LfdsConfig;
            set
            {
                _appState.LfdsConfig = value;
                Save();
            }
        }

        public IList<FormsConfig> FormsConfigs
        {
            get => _appState.FormsConfigs;
            set
            {
                _appState.FormsConfigs = value;
                Save();
            }
        }

        public bool FormsSync
        {
            get => _appState.FormsSync;
            set
            {
                _appState.FormsSync = value;
                Save();
            }
        }

        /// <summary>
        /// Users, then groups, then entries no longer present are updated, and the file is written
        /// once at the end instead of after every entry.
        /// </summary>
        public void SyncAccountStates(LfsTrustees lfsTrustees)
        {
            SyncUserStates(lfsTrustees.Users);
            SyncGroupStates(lfsTrustees.Groups);
            SyncMissingStates(lfsTrustees);
            Save();
        }

        #endregion Public Methods

        #region Internal Methods

        internal void SyncUserStates(IEnumerable<UserData> users)
        {
            _traceManager.Verbose(Resources.AppStateMgr_SyncLfsUserDataToAppState);
            foreach (var user in users)
            {
                _traceManager.Data(Resources.AppStateMgr_SyncLfsUserDataToAppState_LfsUserId, user.Sid);
                var userSid = user.Sid;
                // Matches on exact, case-sensitive SID and on type User; SingleOrDefault throws if
                // two user entries share a SID.
                T existingCacheEntry = _appState.AccountStates.SingleOrDefault(x => x.LFSSID == userSid &&
                    x.TrusteeType == TrusteeType.User);

                // A user is marked Skip if disabled, if the name is exactly "FORMSUSER$", or if
                // its trustee id is 2.
                var userWillBeSkipped = user.IsDisabled ||
                                            user.UserName.Equals("FORMSUSER$", StringComparison.Ordinal) ||
                                            user.TrusteeId == 2;

                if (existingCacheEntry == null)
                {
                    _traceManager.Verbose(Resources.AppStateMgr_SyncLfsUserDataToAppState_NotFound);

                    var accountState = new T
                    {
                        TrusteeId = user.TrusteeId,
                        LFSSID = userSid,
                        Username = user.UserName,
                        TrusteeStatus = userWillBeSkipped ? TrusteeStatus.Skip : TrusteeStatus.None,
                        IsLicensed = null,
                        TrusteeType = TrusteeType.User,
                        IsAdmin = user.IsAdmin,
                        IsDisabled = user.IsDisabled,
                        UserData = user,
                    };
                    _appState.AccountStates.Add(accountState);
                    _traceManager.Verbose(Resources.AppStateMgr_SyncLfsUserDataToAppState_UserAdded);
                }
                else
                {
                    _traceManager.Verbose(string.Format(Resources.AppStateMgr_SyncLfsUserDataToAppState_Found,
                        existingCacheEntry.TrusteeStatus));
                    // Only entries that have not reached Creating are refreshed; later ones are
                    // left untouched so work already done in the target is kept.
                    if (existingCacheEntry.TrusteeStatus < TrusteeStatus.Creating)
                    {
                        existingCacheEntry.TrusteeId = user.TrusteeId;
                        existingCacheEntry.Username = user.UserName;
                        existingCacheEntry.IsLicensed = null; // licenses may have changed
                        existingCacheEntry.TrusteeType = TrusteeType.User;
                        // The current status is kept unless the user now qualifies for skipping,
                        // so an entry already at Skip stays Skip even if the user no longer
                        // qualifies.
                        existingCacheEntry.TrusteeStatus = userWillBeSkipped ? TrusteeStatus.Skip : existingCacheEntry.TrusteeStatus;
                        existingCacheEntry.IsAdmin = user.IsAdmin;
                        existingCacheEntry.IsDisabled = user.IsDisabled;
                        existingCacheEntry.UserData = user;
                        // Duplicate handling, rename and conflicting emails are cleared so they
                        // are worked out again from the fresh user data.
                        existingCacheEntry.DupAction = null;
                        existingCacheEntry.RenamedUsername = null;
                        existingCacheEntry.Emails = null;
                        _traceManager.Verbose(Resources.AppStateMgr_SyncLfsUserDataToAppState_Syncd);
                    }
                    else
                    {
                        _traceManager.Verbose(Resources.AppStateMgr_SyncLfsUserDataToAppState_AlreadyCreated);
                    }
                }
            }

            _traceManager.Verbose(Resources.AppStateMgr_SyncLfsUserDataToAppState_Complete);
        }

        internal void SyncGroupStates(IEnumerable<GroupData> groups)
        {
            _traceManager.Verbose(Resources.AppStateMgr_SyncLfsGroupsToAppState);
            foreach (var group in groups)
            {
                var sid = group.GroupSid;
                // Groups are matched like users, by exact SID and type Group.
                T existingCacheEntry = _appState.AccountStates.SingleOrDefault(x => x.LFSSID == sid &&
                    x.TrusteeType == TrusteeType.Group);

                if (existingCacheEntry == null)
                {
                    _traceManager.Verbose(Resources.AppStateMgr_SyncLfsGroupsToAppState_NotFound);

                    // Groups are never skipped: new ones always start at None and are never
                    // admins.
                    var accountState = new T
                    {
                        TrusteeId = group.GroupTrusteeId,
                        LFSSID = sid,
                        Username = group.GroupName,
                        TrusteeStatus = TrusteeStatus.None,
                        IsLicensed = null,
                        TrusteeType = TrusteeType.Group,
                        IsAdmin = false,
                        GroupData = group,
                    };
                    _appState.AccountStates.Add(accountState);
                    _traceManager.Verbose(Resources.AppStateMgr_SyncLfsGroupsToAppState_Added);
                }
                else
                {
                    _traceManager.Verbose(
                        string.Format(Resources.AppStateMgr_SyncLfsGroupsToAppState_Found, existingCacheEntry.TrusteeStatus));
                    // As with users, only entries before Creating are refreshed; unlike users,
                    // Emails is not reset for groups.
                    if (existingCacheEntry.TrusteeStatus < TrusteeStatus.Creating)
                    {
                        existingCacheEntry.TrusteeId = group.GroupTrusteeId;
                        existingCacheEntry.Username = group.GroupName;
                        existingCacheEntry.IsLicensed = null; // Reset and derive license again
                        existingCacheEntry.TrusteeType = TrusteeType.Group;
                        existingCacheEntry.IsAdmin = false;
                        existingCacheEntry.GroupData = group;
                        existingCacheEntry.DupAction = null;
                        existingCacheEntry.RenamedUsername = null;
                        _traceManager.Verbose(Resources.AppStateMgr_SyncLfsGroupsToAppState_Syncd);
                    }
                    else
                    {
                        _traceManager.Verbose(Resources.AppStateMgr_SyncLfsGroupsToAppState_GroupCreated);
                    }
                }
            }

            _traceManager.Verbose(Resources.AppStateMgr_SyncLfsGroupsToAppState_Complete);
        }

        internal void SyncMissingStates(LfsTrustees lfsTrustees)
        {
            // One list holds both user and group SIDs, so an entry is treated as present when its
            // SID matches either kind, whatever its own type.
            var lfsTrusteeSids = new List<string>();
            lfsTrusteeSids.AddRange(lfsTrustees.Users.Select(x => x.Sid));
            lfsTrusteeSids.AddRange(lfsTrustees.Groups.Select(x => x.GroupSid));

            _traceManager.Verbose(Resources.AppStateMgr_UpdatingAppStateNotInLfs);
            foreach (T cacheEntry in _appState.AccountStates)
            {
                if (lfsTrusteeSids.Contains(cacheEntry.LFSSID))
                {
                    continue;
                }
                _traceManager.Verbose(string.Format(
                    Resources.AppStateMgr_UpdatingAppStateNotInLfs_AppStateLfsSid, cacheEntry.LFSSID));

                // Only entries still at None become NotFound; entries that have progressed, or are
                // Skip, keep their status even though the trustee is gone.
                if (cacheEntry.TrusteeStatus == TrusteeStatus.None)
                {
                    var status = TrusteeStatus.NotFound;
                    _traceManager.Verbose(string.Format(
                        Resources.AppStateMgr_UpdatingAppStateNotInLfs_StatusChange, cacheEntry.TrusteeStatus,
                        status));
                    cacheEntry.TrusteeStatus = status;
                }
                else
                {
                    _traceManager.Verbose(string.Format(
                        Resources.AppStateMgr_UpdatingAppStateNotInLfs_NoChange, cacheEntry.TrusteeStatus));
                }
            }
            _traceManager.Verbose(Resources.AppStateMgr_UpdatingAppStateNotInLfs_Success);
        }

        #endregion Internal Methods

        #region Private Methods
        
        private AppState<T> DeserializeCacheFromFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            // Reads the whole file at once; a missing file throws and stops the caller.
            var fileText = File.ReadAllText(filePath);
            return JsonConvert.DeserializeObject<AppState<T>>(fileText);
        }

        #endregion Private methods

        #region Update state methods

        public void Save(bool newFile = false)
        {
            // A new timestamped file is created only when none is set yet; if Init or an earlier
            // Save(true) already chose a path, that file is kept.
            if (newFile && string.IsNullOrEmpty(_filePath))
            {
                // Name is the UTC time down to milliseconds as 17 digits, so files sort by
                // creation time and two saves within the same millisecond would share a name.
                string filename = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                _filePath = GetFilePathFromFilename(filename);
                _traceManager.Verbose(string.Format(Resources.AppStateMgr_AppStatePersistanceFile, _filePath));
            }

            if (!string.IsNullOrEmpty(_filePath))
            {
                _traceManager.Verbose(Resources.AppStateMgr_UpdatedCacheFile);
                // The full state is serialized and overwrites the file each time; nothing is
                // appended.
                var serializeObject = JsonConvert.SerializeObject(_appState);
                File.WriteAllText(_filePath, serializeObject);
                _traceManager.Verbose(Resources.AppStateMgr_AppStateSavedToFile);
            }
        }

        private string GetFilePathFromFilename(string filename)
        {
            return Path.Combine(_cacheDir, $"{filename}.json");
        }

        /// <summary>
        /// Records one forms database as "server:database" on the entry; calling it twice with the
        /// same pair adds two items, and the count is what GetApplicationStateFiles compares with
        /// the number of forms configs.
        /// </summary>
        public void AddSucceedFormsDb(string lfsSid, string serverName, string database)
        {
            var formsDb = $"{serverName}:{database}";
            // Unlike the sync methods, lookups here ignore case and trustee type; Single throws if
            // no entry or more than one entry matches.
            var entry = _appState.AccountStates.Single(x => string.Equals(x.LFSSID, lfsSid, StringComparison.OrdinalIgnoreCase));
            if (entry.FormsDbs == null)
            {
                entry.FormsDbs = new List<string>();
            }
            entry.FormsDbs.Add(formsDb);
            _traceManager.Data(Resources.AppStateMgr_FormsDB_Success, new { LFSSID = lfsSid, FormDB = formsDb });
            Save();
        }

        public void TrusteeMerged(string LFSSID, string LFDSSID)
        {
            if (string.IsNullOrEmpty(LFSSID))
            {
                throw new ArgumentException(Resources.AppStateMgr_InvalidArgument, nameof(LFSSID));
            }
            if (string.IsNullOrEmpty(LFDSSID))
            {
                throw new ArgumentException(Resources.AppStateMgr_InvalidArgument, nameof(LFDSSID));
            }
            // A merged trustee is bound to the existing target SID and any earlier rename is
            // dropped.
            var existing = _appState.AccountStates.Single(x => string.Equals(x.LFSSID, LFSSID, StringComparison.OrdinalIgnoreCase));
            var status = TrusteeStatus.Merged;
            existing.TrusteeStatus = status;
            existing.LFDSSID = LFDSSID;
            var dupAction = DupAction.Merged;
            existing.DupAction = dupAction;
            existing.RenamedUsername = null;
            _traceManager.Data(Resources.AppStateMgr_AppStateAccountUpdate, new { LFSSID, status, LFDSSID, dupAction });
            Save();
        }

        public void TrusteeRenamed(string LFSSID, string newName)
        {
            if (string.IsNullOrEmpty(LFSSID))
            {
                throw new ArgumentException(Resources.AppStateMgr_InvalidArgument, nameof(LFSSID));
            }
            if (string.IsNullOrEmpty(newName))
            {
                throw new ArgumentException(Resources.AppStateMgr_InvalidArgument, nameof(newName));
            }
            var existing = _appState.AccountStates.Single(x => string.Equals(x.LFSSID, LFSSID, StringComparison.OrdinalIgnoreCase));
            // A rename sends the entry back to None and clears its target SID, keeping the new
            // name in RenamedUsername.
            var status = TrusteeStatus.None;
            existing.TrusteeStatus = status;
            existing.LFDSSID = null;
            var dupAction = DupAction.Renamed;
            existing.DupAction = dupAction;
            existing.RenamedUsername = newName;
            _traceManager.Data(Resources.AppStateMgr_AppStateAccountUpdate, new { LFSSID, status, dupAction, newName });
            Save();
        }

        public void AddConflictingEmails(string lfsSid, List<string> emails)
        {
            var existing = _appState.AccountStates.Single(x => string.Equals(x.LFSSID, lfsSid, StringComparison.OrdinalIgnoreCase));
            // Stores a copy of the list, so later changes to the caller's list do not reach the
            // saved state.
            existing.Emails = new List<string>(emails);
            Save();
        }

        /// <summary>
        /// Partial update: only arguments that are non-null, or non-empty for strings, are applied,
        /// so this method cannot clear a field back to null.
        /// </summary>
        public void UpdateAccountState(string lfsSid, TrusteeStatus? status = null, string lfdsSid = null, bool? isLicensed = null,
            DupAction? dupAction = null, string newName = null, Exception error = null)
        {
            T existing = _appState.AccountStates.Single(x => string.Equals(x.LFSSID, lfsSid, StringComparison.OrdinalIgnoreCase));

            if (status != null)
            {
                existing.TrusteeStatus = status.Value;
            }
            if (!string.IsNullOrEmpty(lfdsSid))
            {
                existing.LFDSSID = lfdsSid;
            }
            if (isLicensed != null)
            {
                existing.IsLicensed = isLicensed.Value;
            }
            if (dupAction != null)
            {
                existing.DupAction = dupAction.Value;
            }
            if (!string.IsNullOrEmpty(newName))
            {
                existing.RenamedUsername = newName;
            }
            if (error != null)
            {
                existing.Error = error;
            }
            // The trace omits the error, which is still stored on the entry and saved.
            _traceManager.Data(Resources.AppStateMgr_AppStateAccountUpdate, new { lfsSid, status, lfdsSid, isLicensed, dupAction, newName });
            Save();
        }

        public void ClearErrors()
        {
            // Errors are cleared in memory only; they reach the file with the next call that
            // saves.
            foreach (T entry in _appState.AccountStates)
            {
                entry.Error = null;
            }
        }

        #endregion Update state methods
    }
}
