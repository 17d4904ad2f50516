/*
 * Runs the directory manager, duplicate-name checks, account creation and Forms steps against a
 * directory-server file in a temporary folder. Each test gets a new server file and a new
 * Migration, which joins the managers over one shared account list. SignIn(3) signs in to Sales
 * and targets East, the setup most tests start from. Tests that run DoWork or save state record
 * the state file they create, and Dispose deletes these files along with the server folder.
 * Accounts are checked in list order: users first, then groups.
 */
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration.LfsManagement;
using Obnevio.ITrusteeMigration.Properties;
using Obnevio.ITrusteeMigration.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using Xunit;
using static AccountMigration.Tests.TestSupport;

namespace AccountMigration.Tests
{
    /// <summary>
    /// The directory, duplicate-name, account-migration and Forms steps, on the stand-in server.
    /// </summary>
    public class DirectoryMigrationTests : IDisposable
    {
        /// <summary>
        /// Built first: its constructor writes the server file and points LMS_STANDIN_DIR at it.
        /// That environment variable is shared by the whole process.
        /// </summary>
        private readonly DirectoryServerFile _server = new DirectoryServerFile();
        private readonly Migration _migration = new Migration();
        private readonly List<string> _stateFiles = new List<string>();

        public void Dispose()
        {
            _server.Dispose();
            _stateFiles.ForEach(name => File.Delete(Path.Combine(CacheDir, name + ".json")));
        }

        /// <summary>
        /// DoWork leaves a new state file, found by comparing listings, which is recorded for
        /// Dispose.
        /// </summary>
        private void DoWork()
        {
            var before = StateFiles();
            _migration.Manager.DoWork();
            _stateFiles.Add(NewStateFile(before));
        }

        [Fact]
        public void ConnectingToAServerThatIsNotThereFails()
        {
            var ex = Assert.Throws<Exception>(() => _migration.Lfds.Connect("nowhere", false));

            // The resource text is followed by a newline and further detail.
            Assert.StartsWith(Resources.LfdsManager_ConnectToLfds_Exception + Environment.NewLine, ex.Message);
        }

        [Fact]
        public void DatabasesAreListedAndAWrongPasswordIsRefused()
        {
            _migration.Lfds.Connect(DirectoryServerFile.ServerName, true);

            Assert.Equal(new[] { "Main" }, _migration.Lfds.GetDatabases());
            var ex = Assert.Throws<Exception>(() => _migration.Lfds.Login("Main", "Sales", "admin", "wrong", false));
            Assert.StartsWith(Resources.LfdsManager_LoggingToLfdsDB_Exception, ex.Message);
        }

        [Fact]
        public void OrganizationsFormATreeAndTheTargetBringsItsTopOrganizationsSubtree()
        {
            _migration.Lfds.Connect(DirectoryServerFile.ServerName, false);
            // The organization is given here as "(Sales)", while SignIn gives "Sales". Both sign
            // in.
            _migration.Lfds.Login("Main", "(Sales)", "admin", "pw", false);

            // Loading twice still yields one root, so a reload does not duplicate the tree.
            _migration.Lfds.GetOrganizations();
            var root = _migration.Lfds.GetOrganizations().Single();
            Assert.Equal("Root", root.Name);
            Assert.Equal(new[] { "Sales", "Support" }, root.Children.Select(o => o.Name));
            Assert.Equal("East", root.Children[0].Children.Single().Name);

            // "admin" sits in Sales, so Root alone holds no users.
            var rootMembers = _migration.Lfds.GetTrusteesWithinOrganization(1).Single();
            Assert.Equal("Root", rootMembers.OrganizationPath);
            Assert.Empty(rootMembers.Users);

            _migration.Lfds.SetOrganizationId(3);
            // With East as target, the call without an id returns Sales and East but not Root or
            // Support.
            var east = _migration.Lfds.GetTrusteesWithinOrganization();
            Assert.Equal(new[] { "Root/Sales", "Root/Sales/East" }, east.Select(o => o.OrganizationPath));
            Assert.Equal(new[] { "Staff" }, east[0].Groups.Select(g => g.Name));
            Assert.Equal(new[] { DirectoryServerFile.CarolSid }, east[1].Users.Select(u => u.SID));
        }

        [Fact]
        public void AResumedRunKeepsTheSavedTargetOrganization()
        {
            // Targets East, then saves the state so a new Migration can resume from it.
            _migration.SignIn(3);
            var before = StateFiles();
            _migration.AppState.Save(true);
            _stateFiles.Add(NewStateFile(before));

            // Init runs before the directory manager is made, and SetOrganizationId is never
            // called here.
            var resumed = new Migration(resumeFrom: _stateFiles[0]);
            resumed.Lfds.Connect(DirectoryServerFile.ServerName, false);
            resumed.Lfds.Login("Main", "Sales", "admin", "pw", false);

            // The result matches the earlier test, so the target organization comes from the
            // resumed file.
            Assert.Equal(new[] { "Root/Sales", "Root/Sales/East" }, resumed.Lfds.GetTrusteesWithinOrganization().Select(o => o.OrganizationPath));
        }

