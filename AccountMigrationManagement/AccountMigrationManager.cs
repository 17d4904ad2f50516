/*
 * Migrates user and group trustees from an Lfs store into an Lfds directory, then into configured
 * forms databases, and records every step through the app state manager. A caller passes the
 * trustees to init first. DuplicateNameValidation then loads the directory members and reports
 * name clashes, which SolveDuplicateName settles by rename or merge; ValidateNewName checks
 * candidate names against the same loaded data. DoWork moves each pending account state through a
 * chain of TrusteeStatus steps, recording a failure on that state and continuing. FormsConnection
 * opens one utility per server and database, and StartFormsMigration lazily runs each completed
 * account through all of them.
 */
using FormsMigrationUtility;
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration.LfdsManagement;
using Obnevio.ITrusteeMigration.LfsManagement;
using Obnevio.ITrusteeMigration.Properties;
using Obnevio.ITrusteeMigration.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace AccountMigrationManagement
{
    /// <summary>
    /// Generic over the account state type so that the states passed in can be filtered by
    /// TrusteeStatus, TrusteeType and the SID fields the AccountState members expose.
    /// </summary>
    public class AccountMigrationManager<T> : IAccountMigrationManager where T : AccountState
    {
        private readonly ILfsManager _lfsManager;
        private readonly ILfdsManager _lfdsManager;
        private readonly IAppStateManager _appStateManager;
        /// <summary>
        /// Trustees that will be written to Lfds. It is set by init and replaced by
        /// SolveDuplicateName, so init must run before SolveDuplicateName reads its Users and
        /// Groups.
        /// </summary>
        private LfsTrustees _dataSaveToLfds;
        /// <summary>
        /// Directory members per organization. It stays null until DuplicateNameValidation loads
        /// it, and ValidateNewName checks nothing while it is null.
        /// </summary>
        private List<OrganizationMemberData> _lfdsOrgData;
        private readonly IList<T> _accountStates;
        private readonly ITraceManager _traceManager;
        /// <summary>
        /// Kept in step with _formsConfigs: FormsConnection adds to both lists only after the
        /// utility is built without error.
        /// </summary>
        private List<FormsMigrationUtility.FormsMigrationUtility> _formsMigrations;
        private List<FormsConfig> _formsConfigs;
        public AccountMigrationManager(ILfsManager lfsManager, ILfdsManager lfdsManager, IAppStateManager appStateManager, ITraceManager traceManager, IList<T> accountStates)
        {
            _lfsManager = lfsManager;
            _lfdsManager = lfdsManager;
            _appStateManager = appStateManager;
            _lfdsOrgData = null;
            _traceManager = traceManager;
            _accountStates = accountStates;
            _formsMigrations = new List<FormsMigrationUtility.FormsMigrationUtility>();
            _formsConfigs = new List<FormsConfig>();
        }

        /// <summary>
        /// Stores the trustees for the later duplicate resolution and hands them to the app state
        /// manager so the account states match them.
        /// </summary>
        public void init(LfsTrustees dataSaveToLfds)
        {
            _dataSaveToLfds = dataSaveToLfds;
            _appStateManager.SyncAccountStates(dataSaveToLfds);
        }

        /// <summary>
        /// Returns false when newName equals, case-insensitively, any user or group name in a
        /// loaded organization, or the Username of a user or group account state still below
        /// LfdsAccountCreated. For example, "Sales" is refused if an organization already has a
        /// group named "sales".
        /// </summary>
        public bool ValidateNewName(string newName)
        {
            // Before DuplicateNameValidation has run there is no directory data, and the method
            // accepts any name without looking at the account states either.
            if (_lfdsOrgData == null)
                return true;
            foreach (OrganizationMemberData orgData in _lfdsOrgData)
            {
                if (orgData.Users.Count(u => u.Name.ToLower() == newName.ToLower()) > 0)
                {
                    return false;
                }
                if (orgData.Groups.Count(u => u.Name.ToLower() == newName.ToLower()) > 0)
                {
                    return false;
                }
            }
            // Only trustees not yet created in Lfds are compared, because those are the ones whose
            // names are still open to change.
            var users = _accountStates.Where(e => e.TrusteeType == TrusteeType.User && e.TrusteeStatus < TrusteeStatus.LfdsAccountCreated);
            var groups = _accountStates.Where(e => e.TrusteeType == TrusteeType.Group && e.TrusteeStatus < TrusteeStatus.LfdsAccountCreated);
            if (users.Count(u => u.Username.ToLower() == newName.ToLower()) > 0 || groups.Count(u => u.Username.ToLower() == newName.ToLower()) > 0)
                return false;
            return true;

        }
        /// <summary>
        /// True when the name contains a single quote, double quote, asterisk or question mark
        /// anywhere, or ends with a dollar sign. For example, "a*b" and "svc$" break the rule,
        /// while "sv$c" does not.
        /// </summary>
        private static bool BreaksNamingRule(string name)
        {
            Regex re = new Regex("['\"\\*\\?]|\\$$");
            return re.IsMatch(name);
        }
        /// <summary>
        /// DuplicateNameValidation here to split duplicate name Users,Groups into two collections
        /// </summary>
        public Tuple<ObservableCollection<DuplicateNameModel>, ObservableCollection<DuplicateNameModel>> DuplicateNameValidation()
        {
            // Also caches the directory data in _lfdsOrgData, which ValidateNewName later relies
            // on.
            _lfdsOrgData = _lfdsManager.GetTrusteesWithinOrganization();

            // Only trustees below LfdsAccountCreated are checked, because trustees already created
            // in the directory have no pending name to clash.
            var users = _accountStates.Where(e => e.TrusteeType == TrusteeType.User && e.TrusteeStatus < TrusteeStatus.LfdsAccountCreated);
            var groups = _accountStates.Where(e => e.TrusteeType == TrusteeType.Group && e.TrusteeStatus < TrusteeStatus.LfdsAccountCreated);
            var dupUserList = new ObservableCollection<DuplicateNameModel>();
            // Each pending user gets at most one entry. Inside the organization loop, checks run
            // in this order: invalid name, then same-name directory user, then same-name directory
            // group. The first hit adds an entry and breaks out of the loop.
            foreach (T user in users)
            {
                // With no organizations loaded, this loop never runs, so no entries are reported
                // at all, not even for invalid names.
                foreach (OrganizationMemberData orgData in _lfdsOrgData)
                {
                    // The naming rule does not depend on the organization. It therefore fires in
                    // the first organization iterated, and that organization's path is the one
                    // recorded.
                    if (BreaksNamingRule(user.Username))
                    {
                        dupUserList.Add(new DuplicateNameModel
                        {
                            LfsSid = user.LFSSID,
                            LfdsSid = null,
                            Name = user.Username,
                            Reason = "Invalid Name",
                            OrganizationPath = orgData.OrganizationPath,
                            ActionOptions = new ObservableCollection<string> { "Rename" },
                            Action = "Rename"
                        });
                        break;
                    }
                    // The match ignores case, so a local user "jsmith" meets a directory user
                    // "JSmith". Only a user-to-user clash offers Merge, and Merge is chosen by
                    // default.
                    var existingUser = orgData.Users.FirstOrDefault(u => u.Name.ToLower() == user.Username.ToLower());
                    if (existingUser != null)
                    {
                        dupUserList.Add(new DuplicateNameModel
                        {
                            LfsSid = user.LFSSID,
                            LfdsSid = existingUser.SID,
                            Name = user.Username,
                            Reason = "Duplicate Name",
                            OrganizationPath = orgData.OrganizationPath,
                            ActionOptions = new ObservableCollection<string> { "Merge", "Rename" },
                            Action = "Merge"
                        });
                        break;
                    }
                    // A user whose name matches a directory group cannot be merged into it, so
                    // Rename is the only option.
                    var existingGroup = orgData.Groups.FirstOrDefault(u => u.Name.ToLower() == user.Username.ToLower());
                    if (existingGroup != null)
                    {
                        dupUserList.Add(new DuplicateNameModel
                        {
                            LfsSid = user.LFSSID,
                            LfdsSid = existingGroup.SID,
                            Name = user.Username,
                            Reason = "Duplicate Name",
                            OrganizationPath = orgData.OrganizationPath,
                            ActionOptions = new ObservableCollection<string> { "Rename" },
                            Action = "Rename"
                        });
                        break;
                    }
                }
            }
            var dupGroupList = new ObservableCollection<DuplicateNameModel>();
            // Groups go through the same order of checks as users: invalid name, same-name group,
            // same-name user. Every group outcome offers Rename only.
            foreach (T group in groups)
            {
                foreach (OrganizationMemberData orgData in _lfdsOrgData)
                {
                    if (BreaksNamingRule(group.Username))
                    {
                        dupGroupList.Add(new DuplicateNameModel
                        {
                            LfsSid = group.LFSSID,
                            LfdsSid = null,
                            Name = group.Username,
                            Reason = "Invalid Name",
                            OrganizationPath = orgData.OrganizationPath,
                            ActionOptions = new ObservableCollection<string> { "Rename" },
                            Action = "Rename"
                        });
                        break;
                    }
                    var existingGroup = orgData.Groups.FirstOrDefault(g => g.Name.ToLower() == group.Username.ToLower());
                    if (existingGroup != null)
                    {
                        dupGroupList.Add(new DuplicateNameModel
                        {
                            LfsSid = group.LFSSID,
                            LfdsSid = existingGroup.SID,
                            Name = group.Username,
                            Reason = "Duplicate Name",
                            OrganizationPath = orgData.OrganizationPath,
                            ActionOptions = new ObservableCollection<string> { "Rename" },
                            Action = "Rename"
                        });
                        break;
                    }
                    var existingUser = orgData.Users.FirstOrDefault(g => g.Name.ToLower() == group.Username.ToLower());
                    if (existingUser != null)
                    {
                        dupGroupList.Add(new DuplicateNameModel
                        {
                            LfsSid = group.LFSSID,
                            LfdsSid = existingUser.SID,
                            Name = group.Username,
                            Reason = "Duplicate Name",
                            OrganizationPath = orgData.OrganizationPath,
                            ActionOptions = new ObservableCollection<string> { "Rename" },
                            Action = "Rename"
                        });
                        break;
                    }
                }
            }
            return new Tuple<ObservableCollection<DuplicateNameModel>, ObservableCollection<DuplicateNameModel>>(dupUserList, dupGroupList);
        }
        /// <summary>
        /// Applies the chosen rename or merge action of each name-duplicate user and group to the trustees to be saved to Lfds
        /// </summary>
        public void SolveDuplicateName(Tuple<ObservableCollection<DuplicateNameModel>, ObservableCollection<DuplicateNameModel>> DuplicateList)
        {
            // ToList makes new lists that still hold the same trustee objects. Renames therefore
            // change shared objects, while merge removals affect only these local lists until they
            // are stored below.
            var lfsUsers = _dataSaveToLfds.Users.ToList();
            foreach (DuplicateNameModel dupUser in DuplicateList.Item1)
            {
                // Action is compared exactly. Any value other than "Rename" or "Merge" throws.
                // Renames and app state calls already made for earlier entries stay in place, but
                // _dataSaveToLfds is not replaced, so earlier merge removals are not kept.
                if (dupUser.Action == "Rename")
                {
                    var toRename = lfsUsers.FirstOrDefault(x => x.Sid == dupUser.LfsSid);
                    if (toRename != null)
                    {
                        // The new name comes from the entry's NewName, which
                        // DuplicateNameValidation does not set; the caller is expected to fill it
                        // before choosing Rename.
                        toRename.UserName = dupUser.NewName;
                        _appStateManager.TrusteeRenamed(toRename.Sid, toRename.UserName);
                    }
                }
                else if (dupUser.Action == "Merge")
                {
                    var toMerge = lfsUsers.FirstOrDefault(x => x.Sid == dupUser.LfsSid);
                    if (toMerge != null)
                    {
                        // Removing the merged user keeps it out of the trustees saved to Lfds. The
                        // app state manager is told which directory SID it maps to instead.
                        lfsUsers.Remove(toMerge);
                        _appStateManager.TrusteeMerged(dupUser.LfsSid, dupUser.LfdsSid);
                    }
                }
                else
                {
                    throw new Exception(string.Format(Resources.AccMigrationMgr_DupUserMissingAction, dupUser.Name));
                }
            }
            var lfsGroups = _dataSaveToLfds.Groups.ToList();
            foreach (DuplicateNameModel dupGroup in DuplicateList.Item2)
            {
                if (dupGroup.Action == "Rename")
                {
                    var toRename = lfsGroups.FirstOrDefault(x => x.GroupSid == dupGroup.LfsSid);
                    if (toRename != null)
                    {
                        toRename.GroupName = dupGroup.NewName;
                        _appStateManager.TrusteeRenamed(toRename.GroupSid, toRename.GroupName);
                    }
                }
                else if (dupGroup.Action == "Merge")
                {
                    var toMerge = lfsGroups.FirstOrDefault(x => x.GroupSid == dupGroup.LfsSid);
                    if (toMerge != null)
                    {
                        lfsGroups.Remove(toMerge);
                        _appStateManager.TrusteeMerged(dupGroup.LfsSid, dupGroup.LfdsSid);
                    }
                }
                else
                {
                    throw new Exception(string.Format(Resources.AccMigrationMgr_DupGroupMissingAction, dupGroup.Name));
                }
            }
            // Replaces the trustee set with the filtered lists, so merged trustees are no longer
            // part of it.
            _dataSaveToLfds = new LfsTrustees
            {
                Users = lfsUsers,
                Groups = lfsGroups
            };
        }
        /// <summary>
        /// Turns one hex digit into its value. Digits subtract '0' (48); other characters subtract
        /// '7' (55), so 'A' (65) gives 10 and 'F' gives 15. Only digits and uppercase A to F give
        /// values from 0 to 15.
        /// </summary>
        private static int GetHexVal(char hex)
        {
            return hex - (hex < ':' ? '0' : '7');
        }
        /// <summary>
        /// Drops the first two characters and reads the remaining text as pairs of hex digits. For
        /// example, "0x0105" becomes "0105", which yields the bytes 0x01 and 0x05.
        /// </summary>
        private static byte[] ConvertStringToByteArray(string hex)
        {
            hex = hex.Remove(0, 2);
            // An odd count of digits cannot form whole bytes, so the input is rejected instead of
            // ignoring the last digit.
            if (hex.Length % 2 == 1)
            {
                throw new Exception(Resources.AccMigrationMgr_InvalidBinaryKey);
            }
            var sidBytes = new byte[(hex.Length >> 1)];
            for (var x = 0; x < (hex.Length >> 1); ++x)
            {
                // x << 1 is the index of the high digit of byte x, and the digit after it is the
                // low one. With "1F" this gives (1 << 4) + 15 = 31.
                sidBytes[x] = (byte)((GetHexVal(hex[x << 1]) << 4) + GetHexVal(hex[(x << 1) + 1]));
            }
            return sidBytes;
        }
        /// <summary>
        /// Opens at most one forms utility per pair of server name and database. A second call for
        /// the same pair returns without trying the password.
        /// </summary>
        public void FormsConnection(FormsConfig config, string password)
        {
            if (_formsMigrations.Find(f => f.serverName == config.serverName && f.dataBase == config.database) != null)
            {
                return;
            }
            try
            {
                // If the constructor throws, neither list is changed, and the failure is wrapped,
                // traced and thrown to the caller.
                var formsMigration = new FormsMigrationUtility.FormsMigrationUtility(config, password);
                _formsMigrations.Add(formsMigration);
                _formsConfigs.Add(config);
            }
            catch (Exception exc)
            {
                var error = new Exception(Resources.AccMigrationMgr_FormsConnectionFailure, exc);
                _traceManager.Error(error);
                throw error;
            }
        }
        /// <summary>
        /// Hands the configs of successful connections to the app state manager.
        /// </summary>
        public void saveConfigsToCache()
        {
            _appStateManager.FormsConfigs = _formsConfigs;
        }
        /// <summary>
        /// An iterator: nothing runs until the caller enumerates it, and each step migrates one
        /// completed account against every open forms utility, then yields its progress. progress
        /// counts accounts from 1, so the third yield reports 3.
        /// </summary>
        public IEnumerable<FormsProgress> StartFormsMigration()
        {
            // Get all accountStates with status "Trustee Migration Completed"
            var accEntries = _accountStates.Where(entry => entry.TrusteeStatus == TrusteeStatus.TrusteeMigrationCompleted);
            var curAcc = 0;
            foreach (var acc in accEntries)
            {
                // Gathers one status per forms database for this account, so a failure in one
                // database does not stop the others.
                var accountProcessStatus = new List<FormsProgressStatus>();
               // MigrateUser for each formsMigration Instance
                foreach(var formsMigration in _formsMigrations)
                {
                    //Forms already migrated for corresponding dataBase
                    if(acc.FormsDbs!=null && acc.FormsDbs.Contains(formsMigration.serverName+":"+formsMigration.dataBase))
                    {
                        var message = string.Format(Resources.AccMigrationMgr_AlreadyMigrated, acc.Username, formsMigration.serverName, formsMigration.dataBase);
                        accountProcessStatus.Add(new FormsProgressStatus
                        {
                            username = acc.Username,
                            success = true,
                            statusDescription = message
                        });
                    }
                    else
                    {
                        try
                    {
                        // On success, the pair is recorded as a migrated database for this
                        // account, in the same "server:database" form that the FormsDbs check
                        // above uses to skip it.
                        formsMigration.MigrateUser(acc.LFSSID, acc.LFDSSID);
                        CacheSucceedFormsDatabase(acc.LFSSID, formsMigration.serverName, formsMigration.dataBase);
                        // Add succeed
                        var message = string.Format(Resources.AccMigrationMgr_Migration_Success, acc.Username, formsMigration.serverName, formsMigration.dataBase);
                        accountProcessStatus.Add(new FormsProgressStatus
                        {
                            username = acc.Username,
                            success = true,
                            statusDescription = message
                        });
                    }
                    catch (Exception exc)
                    {
                        // A failure is recorded on the account state and traced. The loop then
                        // moves on to the next database instead of rethrowing.
                        var error = new Exception(Resources.AccMigrationMgr_FormsMigration_Failure, exc);
                        TrusteeMigrationFailed(acc.LFSSID, error);
                            // Add failure status
                            var message = string.Format(Resources.AccMigrationMgr_Migration_Failure, acc.Username, formsMigration.serverName, formsMigration.dataBase);
                            accountProcessStatus.Add(new FormsProgressStatus
                            {
                                username = acc.Username,
                                success = false,
                                statusDescription = message,
                                error = error.Message + exc.Message,
                                errorDetails = error
                            });
                        _traceManager.Error(error);
                    }
                    }
                }
                yield return new FormsProgress
                {
                    progress = ++curAcc,
                    status = accountProcessStatus
                };
            }
        }
        /// <summary>
        /// Each trustee is advanced step by step, and every step updates its state right away, so a
        /// later run resumes from the last saved status. A failing step records the error on that
        /// trustee and the loop goes on with the others.
        /// </summary>
        public void DoWork()
        {
            // Saving and clearing errors happen before the first query below is enumerated.
            // Attribute definitions are added before any account is created.
            _appStateManager.Save(true);
            _appStateManager.ClearErrors();
            _lfdsManager.AddAttributeDefinitions();

            // Skip the trustees that are completed in previous sessions.
            var accEntries = _accountStates.Where(entry => entry.TrusteeStatus < TrusteeStatus.TrusteeMigrationCompleted &&
                                                            entry.Error == null);

            // accEntries is a deferred query. This and each later Where re-filter _accountStates
            // when enumerated, so they read status and Error values as they are at that moment,
            // not as a snapshot.
            var userEntries = accEntries.Where(entry => entry.TrusteeType == TrusteeType.User);
            foreach (var user in userEntries)
            {
                CreateUserResult createUserResult = null;
                if (user.TrusteeStatus == TrusteeStatus.Started)
                {
                    // Create Lfds user account 
                    try
                    {
                        createUserResult = _lfdsManager.CreateUser(user.UserData);
                        // A user who must change password stops at LfdsAccountCreated so that the
                        // reset step below runs. Otherwise the user goes straight to
                        // LfdsAccountMigrated.
                        var nextState = user.UserData.ChangePasswordNextLogin ? TrusteeStatus.LfdsAccountCreated : TrusteeStatus.LfdsAccountMigrated;
                        _appStateManager.UpdateAccountState(user.LFSSID, nextState, createUserResult.SID, createUserResult.IsLicensed);

                    }
                    catch (Exception exc)
                    {
                        var error = new Exception(Resources.AccMigrationMgr_CreateLfdsUserAccount_Failure, exc);
                        TrusteeMigrationFailed(user.LFSSID, error);
                        _traceManager.Error(error);
                    }

                }

                // Both the Started branch and this check run in the same pass, so a user can be
                // created and have the reset enforced in one DoWork call.
                if (user.TrusteeStatus == TrusteeStatus.LfdsAccountCreated && user.UserData.ChangePasswordNextLogin)
                {
                    // Enforce the require password change
                    try
                    {
                        // UpdateAccountState stored the directory SID in LFDSSID, so this also
                        // finishes a user that an earlier run left at LfdsAccountCreated.
                        _lfdsManager.RequirePasswordReset(user.LFDSSID);
                        _appStateManager.UpdateAccountState(user.LFSSID, TrusteeStatus.LfdsAccountMigrated);
                    }
                    catch (Exception exc)
                    {
                        var error = new Exception(Resources.AccMigrationMgr_UpdatingLfdsUserAccount_Failure, exc);
                        TrusteeMigrationFailed(user.LFSSID, error);
                        _traceManager.Error(error);
                    }
                }
            }

            var groupEntries = accEntries.Where(entry => entry.TrusteeType == TrusteeType.Group);

            // Creating the group object in lfds
            foreach (var group in groupEntries)
            {
                // A group is created empty here. Its members are added in the next loop, once all
                // groups that can be created have their directory SIDs.
                if (group.TrusteeStatus == TrusteeStatus.Started)
                {
                    // create the group, populate from the lfds group data we have - we do not know about it's members yet
                    try
                    {
                        var sid = _lfdsManager.CreateGroup(group.GroupData);
                        _appStateManager.UpdateAccountState(group.LFSSID, TrusteeStatus.LfdsAccountCreated, sid);
                    }
                    catch (Exception exc)
                    {
                        var error = new Exception(Resources.AccMigrationMgr_CreatingLfdsGroupAccount_Failure, exc);
                        TrusteeMigrationFailed(group.LFSSID, error);
                        _traceManager.Error(error);
                    }
                }
            }


            // Adding the group members to group
            // since, each group has a list of sids of its members,        
            // we can get all the user accounts and join it with group.
            var groupTrustEntries = groupEntries.Where(entry => entry.TrusteeStatus == TrusteeStatus.LfdsAccountCreated);
            foreach (var groupTrust in groupTrustEntries)
            {
                try
                {
                    var lfGroupData = groupTrust.GroupData;

                    // Users and groups which already have an Lfds account
                    var lfdsSidList = _accountStates.Where(entry => entry.TrusteeStatus >= TrusteeStatus.LfdsAccountCreated &&
                                                              entry.TrusteeStatus < TrusteeStatus.Exclude &&
                                                              lfGroupData.GroupMembersSID.Contains(entry.LFSSID)).Select(entry => entry.LFDSSID).ToList();

                    // Add members without an account state, saved in DB as binary array
                    foreach (var sid in lfGroupData.GroupMembersSID.Where(memberLfsSid => !_accountStates.Select(ce => ce.LFSSID).Contains(memberLfsSid)).ToList())
                    {
                        // Member SIDs with no account state are stored as hex text of the binary
                        // SID. They are converted to bytes and then, through SecurityIdentifier,
                        // to the usual S-1-... string form.
                        var secureSid = new SecurityIdentifier(ConvertStringToByteArray(sid), 0).ToString();
                        lfdsSidList.Add(secureSid);
                    }
                    _lfdsManager.AddGroupMembers(groupTrust.LFDSSID, lfdsSidList);
                    // A group reaches LfdsAccountMigrated only after AddGroupMembers returns, so a
                    // failed membership update leaves it at LfdsAccountCreated with an error.
                    _appStateManager.UpdateAccountState(groupTrust.LFSSID, TrusteeStatus.LfdsAccountMigrated);
                }
                catch (Exception exc)
                {
                    var error = new Exception(Resources.AccMigrationMgr_AddingGroupMembers_Failure, exc);
                    TrusteeMigrationFailed(groupTrust.LFSSID, error);
                    _traceManager.Error(error);
                }

            }
            // this section of code can only run when the Lfds account has been created (above)            
            var accountEntries = accEntries.Where(entry => entry.TrusteeStatus >= TrusteeStatus.LfdsAccountMigrated);
            foreach (var currentEntry in accountEntries)
            {
                // The two checks run in sequence, so an entry at LfdsAccountMigrated can have its
                // Lfs SID overridden and its Sqlite account deleted in the same pass.
                if (currentEntry.TrusteeStatus == TrusteeStatus.LfdsAccountMigrated)
                {
                    try
                    {
                        // The Lfs SID is replaced with the directory SID for this trustee id
                        // before the old account is deleted. Deletion only happens from the
                        // LfAccountOverridenLfSid status.
                        _lfsManager.OverrideSid(currentEntry.LFSSID, currentEntry.LFDSSID, currentEntry.TrusteeId);
                        _appStateManager.UpdateAccountState(currentEntry.LFSSID, TrusteeStatus.LfAccountOverridenLfSid);
                    }
                    catch (Exception exc)
                    {
                        var error = new Exception(Resources.AccMigrationMgr_OverrideLfsSidInSqlDb_Failure, exc);
                        TrusteeMigrationFailed(currentEntry.LFSSID, error);
                        _traceManager.Error(error);
                    }
                }

                if (currentEntry.TrusteeStatus == TrusteeStatus.LfAccountOverridenLfSid)
                {
                    try
                    {
                        _lfsManager.DeleteAccountFromSqlite(currentEntry.LFSSID);
                        _appStateManager.UpdateAccountState(currentEntry.LFSSID, TrusteeStatus.TrusteeMigrationCompleted);
                    }
                    catch (Exception exc)
                    {
                        var error = new Exception(Resources.AccMigrationMgr_DeleteLfsAccount_Failure, exc);
                        TrusteeMigrationFailed(currentEntry.LFSSID, error);
                        _traceManager.Error(error);
                    }
                }
            }
        }

        /// <summary>
        /// Records the exception on the account state and passes null for the status. The exception
        /// is thrown from inside the callers' catch blocks, so an empty SID ends DoWork or the
        /// forms enumeration.
        /// </summary>
        private void TrusteeMigrationFailed(string LFSSID, Exception error)
        {
            if (string.IsNullOrEmpty(LFSSID))
            {
                throw new ArgumentException(Resources.AccMigrationMgr_InvalidArgument,"LFSSID");
            }
            _appStateManager.UpdateAccountState(LFSSID, null, exception: error);
        }
        /// <summary>
        /// Checks all three values, then records the database as done for this account.
        /// </summary>
        private void CacheSucceedFormsDatabase(string LFSSID, string serverName, string database)
        {
            if (string.IsNullOrEmpty(LFSSID))
            {
                throw new ArgumentException(Resources.AccMigrationMgr_InvalidArgument, "LFSSID");
            }
            if (string.IsNullOrEmpty(serverName))
            {
                throw new ArgumentException(Resources.AccMigrationMgr_InvalidArgument, "serverName");
            }
            if (string.IsNullOrEmpty(database))
            {
                throw new ArgumentException(Resources.AccMigrationMgr_InvalidArgument, "database");
            }
            _appStateManager.AddSucceedFormsDb(LFSSID, serverName, database);
        }
    }
}
