namespace Obnevio.ITrusteeMigration.SharedModels
{
    /// <summary>
    /// The user's licence. Aliases share the value of the status they name.
    /// </summary>
    public enum UserStatus
    {
        None,
        ReadWrite,
        ReadOnly,
        Restricted,
        NotLicensed = None,
        Full = ReadWrite,
        Read = ReadOnly
    }
}