        /// <summary>
        /// "Carol" matches the server's "carol", and "STAFF" and the group "staff" match the group
        /// "Staff". The group "Admin" matches the user "admin", and "bad*name" is an invalid name.
        /// "erin" and "fine" clash with nothing.
        /// </summary>
        private Tuple<ObservableCollection<DuplicateNameModel>, ObservableCollection<DuplicateNameModel>> FindDuplicates()
        {
            _migration.SignIn(3);
            _migration.Manager.init(new LfsTrustees
            {
                Users = new List<UserData> { User("0x01", 10, "Carol"), User("0x02", 11, "STAFF"), User("0x03", 12, "bad*name"), User("0x04", 13, "erin") },
                Groups = new List<GroupData> { new GroupData("staff", "0x05", 20), new GroupData("Admin", "0x06", 21), new GroupData("fine", "0x07", 22) },
            });
            return _migration.Manager.DuplicateNameValidation();
        }

        [Fact]
        public void DuplicateNamesAreFoundInTheTargetsOrganizations()
        {
            var duplicates = FindDuplicates();

            var users = duplicates.Item1;
            // Matches ignore case. Only "Carol", which clashes with a user of the same kind, is
            // offered Merge, and she carries carol's SID and path.
            Assert.Equal(new[] { "Carol", "STAFF", "bad*name" }, users.Select(d => d.Name));
            Assert.Equal(new[] { "Merge", "Rename" }, users[0].ActionOptions);
            Assert.Equal(DirectoryServerFile.CarolSid, users[0].LfdsSid);
            Assert.Equal("Root/Sales/East", users[0].OrganizationPath);
            Assert.Equal(new[] { "Rename" }, users[1].ActionOptions);
            Assert.Equal("Invalid Name", users[2].Reason);
            // Every group duplicate starts with the action Rename.
            Assert.Equal(new[] { "staff", "Admin" }, duplicates.Item2.Select(d => d.Name));
            Assert.All(duplicates.Item2, d => Assert.Equal("Rename", d.Action));

            // New names are checked against the target's trustees and also against the source's
            // own ("Erin" clashes with the source user "erin"), ignoring case.
            Assert.False(_migration.Manager.ValidateNewName("ADMIN"));
            Assert.False(_migration.Manager.ValidateNewName("staff"));
            Assert.False(_migration.Manager.ValidateNewName("Erin"));
            Assert.True(_migration.Manager.ValidateNewName("frank"));
        }

        [Fact]
        public void DuplicatesAreRenamedOrMerged()
        {
            var duplicates = FindDuplicates();
            // "Carol" keeps her default action. Every other duplicate gets a new name.
            duplicates.Item1[1].NewName = "staff2";
            duplicates.Item1[2].NewName = "badname";
            duplicates.Item2[0].NewName = "staff group";
            duplicates.Item2[1].NewName = "admins";

            _migration.Manager.SolveDuplicateName(duplicates);

            var carol = _migration.Accounts[0];
            // The merged user takes the existing server account's SID instead of a new one.
            Assert.Equal(TrusteeStatus.Merged, carol.TrusteeStatus);
            Assert.Equal(DirectoryServerFile.CarolSid, carol.LFDSSID);
            var staff = _migration.Accounts[1];
            // A renamed user stays at None, so it is still created, under the new name.
            Assert.Equal(TrusteeStatus.None, staff.TrusteeStatus);
            Assert.Equal(DupAction.Renamed, staff.DupAction);
            Assert.Equal("staff2", staff.RenamedUsername);
            Assert.Equal("staff2", staff.UserData.UserName);
            // Index 5 is the group "Admin", since the four users come first.
            Assert.Equal("admins", _migration.Accounts[5].RenamedUsername);
        }

        [Fact]
        public void AnUnknownDuplicateActionThrows()
        {
            var duplicates = FindDuplicates();
            // "Skip" is not one of the offered actions.
            duplicates.Item1[0].Action = "Skip";

            Assert.Throws<Exception>(() => _migration.Manager.SolveDuplicateName(duplicates));
        }

