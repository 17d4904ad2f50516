/*
 * Tests the application-state manager through the state files it writes to the cache folder: which
 * saved files are listed as resumable, how Init reloads a file, and how SyncAccountStates merges
 * source trustee lists into the account list. Each test builds managers over a list it owns, so it
 * can read that list directly. Listing and Init go through a fresh manager, so they see only what
 * reached disk. Every file a test saves is recorded and deleted in Dispose, so the cache folder is
 * left as it was.
 */
using AppStateManager;
using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration.LfdsManagement;
using Obnevio.ITrusteeMigration.LfsManagement;
using Obnevio.ITrusteeMigration.SharedModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static AccountMigration.Tests.TestSupport;

namespace AccountMigration.Tests
{
    public class AppStateManagerTests : IDisposable
    {
        /// <summary>
        /// Names, without ".json", of the state files this test saved. xUnit makes a new instance
        /// for each test, so the list covers one test only.
        /// </summary>
        private readonly List<string> _written = new List<string>();

        public void Dispose()
        {
            _written.ForEach(name => File.Delete(Path.Combine(CacheDir, name + ".json")));
        }

        /// <summary>
        /// The manager fills and updates the list it is given, so tests read results straight from
        /// that list.
        /// </summary>
        private static IAppStateManager NewManager(IList<AccountState> accounts)
        {
            return new AppStateManager<AccountState>(accounts, Trace, new CacheIO());
        }

        /// <summary>
        /// Sets both source and target settings, which a file needs in order to be listed.
        /// </summary>
        private static IAppStateManager Configured(params AccountState[] accounts)
        {
            var manager = NewManager(accounts.ToList());
            manager.LfsConfig = new LfsConfig { ServerName = "sql01", DatabaseName = "repo" };
            // The listing shows this target as "lfds.realm.Sales", without the parentheses.
            manager.LfdsConfig = new LfdsConfig { serverName = "lfds", database = "realm", loginOrganization = "(Sales)" };
            return manager;
        }

        /// <summary>
        /// Finds the new file's name by comparing the state files before and after the save, and
        /// records it for Dispose.
        /// </summary>
        private string SaveNewFile(IAppStateManager manager)
        {
            var before = StateFiles();
            manager.Save(true);
            var name = NewStateFile(before);
            _written.Add(name);
            return name;
        }

        /// <summary>
        /// Returns null when the file is not listed. A new manager with an empty list reads only
        /// what is on disk.
        /// </summary>
        private static AppStateFileInfo Listed(string name)
        {
            return NewManager(new List<AccountState>()).GetApplicationStateFiles().SingleOrDefault(f => f.Filename == name);
        }

        [Fact]
        public void StateFileIsListedWithSourceAndTargetOnlyWhileResumable()
        {
            var manager = Configured(new AccountState { LFSSID = "0x01", TrusteeStatus = TrusteeStatus.LfdsAccountCreated });
            var name = SaveNewFile(manager);

            var info = Listed(name);
            Assert.Equal("sql01.repo", info.SourceInfo);
            Assert.Equal("lfds.realm.Sales", info.TargetInfo);

            // Listed reads disk, so this only passes if UpdateAccountState writes the file itself.
            // With its only account Completed, the file has nothing left to resume.
            manager.UpdateAccountState("0x01", TrusteeStatus.Completed);
            Assert.Null(Listed(name));
            // Forms migration chosen but no Forms database connected yet.
            manager.FormsSync = true;
            Assert.NotNull(Listed(name));
            // A completed account not yet migrated in every Forms database.
            manager.FormsConfigs = new List<FormsConfig> { new FormsConfig { serverName = "forms01", database = "forms" } };
            Assert.NotNull(Listed(name));
            // The SID is given as "0X01" against the stored "0x01", and the file still drops out.
            manager.AddSucceedFormsDb("0X01", "forms01", "forms");
            Assert.Null(Listed(name));
        }

        [Fact]
        public void StateFileWithoutRepositorySettingsIsNotListed()
        {
            // LfsConfig is never set and LfdsConfig is empty. The file is still written but is not
            // offered for resuming.
            var manager = NewManager(new List<AccountState> { new AccountState { LFSSID = "0x01" } });
            manager.LfdsConfig = new LfdsConfig();

            Assert.Null(Listed(SaveNewFile(manager)));
        }

