namespace Obnevio.ITrusteeMigration.LfsManagement
{
    /// <summary>
    /// Reads and rewrites the repository server's local accounts.
    /// </summary>
    public interface ILfsManager
    {
        void Connect(LfsConfig lfsConfig);

        LfsTrustees ReadTrustees();

        void OverrideSid(string lfsSid, string lfdsSid, int trusteeId);

        void DeleteAccountFromSqlite(string lfsSid);
    }
}
