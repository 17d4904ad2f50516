using Newtonsoft.Json;

namespace Obnevio.ITrusteeMigration.LfsManagement
{
    public enum LfsDbType
    {
        SqlServer,
        Oracle
    }

    /// <summary>
    /// Connection settings of the repository database.
    /// </summary>
    public class LfsConfig
    {
        public LfsDbType LfsDbType { get; set; }

        public string ServerName { get; set; }

        public string DatabaseName { get; set; }

        /// <summary>
        /// Oracle only; null lets the client choose.
        /// </summary>
        public int? PortNumber { get; set; }

        public bool UseWindowsAuth { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// Not written to the state file.
        /// </summary>
        [JsonIgnore]
        public string Password { get; set; }
    }
}
