namespace Obnevio.ITrusteeMigration.AppStateManagement
{
    /// <summary>
    /// Connection settings of one Forms database. The password is never stored.
    /// </summary>
    public class FormsConfig
    {
        public string serverName;
        public string database;
        public bool useWinlogin;
        public string username;
    }
}
