/*
 * Replaces one security identifier with another across a set of forms database tables. The
 * constructor builds a connection string from a FormsConfig and installs a stored procedure if it
 * is absent, so every instance has the procedure in place before MigrateUser runs. MigrateUser
 * converts the old SID from hex to the S-1-… string form and then calls the procedure inside a
 * transaction. It commits on success, or rolls back and rethrows on failure. Each call opens its
 * own connection, and the only shared state is the connection string.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Linq;
using Obnevio.ITrusteeMigration.AppStateManagement;

namespace FormsMigrationUtility
{
    /// <summary>
    /// Holds the T-SQL that creates MigrateFormsUser. The body is wrapped in EXEC because CREATE
    /// PROCEDURE must start its own batch, which the surrounding IF NOT EXISTS would otherwise
    /// break, so every quote inside is doubled.
    /// </summary>
    static class StoredProcedure
    {
        /// <summary>
        /// Each update runs only if its table and column exist in INFORMATION_SCHEMA, so databases
        /// lacking some tables still migrate. Plain sid columns are matched exactly. JSON and
        /// template columns get a text REPLACE of the old SID followed by a double quote, so with
        /// an old SID ending in -11, a longer SID ending in -110 inside the JSON is left unchanged.
        /// Running the script again when the procedure exists does nothing, and an existing
        /// procedure is never altered.
        /// </summary>
        public static string SqlScript { get {
                return "IF NOT EXISTS(SELECT 1 FROM sys.procedures WHERE name='MigrateFormsUser')\r\n" +
                    "BEGIN\r\n" +
                    "	EXEC('CREATE PROCEDURE [dbo].[MigrateFormsUser]\r\n" +
                    "		@oldSID nvarchar(100),\r\n" +
                    "		@newSID nvarchar(100)\r\n" +
                    "	AS\r\n" +
                    "	BEGIN\r\n" +
                    "		IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=''cf_users'' AND COLUMN_NAME=''sid'')\r\n" +
                    "		BEGIN\r\n" +
                    "			UPDATE cf_users SET sid=@newSID where sid=@oldSID\r\n" +
                    "		END	\r\n" +
                    "		IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=''cf_usergroups'' AND COLUMN_NAME=''sid'')\r\n" +
                    "		BEGIN\r\n" +
                    "			UPDATE cf_usergroups SET sid=@newSID where sid=@oldSID\r\n" +
                    "		END\r\n" +
                    "		IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=''cf_user_profile'' AND COLUMN_NAME=''sid'')\r\n" +
                    "		BEGIN\r\n" +
                    "			UPDATE cf_user_profile SET sid=@newSID where sid=@oldSID\r\n" +
                    "		END\r\n" +
                    "		IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=''cf_user_snapshot'' AND COLUMN_NAME=''sid'')\r\n" +
                    "		BEGIN\r\n" +
                    "			UPDATE cf_user_snapshot SET sid=@newSID where sid=@oldSID\r\n" +
                    "		END\r\n" +
                    "		IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=''cf_bp_steps'' AND COLUMN_NAME=''definition_json'')\r\n" +
                    "		BEGIN\r\n" +
                    "			UPDATE cf_bp_steps SET definition_json=REPLACE(definition_json, @oldSID + ''\"'', @newSID + ''\"'') WHERE definition_json LIKE ''%'' + @oldSID + ''\"'' + ''%''\r\n" +
                    "		END\r\n" +
                    "		IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=''cf_bp_static_reports'' AND COLUMN_NAME=''created_by_sid'')\r\n" +
                    "		BEGIN\r\n" +
                    "			UPDATE cf_bp_static_reports SET created_by_sid=@newSID where created_by_sid=@oldSID\r\n" +
                    "		END\r\n" +
                    "		IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=''static_report_security'' AND COLUMN_NAME=''user_group_sid'')\r\n" +
                    "		BEGIN\r\n" +
                    "			UPDATE static_report_security SET user_group_sid=@newSID where user_group_sid=@oldSID\r\n" +
                    "		END\r\n" +
                    "		IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=''report_email_scheduling'' AND COLUMN_NAME=''scheduling_definition_json'')\r\n" +
                    "		BEGIN\r\n" +
                    "			UPDATE report_email_scheduling SET scheduling_definition_json=REPLACE(scheduling_definition_json, @oldSID + ''\"'', @newSID + ''\"'') WHERE scheduling_definition_json LIKE ''%'' + @oldSID + ''\"'' + ''%''\r\n" +
                    "		END\r\n" +
                    "		IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=''report_email_scheduling'' AND COLUMN_NAME=''email_definition_json'')\r\n" +
                    "		BEGIN\r\n" +
                    "			UPDATE report_email_scheduling SET email_definition_json=REPLACE(email_definition_json, @oldSID + ''\"'', @newSID + ''\"'') WHERE email_definition_json LIKE ''%'' + @oldSID + ''\"'' + ''%''\r\n" +
                    "		END\r\n" +
                    "		IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=''cf_business_processes'' AND COLUMN_NAME=''terminal_email_template'')\r\n" +
                    "		BEGIN\r\n" +
                    "			UPDATE cf_business_processes SET terminal_email_template=REPLACE(terminal_email_template, @oldSID + ''\"'', @newSID + ''\"'') WHERE terminal_email_template LIKE ''%'' + @oldSID + ''\"'' + ''%''\r\n" +
                    "		END\r\n" +
                    "	END')\r\n" +
                    "END";
            } }
    }

    public class FormsMigrationUtility
    {
        /// <summary>
        /// Built once in the constructor; each command opens a fresh connection from it.
        /// </summary>
        string connectionString;
        public readonly string serverName;
        public readonly string dataBase;

        /// <summary>
        /// The password is used only when config.useWinlogin is false, and null config values
        /// become empty strings. Connection or script errors from CreateStoredProcedure propagate
        /// out of the constructor.
        /// </summary>
        public FormsMigrationUtility(FormsConfig config, string password)
        {
            serverName = config.serverName;
            dataBase = config.database;

            //construct the connection string
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = config.serverName ?? string.Empty,
                InitialCatalog = config.database ?? string.Empty,
                Encrypt = true
            };
            if (config.useWinlogin)
            {
                // Integrated security authenticates as the current process identity, so no user ID
                // or password is set.
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = config.username ?? string.Empty;
                builder.Password = password ?? string.Empty;
            }
            connectionString = builder.ConnectionString;

            // Runs at construction, so a bad server, database or login fails here rather than on
            // the first migration.
            CreateStoredProcedure();
        }

        void CreateStoredProcedure()
        {
            using (var connection = new SqlConnection(connectionString))
            {
                using (var command = new SqlCommand(StoredProcedure.SqlScript, connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// oldSID is expected as hex, optionally with a 0x prefix, while newSID is passed through
        /// already in string form. The method returns true after a commit; any failure is rethrown
        /// after rollback, so it never returns false.
        /// </summary>
        public bool MigrateUser(string oldSID, string newSID)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // The transaction from BeginTransaction is attached to the command and later
                // reached through command.Transaction for commit or rollback.
                using (SqlCommand command = new SqlCommand("MigrateFormsUser", connection, connection.BeginTransaction()))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    // The tables store string SIDs, so the hex value is converted before binding.
                    // A conversion error is thrown here, outside the try block.
                    var sid = ConvertHexSidToStringSid(oldSID);
                    command.Parameters.Add("@oldSID", SqlDbType.NVarChar).Value = sid;
                    command.Parameters.Add("@newSID", SqlDbType.NVarChar).Value = newSID;

                    try
                    {
                        command.ExecuteNonQuery();
                        command.Transaction.Commit();
                        return true;
                    }
                    catch(Exception ex)
                    {
                        command.Transaction.Rollback();
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Reads pairs of hex digits as bytes and hands them to SecurityIdentifier, which reads the
        /// binary SID from offset 0 and formats it. For example, "0x0105…" drops the prefix, turns
        /// "01" and "05" into bytes 1 and 5, and yields a string beginning S-1-5.
        /// </summary>
        string ConvertHexSidToStringSid(string hexSID)
        {
            // Only the lowercase "0x" prefix is recognised.
            if (hexSID.StartsWith("0x"))
            {
                hexSID = hexSID.Substring(2);
            }

            // Only even indices start a pair, so 2n hex digits become n bytes in their original
            // order.
            var sid = new SecurityIdentifier(Enumerable.Range(0, hexSID.Length)
                 .Where(x => x % 2 == 0)
                 .Select(x => Convert.ToByte(hexSID.Substring(x, 2), 16))
                 .ToArray(), 0);

            return sid.ToString();
        }
    }
}
