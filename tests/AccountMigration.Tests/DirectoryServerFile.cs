using AccountMigrationManagement;
using AppStateManager;
using LfdsManagement;
using LfsManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obnevio.ITrusteeMigration.AppStateManagement;
using System;
using System.Collections.Generic;
using System.IO;
using static AccountMigration.Tests.TestSupport;

namespace AccountMigration.Tests
{
    /// <summary>
    /// A directory-server file for the stand-in, in a folder of the test's own that
    /// LMS_STANDIN_DIR names. Realm "Main": Root (1) with Sales (2, holding East, 3) and
    /// Support (4); "admin" (password "pw") and the group "Staff" in Sales, "carol" in East,
    /// "dave" in Support.
    /// </summary>
    internal sealed class DirectoryServerFile : IDisposable
    {
        internal const string ServerName = "lfds-test";
        internal const string AdminSid = "S-1-5-21-7-8-9-1001";
        internal const string CarolSid = "S-1-5-21-7-8-9-1002";
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "lms-" + Guid.NewGuid().ToString("N"));

        internal DirectoryServerFile()
        {
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("LMS_STANDIN_DIR", _folder);
            var realm = new
            {
                Name = "Main",
                DomainSid = "S-1-5-21-7-8-9",
                NextRid = 2000,
                Organizations = new[]
                {
                    new { ID = 1, ParentID = 0, Name = "Root" },
                    new { ID = 2, ParentID = 1, Name = "Sales" },
                    new { ID = 3, ParentID = 2, Name = "East" },
                    new { ID = 4, ParentID = 1, Name = "Support" },
                },
                Users = new object[]
                {
                    new { SID = AdminSid, Name = "admin", ContainerID = 2, Password = "pw" },
                    new { SID = CarolSid, Name = "carol", ContainerID = 3 },
                    new { SID = "S-1-5-21-7-8-9-1004", Name = "dave", ContainerID = 4 },
                },
                Groups = new[] { new { SID = "S-1-5-21-7-8-9-1003", Name = "Staff", ContainerID = 2, Members = new string[0] } },
                ADGSRules = new[]
                {
                    new { ID = 1, IdentityProviderID = 1, Name = "Sales groups" },
                    new { ID = 2, IdentityProviderID = 1, Name = "Support groups" },
                    new { ID = 3, IdentityProviderID = 2, Name = "Other provider" },
                },
            };
            File.WriteAllText(Path.Combine(_folder, ServerName + ".json"), JsonConvert.SerializeObject(new { Realms = new[] { realm } }));
        }

        /// <summary>
        /// The realm as the server holds it now.
        /// </summary>
        internal JToken Realm
        {
            get { return JObject.Parse(File.ReadAllText(Path.Combine(_folder, ServerName + ".json")))["Realms"][0]; }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>
    /// The managers joined as the program joins them, over one shared account list.
    /// </summary>
    internal sealed class Migration
    {
        internal readonly List<AccountState> Accounts = new List<AccountState>();
        internal readonly IAppStateManager AppState;
        internal readonly LfdsManager Lfds;
        internal readonly AccountMigrationManager<AccountState> Manager;

        /// <param name="resumeFrom">A state file to resume, before the other managers are made.</param>
        internal Migration(string resumeFrom = null)
        {
            AppState = new AppStateManager<AccountState>(Accounts, Trace, new CacheIO());
            if (resumeFrom != null)
            {
                AppState.Init(resumeFrom);
            }
            Lfds = new LfdsManager(AppState, Trace);
            Manager = new AccountMigrationManager<AccountState>(new LfsManager(Trace), Lfds, AppState, Trace, Accounts);
        }

        /// <summary>
        /// Connects, signs in as Sales' admin, loads the organizations and picks the target.
        /// </summary>
        internal void SignIn(int targetOrganizationId)
        {
            Lfds.Connect(DirectoryServerFile.ServerName, false);
            Lfds.Login("Main", "Sales", "admin", "pw", false);
            Lfds.GetOrganizations();
            Lfds.SetOrganizationId(targetOrganizationId);
        }
    }
}