        [Fact]
        public void InitLoadsTheFileIntoTheManagersOwnListAndTellsWhetherItIsComplete()
        {
            var saved = Configured(
                new AccountState { LFSSID = "0x01", Username = "alice", TrusteeStatus = TrusteeStatus.Completed },
                new AccountState { LFSSID = "0x02", Username = "bob", TrusteeStatus = TrusteeStatus.LfdsAccountMigrated });
            saved.FormsSync = true;
            var name = SaveNewFile(saved);
            // Changed after the save, yet the resumed manager reads this error, so the update
            // reaches the file.
            saved.UpdateAccountState("0x02", exception: new Exception("SID step failed"));

            var accounts = new List<AccountState>();
            var resumed = NewManager(accounts);
            // False because "bob" is not Completed. The accounts land in the caller's list in
            // their saved order, along with the saved source settings.
            Assert.False(resumed.Init(name));
            Assert.True(resumed.IsExecutionResumed);
            Assert.Equal(new[] { "alice", "bob" }, accounts.Select(a => a.Username));
            Assert.Equal("SID step failed", accounts[1].Error.Message);
            Assert.Equal("repo", resumed.LfsConfig.DatabaseName);

            saved.UpdateAccountState("0x02", TrusteeStatus.Completed);
            // Once both accounts are Completed, Init reports the file as complete.
            Assert.True(NewManager(new List<AccountState>()).Init(name));
        }

        [Fact]
        public void SyncAddsUsersAndGroupsWithTheirStartingStatus()
        {
            var accounts = new List<AccountState>();
            NewManager(accounts).SyncAccountStates(new LfsTrustees
            {
                Users = new List<UserData>
                {
                    User("0x01", 10, "alice"),
                    User("0x02", 11, "gone", trusteeFlags: 0x1),
                    User("0x03", 12, "FORMSUSER$"),
                    User("0x04", 2, "admin"),
                },
                Groups = new List<GroupData> { new GroupData("staff", "0x05", 20) },
            });

            // Users come first, then groups. Only "alice" and the group start at None. The entries
            // with flags 0x1, the name "FORMSUSER$" and "admin" with 2 all start at Skip.
            Assert.Equal(new[] { TrusteeStatus.None, TrusteeStatus.Skip, TrusteeStatus.Skip, TrusteeStatus.Skip, TrusteeStatus.None },
                accounts.Select(a => a.TrusteeStatus).ToArray());
            Assert.Equal(TrusteeType.Group, accounts[4].TrusteeType);
            Assert.True(accounts[1].IsDisabled);
        }

        [Fact]
        public void SecondSyncRefreshesOnlyEntriesNotYetBeingCreatedAndMarksVanishedOnes()
        {
            var accounts = new List<AccountState>();
            var manager = NewManager(accounts);
            manager.SyncAccountStates(new LfsTrustees
            {
                Users = new List<UserData> { User("0x01", 10, "alice"), User("0x02", 11, "bob"), User("0x03", 12, "carol") },
                Groups = new List<GroupData> { new GroupData("staff", "0x05", 20) },
            });
            // Each of the first three entries is changed before the second sync, and each change
            // is checked below.
            manager.TrusteeRenamed("0x01", "al");
            manager.UpdateAccountState("0x02", TrusteeStatus.Creating);
            manager.UpdateAccountState("0x05", TrusteeStatus.Merged);

            // "carol" and the group are absent from this sync, and "bob" comes back under a new
            // name.
            manager.SyncAccountStates(new LfsTrustees
            {
                Users = new List<UserData> { User("0x01", 10, "alice2"), User("0x02", 11, "bobby") },
                Groups = new List<GroupData>(),
            });

            // Entries still at None take the new name, and their rename and duplicate choice are
            // cleared.
            Assert.Equal("alice2", accounts[0].Username);
            Assert.Null(accounts[0].RenamedUsername);
            Assert.Null(accounts[0].DupAction);
            // An entry already Creating keeps its old name and status.
            Assert.Equal("bob", accounts[1].Username);
            Assert.Equal(TrusteeStatus.Creating, accounts[1].TrusteeStatus);
            Assert.Equal(TrusteeStatus.NotFound, accounts[2].TrusteeStatus);
            // The group is absent like "carol", but it keeps Merged instead of becoming NotFound.
            Assert.Equal(TrusteeStatus.Merged, accounts[3].TrusteeStatus);
        }
    }
}
