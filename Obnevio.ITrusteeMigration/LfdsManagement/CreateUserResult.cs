namespace Obnevio.ITrusteeMigration.LfdsManagement
{
    /// <summary>
    /// The directory SID of a created user, and whether it got a licence.
    /// </summary>
    public class CreateUserResult
    {
        public string SID { get; set; }

        public bool IsLicensed { get; set; }
    }
}