        [Fact]
        public void DoWorkCreatesTheAccountsThenRecordsTheFailedSidStepOnEach()
        {
            // A SID from another domain, given in the same "0x" hex form as source SIDs. It should
            // reach the group as its string form.
            var foreignSid = new SecurityIdentifier("S-1-5-21-5-6-7-500");
            var foreignSidBytes = new byte[foreignSid.BinaryLength];
            foreignSid.GetBinaryForm(foreignSidBytes, 0);
            // Must change the password (tempPassExp 0) and asks for a full licence (status 0).
            var alice = new UserData("0x01", 10, "alice", "Sales lead", "0A1F", "salt", 0, 0, 0, 0, new Dictionary<string, string>
            {
                { "[FORMS]Email", "alice@corp.example" }, { "[Workflow]E-mail", "a.smith@corp.example" }, { "Dept", "Ops" },
            });
            var team = new GroupData("team", "0x03", 12);
            team.GroupMembersSID.AddRange(new[] { "0x01", "0x" + BitConverter.ToString(foreignSidBytes).Replace("-", "") });
            _migration.SignIn(3);
            _migration.Manager.init(new LfsTrustees { Users = new List<UserData> { alice, User("0x02", 11, "bob", trusteeFlags: 0x10) }, Groups = new List<GroupData> { team } });

            DoWork();

            var realm = _server.Realm;
            // Definitions are made only for the bracketed attribute keys, lower-cased. "Dept"
            // becomes a plain attribute.
            Assert.Equal(new[] { "[forms]email", "[workflow]e-mail" }, realm["AttributeDefinitions"].Select(a => (string)a["URI"]));
            var aliceState = _migration.Accounts[0];
            var createdAlice = realm["Users"].Single(u => (string)u["Name"] == "alice");
            Assert.Equal(aliceState.LFDSSID, (string)createdAlice["SID"]);
            // Container 3 is East, the target organization.
            Assert.Equal(3, (int)createdAlice["ContainerID"]);
            Assert.Equal(0, (int)createdAlice["PasswordUsesLeft"]);
            Assert.Equal("Ops", (string)createdAlice["Attributes"]["Dept"]);
            Assert.False(aliceState.IsLicensed);
            Assert.Equal(new[] { "alice@corp.example", "a.smith@corp.example" }, aliceState.Emails);
            Assert.Contains("PasswordCanChange", (string)createdAlice["Flags"]);
            var createdBob = realm["Users"].Single(u => (string)u["Name"] == "bob");
            // "bob", whose tempPassExp is not shown as 0, gets -1 and no PasswordCanChange flag.
            Assert.Equal(-1, (int)createdBob["PasswordUsesLeft"]);
            Assert.DoesNotContain("PasswordCanChange", (string)createdBob["Flags"]);
            var createdTeam = realm["Groups"].Single(g => (string)g["Name"] == "team");
            // Member "0x01" becomes alice's new SID, and the foreign member becomes its string
            // form.
            Assert.Equal(new[] { aliceState.LFDSSID, "S-1-5-21-5-6-7-500" }, createdTeam["Members"].Select(m => (string)m));
            // Every account, the group included, gets past creation, and then the SID step fails
            // and its error is recorded on each one.
            Assert.All(_migration.Accounts, account =>
            {
                Assert.Equal(TrusteeStatus.LfdsAccountMigrated, account.TrusteeStatus);
                Assert.Equal(Resources.AccMigrationMgr_OverrideLfsSidInSqlDb_Failure, account.Error.Message);
            });
        }

        [Fact]
        public void AUserAnEarlierRunLeftAtCreatedStillGetsThePasswordChange()
        {
            _migration.SignIn(3);
            _migration.Manager.init(new LfsTrustees { Users = new List<UserData> { User("0x04", 13, "carol", trusteeFlags: 0x2) }, Groups = new List<GroupData>() });
            // Recorded as already created under carol's existing SID, so no new user is made for
            // it.
            _migration.AppState.UpdateAccountState("0x04", TrusteeStatus.LfdsAccountCreated, DirectoryServerFile.CarolSid);

            DoWork();

            // The password change is still applied to the existing user, and the account moves on
            // to LfdsAccountMigrated.
            Assert.Equal(0, (int)_server.Realm["Users"].Single(u => (string)u["SID"] == DirectoryServerFile.CarolSid)["PasswordUsesLeft"]);
            Assert.Equal(TrusteeStatus.LfdsAccountMigrated, _migration.Accounts[0].TrusteeStatus);
        }

        [Fact]
        public void FormsConnectionToAServerThatDoesNotAnswerFails()
        {
            // Port 0 lets the system pick a free port. Stopping the listener leaves nothing
            // listening there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var ex = Assert.Throws<Exception>(() => _migration.Manager.FormsConnection(
                new FormsConfig { serverName = "localhost," + closedPort, database = "forms", username = "sa" }, "pw"));

            // The whole message is the resource text, with no detail added.
            Assert.Equal(Resources.AccMigrationMgr_FormsConnectionFailure, ex.Message);
        }

        [Fact]
        public void FormsMigrationYieldsOneProgressItemPerMigratedAccount()
        {
            _migration.Accounts.AddRange(new[]
            {
                new AccountState { LFSSID = "0x01", TrusteeStatus = TrusteeStatus.TrusteeMigrationCompleted },
                new AccountState { LFSSID = "0x02", TrusteeStatus = TrusteeStatus.LfdsAccountMigrated },
                new AccountState { LFSSID = "0x03", TrusteeStatus = TrusteeStatus.TrusteeMigrationCompleted },
            });

            // Only the two TrusteeMigrationCompleted accounts yield items, numbered 1 and 2. The
            // account at LfdsAccountMigrated is passed over.
            Assert.Equal(new[] { 1, 2 }, _migration.Manager.StartFormsMigration().Select(p => p.progress));
        }
    }
}
