/*
 * Wraps a directory server and one of its databases for a trustee migration. It connects, logs in,
 * reads the organization tree, lists the users and groups in an organization, and creates groups,
 * attribute definitions and users. Calls must come in order: Connect sets the server that Login
 * uses, Login sets the database every later call uses, and GetOrganizations fills the saved tree
 * that GetTrusteesWithinOrganization reads. Connection choices, the tree and the chosen
 * organization id are written into a settings object held by the app state manager, so a resumed
 * run can reuse them. Users are created from a one-user XML import batch, which is retried without
 * a license when licenses run out, and failures are traced and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;

using System.Security.Cryptography;
using System.Text;
using System.Xml;

using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration.Properties;
using Obnevio.ITrusteeMigration.LfdsManagement;
using Obnevio.ITrusteeMigration.SharedModels;

using Obnevio.LicenseManager.LMO;

using AttributeDefinition = Obnevio.LicenseManager.LMO.AttributeDefinition;


namespace LfdsManagement
{
    /// <summary>
    /// Service agent for the directory server, responsible for communicating with it
    /// </summary>
    public class LfdsManager : ILfdsManager
    {
        #region Constants and Readonly
        /// <summary>
        /// Claim name under which the first valid e-mail attribute of a user is sent in the import
        /// batch.
        /// </summary>
        public const string CLAIM_EMAIL_ADDRESS = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";
        /// <summary>
        /// Attribute keys treated as e-mail addresses. Keys are lowercased before comparison, so
        /// entries here must be lowercase to match. Matching keys are kept out of the plain
        /// Attributes element and feed the e-mail claim instead.
        /// </summary>
        public static List<string> EMAIL_KEYS = new List<string>() { "[forms]email", "[workflow]e-mail" };

        #endregion

        #region Fields
        /// <summary>
        /// Lms server object
        /// </summary>
        private Server _lfdsServer;

        /// <summary>
        /// Lms database object
        /// </summary>
        private Database _lfdsDb;

        private readonly IAppStateManager _appStateManager;
        private readonly Obnevio.ITrusteeMigration.ITraceManager _traceManager;
        /// <summary>
        /// Target container for created groups and users. On a fresh run it stays zero until
        /// SetOrganizationId is called.
        /// </summary>
        private int _organizationId;
        /// <summary>
        /// Settings object shared with the app state manager. This class writes the connection
        /// choices, the organization tree and the chosen id into it.
        /// </summary>
        private readonly LfdsConfig _lfdsSettings;

        #endregion

        /// <summary>
        /// The app state manager must already know whether the run is resumed, since that decides
        /// whether settings are loaded or newly created.
        /// </summary>
        public LfdsManager(IAppStateManager appStateManager, Obnevio.ITrusteeMigration.ITraceManager traceManager)
        {
            this._appStateManager = appStateManager;
            this._traceManager = traceManager;

            //get settings obj (if resuming)
            if (_appStateManager.IsExecutionResumed)
            {
                // A resumed run reuses the saved settings, the target organization among them.
                // Otherwise the new object is stored in the app state at once, so later changes to
                // it are kept there.
                _lfdsSettings = _appStateManager.LfdsConfig;
                _organizationId = _lfdsSettings.organizationId;
            }
            else
            {
                _lfdsSettings = _appStateManager.LfdsConfig = new LfdsConfig();
            }
        }

        #region Login/Connect
        /// <summary>
        /// Connect to LFDS server
        /// </summary>
        public void Connect(string serverName, bool useSsl)
        {
            _traceManager.Verbose(string.Format(Resources.LfdsManager_ConnectToLfds, serverName, useSsl));
            try
            {
                _lfdsServer = Server.Connect(serverName, useSsl, false);
                // On a resumed run the saved server name and SSL choice are left untouched, even
                // if different values were passed in.
                if (!_appStateManager.IsExecutionResumed)
                {
                    _lfdsSettings.serverName = serverName;
                    _lfdsSettings.useSsl = useSsl;
                }
                _traceManager.Verbose(Resources.LfdsManager_ConnectToLfds_Success);
            }
            catch (Exception ex)
            {
                // The caught exception is kept as the inner exception, and its message is also
                // copied into the new one, so the trace line alone shows the cause.
                var errMsg = Resources.LfdsManager_ConnectToLfds_Exception + Environment.NewLine + ex.Message;
                _traceManager.Error(errMsg);
                throw new Exception(errMsg, ex);
            }
        }

        /// <summary>
        /// Requires Connect to have set the server first. Otherwise the null server throws inside
        /// the try and is reported as a database retrieval failure. Returns realm names, which
        /// Login accepts as its database name.
        /// </summary>
        public List<string> GetDatabases()
        {
            _traceManager.Verbose(Resources.LfdsManager_RetrievingLfdsDatabases);
            var dbNameList = new List<string>();
            try
            {
                var dbs = _lfdsServer.GetAllDatabases();
                foreach (var db in dbs)
                {
                    dbNameList.Add(db.RealmName);
                }
            }
            catch (Exception ex)
            {
                var errMsg = Resources.Exception_LfdsManger_FailureGettingDB + Environment.NewLine + ex.Message;
                _traceManager.Error(errMsg);
                throw new Exception(errMsg, ex);
            }
            _traceManager.Verbose(Resources.LfdsManager_RetrieveingLfdsDatabases_Success);
            _traceManager.Data(Resources.LfdsManager_RetrievingLfdsDatabases_Dbs, dbNameList);

            return dbNameList;
        }

        /// <summary>
        /// Builds the tree depth first. Every container whose ParentID equals the node's ID becomes
        /// a child, is removed from the shared list so later searches skip it, and is expanded in
        /// turn. Containers whose parent chain never reaches the root stay in the list and are left
        /// out of the tree. Example: root 1, A with parent 1, and B with parent A give 1 → A → B.
        /// </summary>
        private void SetOrgTreeHelper(List<Container> orgs, OrganizationData node)
        {
            var childOrgs = orgs.FindAll(x => x.ParentID == node.ID);
            if (!childOrgs.Any()) return;
            foreach (var child in childOrgs)
            {
                var orgChild = new OrganizationData();
                orgChild.ID = child.ID;
                orgChild.Name = child.Name;
                node.AddChild(orgChild);
                // FindAll returned a separate list, so removing from orgs here does not disturb
                // the loop.
                orgs.Remove(child);

                SetOrgTreeHelper(orgs, orgChild);
            }
        }

        /// <summary>
        /// Requires Login. The container with ID 1 is taken as the root. The method returns the
        /// settings' own collection rather than a copy. If no container has ID 1, the saved
        /// collection is returned as it was.
        /// </summary>
        public ObservableCollection<OrganizationData> GetOrganizations()
        {
            _traceManager.Verbose(Resources.LfdsManager_RetrievingLfdsOrganizations);

            try
            {
                var allOrganizations = _lfdsDb.GetAllContainers();
                var rootNode = allOrganizations.Find(x => x.ID == 1);
                if (rootNode != null)
                {
                    var orgRoot = new OrganizationData();
                    // Each call replaces the saved root, so a second call gives one tree, not two.
                    _lfdsSettings.organizations.Clear();
                    _lfdsSettings.organizations.Add(orgRoot);
                    orgRoot.ID = rootNode.ID;
                    orgRoot.Name = rootNode.Name;
                    // Removing the root first keeps it from being matched again as someone's
                    // child.
                    allOrganizations.Remove(rootNode);

                    SetOrgTreeHelper(allOrganizations, orgRoot);
                }

                _traceManager.Data(Resources.LfdsManager_RetrievingLfdsOrganizations_Success);
                _traceManager.Data(Resources.LfdsManager_RetrievingLfdsOrganizations_Orgs, _lfdsSettings.organizations);

                return _lfdsSettings.organizations;
            }
            catch (Exception ex)
            {
                var errMsg = Resources.LfdsManager_RetrievingLfdsOrganizations_Exception + Environment.NewLine + ex.Message;
                _traceManager.Error(errMsg);
                throw new Exception(errMsg, ex);
            }
        }

        /// <summary>
        /// Requires Connect. With Windows login, the organization, user name and password are not
        /// passed on. The password is never written into the settings, and on a resumed run none of
        /// the arguments are saved.
        /// </summary>
        public void Login(string databaseName, string loginOrganization, string userName, string password, bool useWinLogin)
        {
            _traceManager.Verbose(string.Format(Resources.LfdsManager_LoggingToLfdsDB, databaseName, loginOrganization, userName));
            try
            {
                _lfdsDb = _lfdsServer.GetDatabaseByRealmName(databaseName);
                if (useWinLogin)
                {
                    _lfdsDb.LoginWindows();
                }
                else
                {
                    _lfdsDb.LoginObnevio(loginOrganization, userName, password);
                }
                if (!_appStateManager.IsExecutionResumed)
                {
                    _lfdsSettings.database = databaseName;
                    _lfdsSettings.useWinlogin = useWinLogin;
                    _lfdsSettings.username = userName;
                    _lfdsSettings.loginOrganization = loginOrganization;
                }
                _traceManager.Verbose(Resources.LfdsManager_LoggingToLfdsDB_Success);
            }
            catch (Exception ex)
            {
                var errMsg = Resources.LfdsManager_LoggingToLfdsDB_Exception + Environment.NewLine + ex.Message;
                _traceManager.Error(errMsg);
                throw new Exception(errMsg, ex);
            }
        }
        #endregion

        /// <summary>
        /// Sets the container used by CreateGroup, CreateUser and the default of
        /// GetTrusteesWithinOrganization. It is also saved, so a resumed run restores it in the
        /// constructor.
        /// </summary>
        public void SetOrganizationId(int orgId)
        {
            _organizationId = orgId;
            _lfdsSettings.organizationId = orgId;
        }

        /// <summary>
        /// Gets users/groups in organization, then filters recursively on their child orgs too
        /// </summary>
        private void GetOrganizationMemberHelper(OrganizationData node, string path, List<OrganizationMemberData> organizationUserList)
        {
            // The path grows one segment per level. For example, "Root" becomes "Root/Sales", then
            // "Root/Sales/East" for a child East of Sales.
            path = path + "/" + node.Name;

            var organizationUsers = new OrganizationMemberData(node.ID, node.Name, path);
            // Users and Groups are LINQ projections. The container lookups run now, but each
            // MemberData is built only when the sequence is enumerated, and again on each
            // enumeration.
            organizationUsers.Users = _lfdsDb.GetUsersByContainer(node.ID).Select(
                        u => new MemberData
                        {
                            SID = u.SIDString,
                            Name = u.Name
                        });
            organizationUsers.Groups = _lfdsDb.GetGroupsByContainer(node.ID).Select(
                        g => new MemberData
                        {
                            SID = g.SIDString,
                            Name = g.Name
                        });
            organizationUserList.Add(organizationUsers);

            // Children are visited after their parent, so the list ends up in pre-order.
            foreach (var child in node.Children)
            {
                GetOrganizationMemberHelper(child, path, organizationUserList);
            }
        }

        /// <summary>
        /// Uses the saved id when no argument is given. Requires the tree from GetOrganizations or
        /// from resumed settings. With an empty list the index throws, and that is wrapped like any
        /// other failure.
        /// </summary>
        public List<OrganizationMemberData> GetTrusteesWithinOrganization(int? organizationId = null)
        {
            try
            {
                var orgId = organizationId ?? _organizationId;
                _traceManager.Data(Resources.LfdsManager_RetrievingOrgTrustees, orgId);
                var organizationUserList = new List<OrganizationMemberData>();
                var rootNode = _lfdsSettings.organizations[0]; //initial org is always root org

                // For the root, only its own members are listed, with the path "Root". Its child
                // organizations are not walked.
                if (rootNode.ID == orgId)
                {
                    var organizationUsers = new OrganizationMemberData(rootNode.ID, rootNode.Name, "Root");
                    organizationUsers.Users = _lfdsDb.GetUsersByContainer(rootNode.ID).Select(
                        u => new MemberData
                        {
                            SID = u.SIDString,
                            Name = u.Name
                        });
                    organizationUsers.Groups = _lfdsDb.GetGroupsByContainer(rootNode.ID).Select(
                        g => new MemberData
                        {
                            SID = g.SIDString,
                            Name = g.Name
                        });
                    organizationUserList.Add(organizationUsers);
                }
                else
                {
                    // Only the root's direct children are searched, matched by name against the
                    // container's EffectiveNamespace, and then that child's whole subtree is
                    // walked. If no child matches, the null node makes the helper throw, which is
                    // wrapped below.
                    var rootChildren = rootNode.Children.ToList(); //copy
                    var currentContainer = _lfdsDb.GetContainer(orgId);
                    var currentOrg = rootChildren.Find(c => c.Name == currentContainer.EffectiveNamespace);
                    GetOrganizationMemberHelper(currentOrg, "Root", organizationUserList);
                }

                _traceManager.Data(Resources.LfdsManager_RetrievingOrgTrustees_Success, organizationUserList);

                return organizationUserList;
            }
            catch (Exception ex)
            {
                var errMsg = Resources.LfdsManager_RetrievingOrgTrustees_Exception + Environment.NewLine + ex.Message;
                _traceManager.Error(errMsg);
                throw new Exception(errMsg, ex);
            }
        }

        /// <summary>
        /// The null check runs before the try, so a missing name throws ArgumentNullException
        /// without an error trace. The group is placed in the container set by SetOrganizationId,
        /// and its SID string is returned for later AddGroupMembers calls.
        /// </summary>
        public string CreateGroup(GroupData lfsGroup)
        {
            _traceManager.Verbose(Resources.LfdsManager_CreatingLfdsGroup);
            _traceManager.Data(Resources.LfdsManager_CreatingLfdsGroup_Data, lfsGroup);
            if (lfsGroup.GroupName == null) throw new ArgumentNullException("lfsGroup");
            try
            {
                var lfdsGroup = Group.Create(_lfdsDb);
                lfdsGroup.Name = lfsGroup.GroupName;
                lfdsGroup.ContainerID = _organizationId;
                lfdsGroup.Register();
                _traceManager.Verbose(string.Format(Resources.LfdsManager_CreatingLfdsGroup_Success, lfdsGroup.SIDString));
                return lfdsGroup.SIDString;
            }
            catch (Exception ex)
            {
                var errMsg = Resources.LfdsManager_CreatingLfdsGroup_Exception + Environment.NewLine + ex.Message;
                _traceManager.Error(errMsg);
                throw new Exception(errMsg, ex);
            }
        }

        /// <summary>
        /// The group is looked up by SID and given the listed member SIDs in one call. Any failure,
        /// including a missing group, is traced and wrapped.
        /// </summary>
        public void AddGroupMembers(string lfdsGroupSid, List<string> memberLfdsSids)
        {
            _traceManager.Verbose(string.Format(Resources.LfdsManager_AddingGroupMembers, lfdsGroupSid));
            _traceManager.Data(Resources.LfdsManager_AddingGroupMembers_Members, memberLfdsSids);
            try
            {
                _lfdsDb.GetGroup(lfdsGroupSid).SetMembers(memberLfdsSids);
                _traceManager.Verbose(Resources.LfdsManager_AddingGroupMembers_Success);
            }
            catch (Exception ex)
            {
                var errMsg = Resources.LfdsManager_AddingGroupMembers_Exception + Environment.NewLine + ex.Message;
                _traceManager.Error(errMsg);
                throw new Exception(errMsg, ex);
            }
        }

        /// <summary>
        /// Reads a comma-separated list from the AttributesToMigrate app setting. A string
        /// attribute definition is registered for each name not yet present, comparing lowercased
        /// names with existing URIs. Names are not trimmed, so "a, b" yields " b". A missing or
        /// blank setting does nothing, and errors here are neither caught nor traced.
        /// </summary>
        public void AddAttributeDefinitions()
        {
            var allAttributeDefinitions = _lfdsDb.GetAllAttributeDefinitions();
            if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings.Get("AttributesToMigrate")))
            {
                var attributesToMigrate = ConfigurationManager.AppSettings.Get("AttributesToMigrate").Split(",".ToCharArray()).ToList();
                foreach (var attrDef in attributesToMigrate)
                {
                    if (!allAttributeDefinitions.Any(a => a.URI == attrDef.ToLower()))
                    {
                        AttributeDefinition newDef = AttributeDefinition.Create(_lfdsDb);
                        newDef.DataType = AttributeValueType.String;
                        newDef.URI = attrDef.ToLower();
                        newDef.Register();
                    }
                }
            }
        }

        ///  <summary>
        ///  Computes a derived key using Password-Based Key Derivation Function 2 (PBKDF2) with <c>HMACSHA1</c>.
        /// </summary>
        ///  <param name="password">Password used to produce Derived Key.</param>
        ///  <param name="salt">Generates the unique salt.</param>
        ///  <returns>Password Derived Key.</returns>
        private static byte[] GetDerivedKey(string password, out byte[] salt)
        {
            // The library generates a random 8-byte salt and runs 100000 iterations, and 20 bytes
            // are taken as the key. The salt differs on each call, so equal passwords give
            // different keys.
            using (var dkSource = new Rfc2898DeriveBytes(password, 8, 100000))
            {
                salt = dkSource.Salt;
                return dkSource.GetBytes(20);
            }
        }

        /// <summary>
        /// Builds a one-user import batch: a Users root in the lm namespace holding one User
        /// element. The User element carries name, container, comment, salt, derived password and
        /// flags attributes, then optional Licenses, Attributes and Claims children. withoutLicense
        /// drops the Licenses element for the retry in CreateUser. Conflicting e-mails are recorded
        /// in the app state as a side effect.
        /// </summary>
        private string GetSyncBatchXml(UserData singleUser, int lfdsOrganizationId, bool withoutLicense = false)
        {
            var nameSpace = "http://obnevio.com/namespaces/lm";
            XmlDocument syncBatch = new XmlDocument();

            XmlNode users = syncBatch.CreateElement("Users");

            XmlAttribute xmlns = syncBatch.CreateAttribute("xmlns");
            xmlns.Value = nameSpace;
            users.Attributes.Append(xmlns);

            XmlNode user = syncBatch.CreateElement("User");
            XmlAttribute username = syncBatch.CreateAttribute("Name");
            username.Value = singleUser.UserName;
            XmlAttribute containerId = syncBatch.CreateAttribute("ContainerId");
            containerId.Value = lfdsOrganizationId.ToString();
            XmlAttribute comments = syncBatch.CreateAttribute("Comments");
            comments.Value = singleUser.Description;

            //handle password and salt
            XmlAttribute salt = syncBatch.CreateAttribute("Salt");
            XmlAttribute derivedPassword = syncBatch.CreateAttribute("DerivedPassword");
            // Without a stored password, a fresh salt and key are derived here, so this pair
            // changes on every call.
            if (string.IsNullOrEmpty(singleUser.Password))
            {
                byte[] saltBytes;
                byte[] rfcPassword = GetDerivedKey("", out saltBytes);
                salt.Value = System.Convert.ToBase64String(saltBytes);
                derivedPassword.Value = System.Convert.ToBase64String(rfcPassword);
            }
            else
            {
                // The stored salt text is UTF-8 encoded and then Base64 encoded, so the import
                // gets those bytes, not a decoded salt.
                byte[] saltBytes = Encoding.UTF8.GetBytes(singleUser.Salt);
                salt.Value = System.Convert.ToBase64String(saltBytes);

                // The stored password is read as hex, two characters per byte: "0aff" gives 0x0A,
                // 0xFF and Base64 "Cv8=". The loop expects an even length.
                var inLength = singleUser.Password.Length;
                var retArr = new byte[inLength / 2];
                for (int i = 0; i < inLength; i += 2)
                {
                    retArr[i / 2] = System.Convert.ToByte(singleUser.Password.Substring(i, 2), 16);
                }

                derivedPassword.Value = System.Convert.ToBase64String(retArr);
            }

            XmlAttribute flags = syncBatch.CreateAttribute("Flags");

            // The password and derived-password flags are always set, and the others follow the
            // user. For example, IgnorePasswordExpiration true, LockPassword false and IsDisabled
            // false give UsesPassword, UsesDerivedPassword, IgnoreExpiration and
            // PasswordCanChange.
            flags.Value =
                (
                                  /*User enabled*/UserFlags.UsesPassword
                                  | UserFlags.UsesDerivedPassword
                                  /*IgnorePasswordExpiration*/
                                  | (singleUser.IgnorePasswordExpiration ? UserFlags.IgnoreExpiration : 0)
                                  /*PasswordCanChange*/
                                  | (singleUser.LockPassword ? 0 : UserFlags.PasswordCanChange)
                                  /*AccountDisabled*/
                                  | (singleUser.IsDisabled ? UserFlags.AccountDisabled : 0)
                                  ).ToString();

            user.Attributes.Append(username);
            user.Attributes.Append(containerId);
            user.Attributes.Append(comments);
            user.Attributes.Append(salt);
            user.Attributes.Append(derivedPassword);
            user.Attributes.Append(flags);

            //set license
            if (!withoutLicense && singleUser.UserStatus != UserStatus.NotLicensed)
            {
                XmlNode licenses = syncBatch.CreateElement("Licenses");
                XmlNode license = syncBatch.CreateElement("License");
                switch (singleUser.UserStatus)
                {
                    case UserStatus.Read:
                        license.InnerText = "{" + WellKnownLicenseType.Retrieval.ToString() + "}";
                        break;

                    case UserStatus.Restricted:
                        license.InnerText = "{" + WellKnownLicenseType.Restricted.ToString() + "}";
                        break;

                    case UserStatus.Full:
                        license.InnerText = "{" + WellKnownLicenseType.Full.ToString() + "}";
                        break;

                    // Statuses other than the three above leave the License element empty, but it
                    // is still appended.
                    default: // UserStatus.notlicensed.
                        break;
                }
                licenses.AppendChild(license);
                user.AppendChild(licenses);
            }

            //non emails can just add them as attributes
            if (singleUser.AttributeDictionary != null)
            {
                // The Attributes element is created only when at least one key is not an e-mail
                // key, so no empty element is written. Each value is sent as type string under its
                // original key.
                if (singleUser.AttributeDictionary.Any(a => !EMAIL_KEYS.Any(email => email == a.Key.ToLower())))
                {
                    XmlNode attributes = syncBatch.CreateElement("Attributes");
                    foreach (var attr in singleUser.AttributeDictionary)
                    {
                        if (!EMAIL_KEYS.Any(email => email == attr.Key.ToLower()))
                        {
                            XmlNode attribute = syncBatch.CreateElement("Attribute");

                            XmlAttribute attrNameProp = syncBatch.CreateAttribute("name");
                            attrNameProp.Value = attr.Key;
                            XmlAttribute attrValueProp = syncBatch.CreateAttribute("value");
                            attrValueProp.Value = attr.Value;
                            XmlAttribute attrTypeProp = syncBatch.CreateAttribute("type");
                            attrTypeProp.Value = "string";

                            attribute.Attributes.Append(attrNameProp);
                            attribute.Attributes.Append(attrValueProp);
                            attribute.Attributes.Append(attrTypeProp);

                            attributes.AppendChild(attribute);
                        }
                    }

                    user.AppendChild(attributes);
                }
            }

            //it's an email: set it as the email
            if (singleUser.AttributeDictionary != null)
            {
                if (singleUser.AttributeDictionary.Any(a => EMAIL_KEYS.Any(email => email == a.Key.ToLower())))
                {
                    // Only e-mail-key values that are non-null and contain '@' qualify. The first
                    // in the dictionary's enumeration order becomes the claim, and if none qualify
                    // no Claims element is written.
                    var emails = singleUser.AttributeDictionary.Where(a => EMAIL_KEYS.Any(email => email == a.Key.ToLower()) && a.Value != null && a.Value.Contains('@'));
                    if (emails.Count() > 0)
                    {
                        var firstemail = emails.First();

                        XmlNode claims = syncBatch.CreateElement("Claims");
                        XmlNode claim = syncBatch.CreateElement("Claim");

                        XmlAttribute claimNameProp = syncBatch.CreateAttribute("name");
                        claimNameProp.Value = CLAIM_EMAIL_ADDRESS;
                        XmlAttribute claimTypeProp = syncBatch.CreateAttribute("type");
                        claimTypeProp.Value = "string";
                        claim.Attributes.Append(claimNameProp);
                        claim.Attributes.Append(claimTypeProp);

                        XmlNode claimValue = syncBatch.CreateElement("Value");
                        claimValue.InnerText = firstemail.Value;
                        claim.AppendChild(claimValue);
                        claims.AppendChild(claim);

                        user.AppendChild(claims);

                        if (emails.Count() > 0)
                        {
                            // When the first and last qualifying values differ, all qualifying
                            // values are recorded against the user's SID. Equal values, such as
                            // the same address under both keys, record nothing.
                            if (emails.First().Value != emails.Last().Value)
                            {
                                _appStateManager.AddConflictingEmails(singleUser.Sid, emails.Select(a => a.Value).ToList());
                            }
                        }
                    }
                }
            }


            // The root is appended last, and OuterXml serializes the whole document as the string
            // passed to ImportUserList.
            users.AppendChild(user);
            syncBatch.AppendChild(users);

            return syncBatch.OuterXml;
        }

        /// <summary>
        /// Imports the user into the organization set by SetOrganizationId, reading only the first
        /// import result since the batch holds one user. Example: a Full user fails with
        /// InsufficientLicenses when licenses are used up. It is then imported again without a
        /// license, and the result has the new SID with IsLicensed false.
        /// </summary>
        public CreateUserResult CreateUser(UserData user)
        {
            _traceManager.Verbose(Resources.LfdsManager_CreatingLfdsUser);
            _traceManager.Data(Resources.LfdsManager_CreatingLfdsUser_Data, user);
            try
            {
                var result = new CreateUserResult();
                /*** Create User ***/
                string syncBatch = GetSyncBatchXml(user, _organizationId);
                List<UserImportResult> importResults = _lfdsDb.ImportUserList(wellformedSyncBatch: syncBatch);

                if (!string.IsNullOrEmpty(importResults[0].Error))
                {
                    if (importResults[0].Error.Contains("InsufficientLicenses"))
                    {
                        //user needs to be created without license
                        string syncBatchUnlicensed = GetSyncBatchXml(user, _organizationId, true);
                        List<UserImportResult> importResultsUnlicensed = _lfdsDb.ImportUserList(wellformedSyncBatch: syncBatchUnlicensed);
                        if (string.IsNullOrEmpty(importResultsUnlicensed[0].Error))
                        {
                            result.SID = importResultsUnlicensed[0].SID;
                            result.IsLicensed = false;
                        }
                        else
                        {
                            throw new Exception(Resources.LfdsManager_CreatingLfdsUser_Exception + Environment.NewLine + importResultsUnlicensed[0].Error);
                        }
                    }
                    else
                    {
                        // Errors other than a license shortage are thrown with the server's text
                        // alone.
                        throw new Exception(importResults[0].Error);
                    }
                }
                else
                {
                    result.SID = importResults[0].SID;
                    result.IsLicensed = true;
                }

                // A success result without a SID is still treated as a failure.
                if (string.IsNullOrEmpty(result.SID))
                {
                    throw new Exception(Resources.LfdsManager_CreatingLfdsUser_EmptySID);
                }
                _traceManager.Verbose(string.Format(Resources.LfdsManager_CreatingLfdsUser_Success, result.SID, result.IsLicensed));

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are traced as they are and rethrown with throw, keeping the original
                // type and stack trace. The other methods wrap them instead.
                _traceManager.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Looks up the user by SID, sets its remaining password uses to zero and saves the change
        /// through Update.
        /// </summary>
        public void RequirePasswordReset(string lfdsSid)
        {
            _traceManager.Verbose(string.Format(Resources.LfdsManager_UpdatingPassReset, lfdsSid));
            try
            {
                // The cast assumes the SID belongs to a ObnevioUser. Any other type throws
                // InvalidCastException, which is logged and rethrown.
                ObnevioUser lfdsUser = (ObnevioUser)_lfdsDb.GetUser(lfdsSid);
                lfdsUser.PasswordUsesLeft = 0;
                lfdsUser.Update();

                _traceManager.Verbose(Resources.LfdsManager_UpdatingPassReset_Success);
            }
            catch (Exception ex)
            {
                _traceManager.Error(ex);
                throw;
            }
        }
    }
}
