/*
 * Reads users and groups from an LFS database on either SQL Server or Oracle, takes each user's
 * license status from a local SQLite file, and rewrites every stored reference to one SID so that
 * it points at another. Connect must run first: it sets _isSql, opens _dbConnection, and then
 * opens _sqLiteConnection from the folder of the LFS service found in the registry. Every other
 * method picks its SQL dialect and provider classes from _isSql and casts _dbConnection to match.
 * SIDs move between methods as "0x"-prefixed uppercase hex strings and are turned back into byte
 * arrays whenever they are bound as query parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obnevio.ITrusteeMigration;
using System.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using Obnevio.ITrusteeMigration.LfsManagement;
using Obnevio.ITrusteeMigration.SharedModels;
using System.Data.SQLite;
using System.Data.Common;
using Obnevio.ITrusteeMigration.Properties;
using System.Data;
using System.Security.Principal;
using Microsoft.Win32;

namespace LfsManagement
{
    /// <summary>
    /// Until Connect succeeds, the connection fields are null, so every other public member depends
    /// on Connect having been called and having returned without throwing.
    /// </summary>
    public class LfsManager : ILfsManager
    {
        /// <summary>
        /// Flag for if the Database that we are connecting to is the SQL Server database.
        /// </summary>
        private bool _isSql;
        /// <summary>
        /// Receives the verbose, data and error trace output from every method, including the
        /// wrapped exceptions before they are rethrown.
        /// </summary>
        private readonly ITraceManager _traceManager;
        /// <summary>
        /// Holds a SqlConnection when _isSql is true and an OracleConnection otherwise. The queries
        /// cast it to the concrete type, so this field and _isSql must always be set together, as
        /// Connect does.
        /// </summary>
        private DbConnection _dbConnection;
        /// <summary>
        /// Connection to LFS SQLite database.
        /// </summary>
        private SQLiteConnection _sqLiteConnection;

        /// <summary>
        /// Only stores the trace sink. No connection is opened until Connect is called.
        /// </summary>
        public LfsManager(ITraceManager traceManager)
        {
            this._traceManager = traceManager;
        }

        /// <summary>
        /// Loads the whole trustee table and handles each row in turn. Every kept id is recorded
        /// with its SID, group rows are given their member ids, and user rows also get attributes,
        /// privilege and license status. After the loop, member ids are turned into SIDs and
        /// trusted_group SIDs are added to their groups. Any exception along the way is wrapped,
        /// traced and rethrown, so the caller gets either a complete result or nothing.
        /// </summary>
        public LfsTrustees ReadTrustees()
        {
            _traceManager.Verbose(Resources.LfsManager_Trace_ReadingTrusteeData);
            var usersList = new List<UserData>();
            var userDictionary = new Dictionary<int, string>();
            var groupDictionary = new Dictionary<int, GroupData>();
            try
            {
                foreach (DataRow row in QueryTrusteeTable().Rows)
                {
                    var byteSid = (byte[])row["sid"];
                    // Bytes {0x01, 0x05, 0xAB} become "01-05-AB" from BitConverter and then
                    // "0x0105AB". ConvertByteToHex and ConvertHexToByteArray use and expect the
                    // same format.
                    var sid = "0x" + BitConverter.ToString(byteSid).Replace("-", "");
                    var trusteeName = (string)row["trustee_name"];
                    // SQL Server returns this column as a bool. The other path casts it to short
                    // and counts any value of 1 or more as a user.
                    var isUser = _isSql ? (bool)row["isuser"] : (short)row["isuser"] >= 1;
                    // On the Oracle path the numeric columns go through ToString and int.Parse
                    // rather than a direct cast. The same pattern is used for trustee_flags and
                    // temp_pass below.
                    var id = _isSql ? (int)row["trustee_id"] : int.Parse(row["trustee_id"].ToString());
                    // A database NULL becomes a C# null for description, password and salt alike.
                    string description = row["descrip"] is System.DBNull ? null : (string)row["descrip"];
                    string password = row["password"] is System.DBNull ? null : (string)row["password"];
                    string salt = row["salt"] is System.DBNull ? null : (string)row["salt"];
                    var trusteeFlags = _isSql ? (int)row["trustee_flags"] : int.Parse(row["trustee_flags"].ToString());
                    var tempPass = _isSql ? (int)row["temp_pass"] : int.Parse(row["temp_pass"].ToString());

                    // Trustee ids 3, 4 and 5 are left out of everything: they are not in the
                    // result, not in the id-to-SID map, and so never resolved as group members.
                    if (id != 3 && id != 4 && id != 5)
                    {
                        // Groups are also recorded here, so a group listed as another group's
                        // member still resolves to its SID. A duplicate trustee_id throws on Add,
                        // and the catch below wraps that error.
                        userDictionary.Add(id, sid);
                        if (!isUser)
                        {
                            // At this point only member ids are filled in. AssignUserSidToGroup
                            // adds the member SIDs once every row has been seen.
                            var group = new GroupData(trusteeName, sid, id, partial: false);
                            using (var groupDataTable = new DataTable())
                            {
                                AssignMemberlistToGroupData(group, groupDataTable);
                                // key is TrusteeId
                                groupDictionary.Add(group.GroupTrusteeId, group);
                                // Group rows stop here and skip the attribute, privilege and
                                // license lookups that only users get.
                                continue;
                            }
                        }

                        // Gets Attributes
                        var attributes = GetAttributes(sid);

                        // Get LFS assigned Privilege
                        using (var privDataTable = new DataTable())
                        {
                            // Comes back as 0 when account_security has no row for this SID.
                            var userPrivilege = GetUserPrivilege(byteSid, privDataTable);
                            // Comes back as -1 when neither SQLite named-user table knows the SID.
                            var userStatus = QueryUserStatus(sid);
                            _traceManager.Verbose(String.Format(Resources.LfsManager_Trace_SuccessReadingPriviledges, trusteeName, sid));
                            usersList.Add(new UserData(sid,
                            id,
                            trusteeName,
                            description,
                            password,
                            salt,
                            trusteeFlags,
                            tempPass,
                            userPrivilege,
                            userStatus,
                            attributes,
                            partial: false));
                        }
                    }
                }

                // Insert sids which group contains into group.GroupMemberSID
                AssignUserSidToGroup(userDictionary, groupDictionary);
                // Runs after AssignUserSidToGroup, so the trusted LDAP and domain SIDs are
                // appended after the SIDs of the resolved members.
                QueryLdapAndDomainGroup(groupDictionary);
            }
            catch (Exception ex)
            {
                // The wrapping message is the resource text, a newline and the original message,
                // and the original exception is kept as the inner exception.
                var exception = new Exception(string.Format(Resources.LfsManager_ReadingTrusteeData_Exception + Environment.NewLine +
                                                             ex.Message), ex);
                _traceManager.Error(exception);
                throw exception;
            }
            _traceManager.Verbose(Resources.LfsManager_ReadingTrusteesData_Success);
            return new LfsTrustees
            {
                Users = usersList,
                Groups = groupDictionary.Values.ToList()
            };
        }

        /// <summary>
        /// For each group, looks up every member id in the id-to-SID map and appends the SID when
        /// the id is found. Ids that were skipped or never present are dropped silently. For
        /// example, members [7, 9] with only 7 in the map add just 7's SID.
        /// </summary>
        private static void AssignUserSidToGroup(Dictionary<int, string> userDictionary, Dictionary<int, GroupData> groupDictionary)
        {
            foreach (var groupKVPair in groupDictionary)
            {
                var groupData = groupKVPair.Value;
                foreach (var member in groupData.GroupMembersID)
                {
                    if (userDictionary.ContainsKey(member))
                    {
                        groupData.GroupMembersSID.Add(userDictionary[member]);
                    }
                }
            }
        }

        /// <summary>
        /// Reads every trusted_group row and adds its SID to the group with that trustee_id. Each
        /// row's trustee_id must be a key of groupDictionary, because the indexer throws
        /// KeyNotFoundException otherwise, and ReadTrustees wraps that error.
        /// </summary>
        private void QueryLdapAndDomainGroup(Dictionary<int, GroupData> groupDictionary)
        {
            using (var trustedGroupDataTable = new DataTable())
            {
                // Get LDAP and Domain Group SID
                var sqlCommand = "SELECT * from trusted_group";
                if (_isSql)
                {
                    using (var sqlcmd = new SqlCommand(sqlCommand, (SqlConnection)_dbConnection))
                    using (var da = new SqlDataAdapter(sqlcmd))
                    {
                        da.Fill(trustedGroupDataTable);
                    }
                }
                else
                {
                    // Query for Oracle
                    using (var oracleCmd = new OracleCommand(sqlCommand, (OracleConnection)_dbConnection))
                    using (var da = new OracleDataAdapter(oracleCmd))
                    {
                        da.Fill(trustedGroupDataTable);
                    }
                }

                // Assign LDAP and Domain Group SID to GroupData.
                foreach (DataRow row in trustedGroupDataTable.Rows)
                {
                    var trusteeId = int.Parse(row["trustee_id"].ToString());
                    // The SID bytes are put into the same "0x" hex form that ReadTrustees uses for
                    // trustee SIDs.
                    groupDictionary[trusteeId].GroupMembersSID.Add(ConvertByteToHex((byte[])row["sid"]));
                }
            }
        }

        /// <summary>
        /// Looks up account_security by the raw SID bytes and fills the caller's table. Only the
        /// first row's privs value is used, any later rows are ignored, and the result is 0 when no
        /// row matches.
        /// </summary>
        private int GetUserPrivilege(byte[] byteSid, DataTable privDataTable)
        {
            if (_isSql)
            {
                var sqlCommand = "SELECT * from account_security where sid = @byteSid";
                using (var sqlcmd = new SqlCommand(sqlCommand, (SqlConnection)_dbConnection))
                {
                    // The byte array is bound as binary, so the match is an exact byte comparison
                    // against the stored SID.
                    sqlcmd.Parameters.AddWithValue("@byteSid", byteSid);
                    using (var da = new SqlDataAdapter(sqlcmd))
                    {
                        da.Fill(privDataTable);
                    }
                }
            }
            else
            {
                var oracleCommand = "SELECT * from account_security where sid = :byteSid";
                using (var oracleCmd = new OracleCommand(oracleCommand, (OracleConnection)_dbConnection))
                {
                    oracleCmd.Parameters.Add(new OracleParameter("byteSid", byteSid));
                    using (var da = new OracleDataAdapter(oracleCmd))
                    {
                        da.Fill(privDataTable);
                    }
                }
            }

            // Default used when the SID has no account_security row.
            var privilege = 0;

            if (privDataTable.Rows.Count > 0)
            {
                privilege = int.Parse(privDataTable.Rows[0]["privs"].ToString());
            }

            return privilege;
        }

        /// <summary>
        /// Appends the member_id of every grouplist row whose group_id is the group's trustee id.
        /// Rows are added to the table that is passed in, so the caller must pass a fresh, empty
        /// table, as ReadTrustees does, or earlier rows would be added again.
        /// </summary>
        private void AssignMemberlistToGroupData(GroupData groupData, DataTable groupDataTable)
        {
            if (_isSql)
            {
                var sqlCommand = "SELECT * from grouplist where group_id = @groupId";
                using (var sqlcmd = new SqlCommand(sqlCommand, (SqlConnection)_dbConnection))
                {
                    sqlcmd.Parameters.AddWithValue("@groupId", groupData.GroupTrusteeId);
                    using (var da = new SqlDataAdapter(sqlcmd))
                    {
                        da.Fill(groupDataTable);
                        foreach (DataRow row in groupDataTable.Rows)
                        {
                            // SQL Server gives member_id as an int that can be cast directly. The
                            // Oracle branch below parses it through its string form instead.
                            groupData.GroupMembersID.Add((int)row["member_id"]);
                        }
                    }
                }
            }
            else
            {
                // Query for Oracle
                var oracleCommand = "SELECT * from grouplist where group_id = :groupId";
                using (var oracleCmd = new OracleCommand(oracleCommand, (OracleConnection)_dbConnection))
                {
                    oracleCmd.Parameters.Add(new OracleParameter("groupId", groupData.GroupTrusteeId));
                    using (var da = new OracleDataAdapter(oracleCmd))
                    {
                        da.Fill(groupDataTable);
                        foreach (DataRow row in groupDataTable.Rows)
                        {
                            groupData.GroupMembersID.Add(int.Parse(row["member_id"].ToString()));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the entire trustee table into memory with the provider chosen by _isSql. The
        /// caller owns the returned table.
        /// </summary>
        private DataTable QueryTrusteeTable()
        {
            var trusteeTable = new DataTable();
            var trusteeCommandString = "SELECT * from trustee";
            if (_isSql)
            {
                using (var trustCmd = new SqlCommand(trusteeCommandString, (SqlConnection)_dbConnection))
                using (var da = new SqlDataAdapter(trustCmd))
                {
                    da.Fill(trusteeTable);
                }
            }
            else
            {
                using (var trustCmd = new OracleCommand(trusteeCommandString, (OracleConnection)_dbConnection))
                using (var da = new OracleDataAdapter(trustCmd))
                {
                    da.Fill(trusteeTable);
                }
            }
            return trusteeTable;
        }

        /// <summary>
        /// Returns a map that always has exactly the two default attribute keys, filled from this
        /// SID's trustee_attr rows. Attribute names outside the defaults are ignored.
        /// </summary>
        private Dictionary<string, string> GetAttributes(string sid)
        {
            // Dictionary with all default attributes
            // Keys are stored in lowercase so that attr_name can be matched case-insensitively. A
            // default attribute that has no row, or only a blank value, keeps null.
            Dictionary<string, string> attributes = new List<string> { "[FORMS]Email", "[Workflow]E-mail" }.ToDictionary(attributeKey => attributeKey.ToLower(), attributeKey => (string)null);
            // The hex SID string is turned back into bytes so it can match the binary sid column.
            var byteSid = ConvertHexToByteArray(sid);

            using (var attributeTable = new DataTable())
            {

                if (_isSql)
                {
                    using (var sqlcmd = new SqlCommand("SELECT * from trustee_attr WHERE sid = @byteSid", (SqlConnection)_dbConnection))
                    {
                        sqlcmd.Parameters.AddWithValue("@byteSid", byteSid);
                        using (var da = new SqlDataAdapter(sqlcmd))
                        {
                            da.Fill(attributeTable);
                        }
                    }
                }
                else
                {
                    using (var trustCmd = new OracleCommand("SELECT * from trustee_attr WHERE sid = :byteSid", (OracleConnection)_dbConnection))
                    {
                        trustCmd.Parameters.Add(new OracleParameter("byteSid", byteSid));
                        using (var da = new OracleDataAdapter(trustCmd))
                        {
                            da.Fill(attributeTable);
                        }
                    }
                }

                foreach (DataRow attrRow in attributeTable.Rows)
                {
                    // Both sides are lowercased, so a row named "[Forms]EMAIL" fills the
                    // "[forms]email" key. When several rows match the same key, the last non-blank
                    // one wins.
                    if (attributes.ContainsKey(attrRow["attr_name"].ToString().ToLower()) &&
                        !string.IsNullOrWhiteSpace(attrRow["attr_val"] as string))
                    {
                        var attrName = ((string)attrRow["attr_name"]).ToLower();
                        string value = attrRow["attr_val"] is System.DBNull ? null : (string)attrRow["attr_val"];
                        attributes[attrName] = value;
                    }
                }
            }
            return attributes;
        }

        /// <summary>
        /// Chooses the provider and connection string from the configured database type, opens the
        /// main connection, and then opens the SQLite named-user database. Each stage wraps its own
        /// failure in a separate message. If the SQLite stage fails, the main connection has
        /// already been opened and stored.
        /// </summary>
        public void Connect(LfsConfig lfsConfig)
        {
            // Set before the switch. An unknown type still throws below, before any connection is
            // created.
            this._isSql = lfsConfig.LfsDbType == LfsDbType.SqlServer;
            DbConnection conn;
            string connectionString;

            switch (lfsConfig.LfsDbType)
            {
                case LfsDbType.SqlServer:
                    // Both SQL Server strings ask for encryption. With Windows authentication the
                    // process identity is used; otherwise the configured user name and password
                    // are placed in the string.
                    connectionString = lfsConfig.UseWindowsAuth ?
                                    "Data Source=" + lfsConfig.ServerName + "; Initial Catalog = " + lfsConfig.DatabaseName + "; Encrypt = True; Integrated Security=True" :
                                    "Data Source=" + lfsConfig.ServerName + "; Initial Catalog = " + lfsConfig.DatabaseName + "; Encrypt = True; User ID = " + lfsConfig.Username + "; Password = " + lfsConfig.Password;
                    conn = new SqlConnection();
                    break;

                case LfsDbType.Oracle:
                    // When PortNumber is null the descriptor has no PORT element. For example, a
                    // PortNumber of 1521 produces "(PORT=1521)".
                    var portStatement = lfsConfig.PortNumber == null ? string.Empty : string.Format("(PORT={0})", lfsConfig.PortNumber.Value);
                    // "User id=/" makes the Oracle client sign in with the operating-system
                    // identity instead of a named account and password.
                    connectionString = lfsConfig.UseWindowsAuth ?
                        "Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=" + lfsConfig.ServerName + ")" + portStatement + ")(CONNECT_DATA=(SERVICE_NAME=" + lfsConfig.DatabaseName + ")));User id=/;" :
                        "Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=" + lfsConfig.ServerName + ")" + portStatement + ")(CONNECT_DATA=(SERVICE_NAME=" + lfsConfig.DatabaseName
                        + ")));User Id=" + lfsConfig.Username + ";Password=" + lfsConfig.Password + ";";
                    conn = new OracleConnection();
                    break;

                default:
                    throw new Exception(Resources.LfsManager_UnknownServerType);
            }

            try
            {
                _traceManager.Data("LFS config data", lfsConfig);
                // With Windows authentication, the trace records the domain and user name the
                // connection will run as.
                if (lfsConfig.UseWindowsAuth)
                {
                    _traceManager.Data("Use Windows Authentication", Environment.UserDomainName + "\t" + Environment.UserName);
                }

                _traceManager.Verbose("Connecting to LFS database.");
                // The connection string is applied only inside the try, so a malformed string is
                // reported as a connection error just like a failed Open.
                conn.ConnectionString = connectionString;
                conn.Open();
            }
            catch (Exception e)
            {
                _traceManager.Error("Error connecting to LFS database.");
                throw new Exception("Error connecting to LFS database.", e);
            }

            // Assigned only after Open succeeds, so a failed attempt leaves any earlier connection
            // in place.
            this._dbConnection = conn;
            _traceManager.Verbose("Successfully connected to LFS DB.");

            // Connect to LFS SQLite Database
            try
            {
                _traceManager.Verbose("Connecting to LFS SQLite database.");
                // Needs the LFS service to be registered on this machine, because the SQLite file
                // is found from the service's executable folder.
                ConnectToSqliteDb();
            }
            catch (Exception e)
            {
                _traceManager.Error("Error connecting to LFS SQLite Database.");
                throw new Exception("Error connecting to LFS SQLite Database.", e);
            }
            _traceManager.Verbose("Successfully connected to SQLite DB.");
        }

        /// <summary>
        /// Moves every reference from the old LFS SID to the new SID and then deletes the trustee
        /// and its group links. Everything runs in one batch inside a single transaction. lfsSid
        /// must be a "0x" hex string, and lfdsSid must be a SID string that SecurityIdentifier can
        /// parse. The table and version lookups run before the transaction starts.
        /// </summary>
        public void OverrideSid(string lfsSid, string lfdsSid, int trusteeId)
        {
            _traceManager.Verbose(String.Format(Resources.LfsManager_Trace_LfsSidOverrideDelete, lfsSid, lfdsSid, trusteeId));
            byte[] oldSid = ConvertHexToByteArray(lfsSid);
            byte[] newSid = ConvertSecurityIdentifierToByteArray(lfdsSid);

            // Check which tables exist in LFS database
            List<string> tableNames = new List<string>();
            // Only the Oracle path checks for the optional WOPI tables ahead of time. The SQL
            // Server batch tests for them itself through INFORMATION_SCHEMA.
            if (!_isSql)
            {
                using (DbCommand cmd = _dbConnection.CreateCommand())
                {
                    // all_tables reports names in uppercase, and the Contains checks further down
                    // look for the same uppercase spellings.
                    cmd.CommandText = "SELECT table_name FROM all_tables WHERE table_name IN ('WOPI_AT','WOPI_USER_INFO')";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            tableNames.Add(reader.GetString(0));
                        }
                    }
                }
            }

            // Check version for transaction isolation level
            var version = new Version();
            using (var cmd = _dbConnection.CreateCommand())
            {
                cmd.CommandText = "SELECT optionvalue FROM dboptions WHERE optionname = 'version'";
                using (var dataReader = cmd.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        version = Version.Parse((string)dataReader["optionvalue"]);
                    }

                }
            }

            // The command is built from the same connection and bound to the transaction below, so
            // every statement in the batch commits or rolls back together.
            var command = _dbConnection.CreateCommand();
            // Oracle asks for ReadCommitted explicitly, while SQL Server starts the transaction
            // with the provider's default isolation level.
            var transaction = _isSql ? _dbConnection.BeginTransaction() : _dbConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            command.Connection = _dbConnection;
            // SqlClient refuses to run a command on a connection that has a pending transaction
            // unless the command's Transaction property is set.
            command.Transaction = transaction;

            try
            {
                if (_isSql)
                {
                    // SQL Server
                    var sb = new StringBuilder();
                    // Adds the new SID to trusted_allow only if it is not already there, then
                    // moves every sid, creator, deleter and owner column that holds the old SID
                    // over to the new one.
                    sb.Append(@"
                        IF NOT EXISTS( SELECT 1 FROM trusted_allow WHERE sid = @lfdsSID )
                        BEGIN
                            INSERT INTO trusted_allow (sid) VALUES (@lfdsSID);
                        END;
                        Update account_security SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update annaccess SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update audit_reason_choices SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update bizproc_entity_trustee SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update certificate_store SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update defaultacl SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update entryacl SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update propacl SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update psetacl SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update tagacl SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update trustee_attr SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update trustee_tag SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update vhist_annaccess SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update volacl SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update watermarks SET sid = @lfdsSID WHERE sid = @lfsSID;
                        Update vhist_ann SET ann_creator = @lfdsSID WHERE ann_creator = @lfsSID;
                        Update ann SET ann_creator = @lfdsSID WHERE ann_creator = @lfsSID;
                        Update annhist SET creator = @lfdsSID WHERE creator = @lfsSID;
                        Update toc SET creator = @lfdsSID WHERE creator = @lfsSID;
                        Update doc SET deleter = @lfdsSID WHERE deleter = @lfsSID;
                        Update recycle_bin SET deleter = @lfdsSID WHERE deleter = @lfsSID;
                        Update recycle_elec SET deleter = @lfdsSID WHERE deleter = @lfsSID; ");

                    // Chooses the freeze table by server version: 8.9 and 7.x use freeze, while
                    // 8.10, 8.11 and 9.0 use frozen.
                    if (version.Major < 8 || (version.Major == 8 && version.Minor < 10))
                    {
                        // Obnevio Server 8.10 and lower
                        sb.Append("Update freeze SET freezer = @lfdsSID WHERE freezer = @lfsSID; ");
                    }
                    else
                    {
                        // Obnevio Server 8.10 and higher
                        sb.Append("Update frozen SET freezer = @lfdsSID WHERE freezer = @lfsSID; ");
                    }

                    // The trustee's grouplist rows, whether it appears as group or as member, are
                    // deleted before the trustee row. The WOPI tables are updated only when
                    // INFORMATION_SCHEMA reports columns for them.
                    sb.Append(@"
                        Update plock SET owner = @lfdsSID WHERE owner = @lfsSID;
                        Update toc SET reviewer = @lfdsSID WHERE reviewer = @lfsSID;
                        Update document_signatures SET signed_by = @lfdsSID WHERE signed_by = @lfsSID;
                        Update stamp SET stamp_owner = @lfdsSID WHERE stamp_owner = @lfsSID;
                        Update toc SET toc_modifier = @lfdsSID WHERE toc_modifier = @lfsSID;
                        Update toc SET toc_owner = @lfdsSID WHERE toc_owner = @lfsSID;
                        Update deleted_ver SET who = @lfdsSID WHERE who = @lfsSID;
                        Update user_area SET uarea_owner = @lfdsSID WHERE uarea_owner = @lfsSID;
                        Update vhist_toc SET who = @lfdsSID WHERE who = @lfsSID;
                        Update activity_log SET who = @lfdsSID WHERE who = @lfsSID;
                        Update active_doc SET who = @lfdsSID WHERE who = @lfsSID;
                        Delete FROM grouplist WHERE group_id = @trusteeId OR member_id = @trusteeId;
                        Delete FROM trustee WHERE trustee_id = @trusteeId;
                        IF EXISTS(SELECT* FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME= 'wopi_at')
                        BEGIN
                            UPDATE wopi_at SET sid = @lfdsSID where sid = @lfsSID
                        END;
                        IF EXISTS(SELECT* FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME= 'wopi_user_info')
                        BEGIN
                            UPDATE wopi_user_info SET sid = @lfdsSID where sid = @lfsSID
                        END;");

                    // All the statements are sent as one command text, so a failure in any of them
                    // fails the single ExecuteNonQuery below.
                    command.CommandText = sb.ToString();
                    command.Parameters.Add(new SqlParameter("lfsSID", oldSid));
                    command.Parameters.Add(new SqlParameter("lfdsSID", newSid));
                    command.Parameters.Add(new SqlParameter("trusteeId", trusteeId));
                }
                else
                {
                    // Oracle
                    var sid = BitConverter.ToString(newSid).Replace("-", string.Empty);
                    // On Oracle the new SID is written into the SQL text as a quoted uppercase hex
                    // literal, while the old SID and the trustee id stay as bind parameters.
                    var quotedSid = "'" + sid + "'";

                    // Each WOPI statement becomes an empty string when its table was not found, so
                    // nothing is added to the block for it.
                    var wopiAtUpdateStatement = tableNames.Contains("WOPI_AT") ? "UPDATE wopi_at SET sid = " + quotedSid + " where sid = :lfsSID;"
                        : string.Empty;
                    var wopiUserInfoStatement = tableNames.Contains("WOPI_USER_INFO") ? "UPDATE wopi_user_info SET sid = " + quotedSid + " where sid = :lfsSID;"
                        : string.Empty;

                    // Uses the same version rule as the SQL Server branch to pick between freeze
                    // and frozen.
                    var freezeUpdateStatement = (version.Major < 8 || (version.Major == 8 && version.Minor < 10)) ?
                        // Obnevio Server 8.10 and lower
                        "Update freeze SET freezer = " + quotedSid + " WHERE freezer = :lfsSID;" :
                        // Obnevio Server 8.10 and higher
                        "Update frozen SET freezer = " + quotedSid + " WHERE freezer = :lfsSID;";

                    // A single anonymous PL/SQL block. The inner BEGIN/EXCEPTION catches
                    // DUP_VAL_ON_INDEX, so a SID that is already in trusted_allow does not stop
                    // the updates that follow.
                    command.CommandText = @"
                        BEGIN 
                        BEGIN
                        INSERT INTO trusted_allow VALUES (" + quotedSid + @");
                        EXCEPTION WHEN DUP_VAL_ON_INDEX THEN DBMS_OUTPUT.PUT_LINE ('Already trusted SID. Not inserted.');
                        END;
                        Update account_security SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update annaccess SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update audit_reason_choices SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update bizproc_entity_trustee SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update certificate_store SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update defaultacl SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update entryacl SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update propacl SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update psetacl SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update tagacl SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update trustee_attr SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update trustee_tag SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update vhist_annaccess SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update volacl SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update watermarks SET sid = " + quotedSid + @" WHERE sid = :lfsSID;
                        Update vhist_ann SET ann_creator = " + quotedSid + @" WHERE ann_creator = :lfsSID;
                        Update ann SET ann_creator = " + quotedSid + @" WHERE ann_creator = :lfsSID;
                        Update annhist SET creator = " + quotedSid + @" WHERE creator = :lfsSID;
                        Update toc SET creator = " + quotedSid + @" WHERE creator = :lfsSID;
                        Update doc SET deleter = " + quotedSid + @" WHERE deleter = :lfsSID;
                        Update recycle_bin SET deleter = " + quotedSid + @" WHERE deleter = :lfsSID;
                        Update recycle_elec SET deleter = " + quotedSid + @" WHERE deleter = :lfsSID;
                        " + freezeUpdateStatement + @"
                        Update plock SET owner = " + quotedSid + @" WHERE owner = :lfsSID;
                        Update toc SET reviewer = " + quotedSid + @" WHERE reviewer = :lfsSID;
                        Update document_signatures SET signed_by = " + quotedSid + @" WHERE signed_by = :lfsSID;
                        Update stamp SET stamp_owner = " + quotedSid + @" WHERE stamp_owner = :lfsSID;
                        Update toc SET toc_modifier = " + quotedSid + @" WHERE toc_modifier = :lfsSID;
                        Update toc SET toc_owner = " + quotedSid + @" WHERE toc_owner = :lfsSID;
                        Update deleted_ver SET who = " + quotedSid + @" WHERE who = :lfsSID;
                        Update user_area SET uarea_owner = " + quotedSid + @" WHERE uarea_owner = :lfsSID;
                        Update vhist_toc SET who = " + quotedSid + @" WHERE who = :lfsSID;
                        Update activity_log SET who = " + quotedSid + @" WHERE who = :lfsSID;
                        Update active_doc SET who = " + quotedSid + @" WHERE who = :lfsSID;
                        Delete FROM grouplist WHERE group_id = :trusteeId OR member_id = :trusteeId;
                        Delete FROM trustee WHERE trustee_id = :trusteeId;
                        " + wopiAtUpdateStatement + @"
                        " + wopiUserInfoStatement + @"                        
                        END;";
                    command.Parameters.Add(new OracleParameter("lfsSID", oldSid));
                    command.Parameters.Add(new OracleParameter("trusteeId", trusteeId));
                }

                // Commit is reached only if the whole batch ran without throwing. Otherwise the
                // catch rolls back.
                command.ExecuteNonQuery();
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // The thrown message is the resource text, followed by the rollback error text if
                // the rollback also failed. The batch's own exception is kept as the inner
                // exception.
                string exceptionMessage = Resources.LfsManager_Trace_LfsSidOverrideDelete_Exception + Environment.NewLine;
                _traceManager.Error(exceptionMessage);
                try
                {
                    _traceManager.Verbose(Resources.LfsManager_Trace_LfsSidOverrideDelete_Rollback);
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    _traceManager.Error(Resources.LfsManager_Trace_LfsSidOverrideDelete_Rollback_Exception);
                    exceptionMessage += Environment.NewLine + ex2.Message;
                }
                _traceManager.Verbose(Resources.LfsManager_Trace_LfsSidOverrideDelete_Rollback_Success);

                throw new Exception(exceptionMessage, ex);
            }
            _traceManager.Verbose(Resources.LfsManager_Trace_LfsSidOverrideDelete_Success);
        }

        /// <summary>
        /// Removes the SID from both SQLite named-user tables in one SQLite transaction, so either
        /// both deletes are kept or the rollback undoes them. Requires Connect to have opened the
        /// SQLite connection.
        /// </summary>
        public void DeleteAccountFromSqlite(string lfsSid)
        {
            _traceManager.Verbose(String.Format(Resources.LfsManager_DeletingSQLiteLfsSid, lfsSid));
            var byteSid = ConvertHexToByteArray(lfsSid);
            using (var transaction = _sqLiteConnection.BeginTransaction())
            {
                using (var command = _sqLiteConnection.CreateCommand())
                {
                    try
                    {
                        // The same command object is used for both deletes, with only the text
                        // changed between them.
                        command.CommandText = "DELETE from 'lf_named_user' where sid = @lfsSid;";
                        command.Parameters.Add(new SQLiteParameter("@lfsSid", byteSid));
                        command.ExecuteNonQuery();

                        command.CommandText = "DELETE from 'lf_named_user2' where sid = @lfsSid;";
                        command.Parameters.Add(new SQLiteParameter("@lfsSid", byteSid));
                        command.ExecuteNonQuery();
                        // Commit is reached only after both deletes have run.
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        string exceptionMessage = String.Format(Resources.LfsManager_DeletingSQLiteLfsSid_Exception, lfsSid);
                        _traceManager.Error(exceptionMessage);
                        try
                        {
                            _traceManager.Verbose(Resources.LfsManager_DeletingSQLiteLfsSid_Rollback);
                            transaction.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            _traceManager.Error(Resources.LfsManager_DeletingSQLiteLfsSid_Rollback_Exception);
                            exceptionMessage += Environment.NewLine + ex2.Message;
                        }
                        _traceManager.Verbose(Resources.LfsManager_DeletingSQLiteLfsSid_Rollback_Success);

                        throw new Exception(exceptionMessage, ex);
                    }
                }
            }
            _traceManager.Verbose(String.Format(Resources.LfsManager_DeletingSQLiteLfsSid_Success, lfsSid));
        }

        /// <summary>
        /// Finds the folder of the "LFS" service's executable in the registry and opens lfsnu.db
        /// inside it. For example, a service folder of C:\Svc gives "Data Source=C:\Svc\lfsnu.db".
        /// The connection is stored only after Open succeeds.
        /// </summary>
        private void ConnectToSqliteDb()
        {
            var serviceName = "LFS";
            var servicePath = GetServicePath(serviceName);

            // Catches a null or empty path. GetServicePath throws on its own failures instead of
            // returning empty.
            if (string.IsNullOrEmpty(servicePath))
            {
                // if failed to get service path, throw a new exception
                var exceptionMessage = Resources.LfsManager_SQLiteNotFound;
                _traceManager.Error(exceptionMessage);
                throw new Exception(exceptionMessage);
            }

            // get config file
            var conn = new SQLiteConnection();
            var nameDbFile = "\\lfsnu.db";
            conn.ConnectionString = @"Data Source=" + servicePath + nameDbFile;
            conn.Open();
            this._sqLiteConnection = conn;
        }

        /// <summary>
        /// Looks up the license type of a user in the named-user database.
        /// </summary>
        /// <param name="lfsSid">Sid to lookup user status in named-user</param>
        /// <returns>User status, or -1 if the user was not found</returns>
        private int QueryUserStatus(string lfsSid)
        {
            _traceManager.Verbose(String.Format(Resources.LfsManager_ReadUserLicenseType, lfsSid));
            var byteSid = ConvertHexToByteArray(lfsSid);

            using (var command = _sqLiteConnection.CreateCommand())
            {
                // The readonly value in lf_named_user is tried first. lf_named_user2's type is
                // read only when the first query returns no row, which ExecuteScalar reports as
                // null.
                command.CommandText = "SELECT readonly from 'lf_named_user' where sid = @lfsSid;";
                command.Parameters.Add(new SQLiteParameter("@lfsSid", byteSid));
                object obj = command.ExecuteScalar();
                // Stays -1 when neither table has a row for this SID.
                var status = -1;
                if (obj == null)
                {
                    command.CommandText = "SELECT type from 'lf_named_user2' where sid = @lfsSid;";
                    command.Parameters.Add(new SQLiteParameter("@lfsSid", byteSid));
                    if (command.ExecuteScalar() != null)
                    {
                        status = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
                else
                {
                    status = Convert.ToInt32(command.ExecuteScalar());
                }
                _traceManager.Verbose(String.Format(Resources.LfsManager_ReadUserLicenseType_Success, lfsSid));
                return status;
            }
        }

        /// <summary>
        /// Drops the first two characters, taken to be the "0x" prefix without being checked, and
        /// rejects an odd number of remaining digits. Each pair of characters becomes one byte. For
        /// example, "0x01AB" gives "01AB", then 0&lt;&lt;4+1 = 1 and 10&lt;&lt;4+11 = 171, so the
        /// result is {0x01, 0xAB}.
        /// </summary>
        private static byte[] ConvertHexToByteArray(string hex)
        {
            hex = hex.Remove(0, 2);
            if (hex.Length % 2 == 1)
                throw new Exception(Resources.LfsManager_HexStringToBytes_Exception);

            // Shifting right by one halves the digit count, which gives one byte for every two hex
            // characters.
            var arr = new byte[hex.Length >> 1];

            for (var i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte)((ConvertHexToInt(hex[i << 1]) << 4) + (ConvertHexToInt(hex[(i << 1) + 1])));
            }

            return arr;
        }

        /// <summary>
        /// Finds the on disk path of the given <paramref name="serviceName"/>'s executable
        /// </summary>
        /// <param name="serviceName"> The name of the service</param>
        /// <returns>The path to the <paramref name="serviceName"/>'s executable.</returns>
        private string GetServicePath(string serviceName)
        {
            _traceManager.Verbose(String.Format(Resources.LfsManager_GetServicePath, serviceName));
            try
            {
                //Set registry path to services and open the {{service}} key for read
                var registryPath = @"SYSTEM\CurrentControlSet\services\{0}";
                registryPath = string.Format(registryPath, serviceName);
                // Opens the key read-only. A null result means no service with this name is
                // registered.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(registryPath);

                if (rk == null)
                {
                    //Key doesn't exist, service doesn't exist to query it's file path
                    throw new Exception(string.Format(Resources.LfsManager_GetLfsRegistryKey_Failure, registryPath));
                }

                string binaryPath;
                // The key is closed once its value is read.
                using (rk)
                {
                    // If there is no ImagePath value, GetValue returns null and ToString throws.
                    // The catch below then wraps that error like any other failure.
                    binaryPath = rk.GetValue("ImagePath").ToString();
                }
                // Cuts off everything from the last backslash, then the first character, then
                // collapses doubled backslashes. For example, "\"C:\Svc\lfs.exe\"" becomes
                // "\"C:\Svc" and then "C:\Svc", which removes both quotes along with the file
                // name.
                binaryPath = binaryPath.Remove(binaryPath.LastIndexOf(@"\", StringComparison.Ordinal));
                binaryPath = binaryPath.Remove(0, 1);
                binaryPath = binaryPath.Replace(@"\\", @"\");

                _traceManager.Verbose(string.Format(Resources.LfsManager_GetServicePath_Success, serviceName, binaryPath));

                return binaryPath;
            }
            catch (Exception ex)
            {
                //File path doesn't exist, wasn't found, or couldn't be read. 
                var message = string.Format(Resources.LfsManager_GetServicePath_Exception, serviceName);
                // Every failure in the try, including the missing-key exception thrown above, is
                // wrapped again with the service-specific message. It is traced twice, first as
                // the plain message and then as the exception.
                _traceManager.Error(message);
                var exception = new Exception(message, ex);
                _traceManager.Error(exception);
                throw exception;
            }
        }

        private static int ConvertHexToInt(char hex)
        {
            // ':' is the character right after '9'. Digits subtract 48, so '7' becomes 7.
            // Uppercase letters subtract 55, so 'A' (65) becomes 10 and 'F' (70) becomes 15, which
            // matches the uppercase output of BitConverter.ToString.
            return hex - (hex < ':' ? 48 : 55);
        }

        private static string ConvertByteToHex(byte[] byteSid)
        {
            // Produces the same "0x" uppercase hex form that ReadTrustees builds for trustee SIDs
            // and that ConvertHexToByteArray expects as input.
            return "0x" + BitConverter.ToString(byteSid).Replace("-", "");
        }

        private static byte[] ConvertSecurityIdentifierToByteArray(string lfdsSid)
        {
            // Parses the string form of a SID and throws when the text is not a valid SID.
            // GetBinaryForm then writes exactly BinaryLength bytes into the new array.
            var securityIdentifier = new SecurityIdentifier(lfdsSid);
            var binarySid = new byte[securityIdentifier.BinaryLength];
            securityIdentifier.GetBinaryForm(binarySid, 0);
            return binarySid;
        }
    }
}
