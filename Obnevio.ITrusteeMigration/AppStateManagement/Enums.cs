namespace Obnevio.ITrusteeMigration.AppStateManagement
{
    /// <summary>
    /// Migration status of an account. Statuses are compared by number, so the order matters;
    /// aliases share the value of the status they name.
    /// </summary>
    public enum TrusteeStatus
    {
        None = 0,
        Started = None,
        Uncreated = None,
        NotYetMigrated = None,
        LfdsAccountCreated = 1,
        Created = LfdsAccountCreated,
        Creating = LfdsAccountCreated,
        LfdsAccountMigrated = 2,
        LfdsComplete = LfdsAccountMigrated,
        LfAccountOverridenLfSid = 3,
        OverridenSidInLfsSql = LfAccountOverridenLfSid,
        TrusteeMigrationCompleted = 4,
        LfsComplete = TrusteeMigrationCompleted,
        Completed = TrusteeMigrationCompleted,
        /// <summary>
        /// Merged with an account that the directory server already has.
        /// </summary>
        Merged = 5,
        Exclude = 6,
        Skip = 7,
        NotFound = 8
    }

    public enum TrusteeType
    {
        User = 0,
        Group = 1,
        ObnevioUser = User,
        ObnevioGroup = Group
    }

    public enum DupAction
    {
        Merged,
        Renamed,
        Rename = Renamed
    }
}
