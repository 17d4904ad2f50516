using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.ITrusteeMigration.Properties;

namespace Obnevio.ITrusteeMigration.SharedModels
{
    /// <summary>
    /// Representation of a user in SessionState
    /// </summary>
    public class UserData
    {
        /// <summary>
        /// Sid of the user, used to uniquely identify the user.
        /// </summary>
        public string Sid { get; set; }

        /// <summary>
        /// Trustee id representation of the user.  It is possible for different users to have the same trustee id, but will have different Sids.
        /// </summary>
        public int TrusteeId { get; set; }

        /// <summary>
        /// The user's username (name, login name).  Care must be taken to normalize this while processing trustees.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// The user's description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The password of the user.
        /// </summary>
        [JsonIgnore]
        public string Password { get; set; }

        /// <summary>
        /// The salt of the user.
        /// </summary>
        [JsonIgnore]
        public string Salt { get; set; }

        /// <summary>
        /// Whether or not this user is an administrator.
        /// </summary>
        public bool IsAdmin { get; set; }

        /// <summary>
        /// The flag signifying that the user account password will not expire.
        /// </summary>
        public bool IgnorePasswordExpiration { get; set; }

        /// <summary>
        /// The lock flag for the user account password.
        /// </summary>
        public bool LockPassword { get; set; }

        /// <summary>
        /// The flag for forcing the user account to change password at next login.
        /// </summary>
        public bool ChangePasswordNextLogin { get; set; }

        /// <summary>
        /// The user's status (no login priviledges, read-only login priviledges, full login privileges).
        /// </summary>
        public UserStatus UserStatus { get; set; }

        /// <summary>
        /// Whether or not the SessionState representation is a partial representation,
        /// meaning all data has not been populated it, only partial identifying data.
        /// The full information can be obtained by calling GetUser(Sid).
        /// </summary>
        public bool Partial { get; set; }

        /// <summary>
        /// Whether or not this user is disabled.
        /// </summary>
        public bool IsDisabled { get; set; }

        /// <summary>
        /// The attributes associated with this user.
        /// </summary>
        public Dictionary<string, string> AttributeDictionary { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public UserData() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sid"> The Sid of the user. </param>
        /// <param name="trusteeId"> The user's trustee id. </param>
        /// <param name="userName"> The user's username. </param>
        /// <param name="description"> The user's description. </param>
        /// <param name="password"> The encrypted password of the user. </param>
        /// <param name="salt"> The salt of the user. </param>
        /// <param name="trusteeFlags"> Flags about this user used to determine whether the user has password exceptions. </param>
        /// <param name="tempPassExp"> Flags about this user used to determine whether the user has password exceptions. </param>
        /// <param name="privileges"> Privileges of the user. </param>
        /// <param name="userStatus"> Value that describes the Users's login permissions. </param>
        /// <param name="dict"> Attributes associated with this user. </param>
        /// <param name="partial"> Whether or not this representation of a user is a partial representation. </param>
        public UserData(string sid, int trusteeId, string userName, string description, string password, string salt, int trusteeFlags, int tempPassExp, int privileges, int userStatus, Dictionary<string, string> dict, bool partial = false)
        {
            Sid = sid;
            TrusteeId = trusteeId;
            UserName = userName;
            Description = description;
            // Password and Salt are marked JsonIgnore, so they exist only on this in-memory object
            // and come back null after a JSON round trip.
            Password = password;
            Salt = salt;
            // This must stay before CheckTrusteeFlags, which can only set IsDisabled to true.
            // Moving it after would overwrite a disabled flag.
            IsDisabled = false;
            Partial = partial;

            // Drops attributes whose value is null, empty or whitespace. For example,
            // {"Dept":"Ops","Phone":"  "} keeps only Dept. The keys come from a dictionary, so
            // ToDictionary cannot hit a duplicate key. A null dict throws here.
            AttributeDictionary = dict.Where((KeyValuePair<string, string> attributePair) => !string.IsNullOrWhiteSpace(attributePair.Value)).ToDictionary(x => x.Key, x => x.Value);

            // Only -1 to 2 are accepted. Any other value throws and the user is never built.
            switch (userStatus)
            {
                case -1:
                    UserStatus = UserStatus.None;
                    break;
                case 0:
                    UserStatus = UserStatus.ReadWrite;
                    break;
                case 1:
                    UserStatus = UserStatus.ReadOnly;
                    break;
                case 2:
                    UserStatus = UserStatus.Restricted;
                    break;
                default:
                    throw new Exception(Resources.Exception_UnknownUserStatus);
            }

            // These checks only ever set flags to true and never clear them, so they rely on the
            // bool defaults being false.
            CheckAdminPriv(privileges);
            CheckTrusteeFlags((TrusteeFlags)trusteeFlags, tempPassExp);
        }

        /// <summary>
        /// Checks to see if privileges has the flag LfcrPrivAdmin
        /// </summary>
        /// <param name="privileges"> The privileges to be checked for flag LfcrPrivAdmin. </param>
        private void CheckAdminPriv(int privileges)
        {
            // Both bits must be set. For example, 0x1001 makes an admin, while 0x1 or 0x1000 alone
            // does not.
            if ((privileges & 0x1) == 0x1 && (privileges & 0x1000) == 0x1000)
            {
                this.IsAdmin = true;
            }
        }

        /// <summary>
        /// Sets the password lock, password expiration, forced password change and disabled flags from the trustee flags and tempPassExp.
        /// </summary>
        /// <param name="trusteeFlags"> The trustee flags to be checked. </param>
        /// <param name="tempPassExp"> The tempPassExp flag to be checked. </param>
        private void CheckTrusteeFlags(TrusteeFlags trusteeFlags, int tempPassExp)
        {

            if (trusteeFlags.HasFlag(TrusteeFlags.LfcrTrflagPwChangeDisallowed))
            {
                LockPassword = true;
            }

            if (trusteeFlags.HasFlag(TrusteeFlags.LfcrTrflagPwExpireExempt))
            {
                IgnorePasswordExpiration = true;
            }

            // Any tempPassExp other than -1 forces a password change, including 0 and positive
            // values.
            if (trusteeFlags.HasFlag(TrusteeFlags.LfcrTrflagForcePwChg) || tempPassExp != -1)
            {
                ChangePasswordNextLogin = true;
            }

            if (trusteeFlags.HasFlag(TrusteeFlags.LfcrTrflagDisabled))
            {
                IsDisabled = true;
            }
        }

        /// <summary>
        /// Bits in trusteeFlags that are not listed here, such as 0x8, are ignored by the HasFlag
        /// checks. For example, 0x15 sets IsDisabled, IgnorePasswordExpiration and LockPassword.
        /// </summary>
        [Flags]
        private enum TrusteeFlags
        {
            LfcrTrflagDisabled = 0x1,
            LfcrTrflagForcePwChg = 0x2,
            LfcrTrflagPwExpireExempt = 0x4,
            LfcrTrflagPwChangeDisallowed = 0x10
        }
    }
}
