/*
 * Checks how UserData derives its status, administrator, password, disabled and attribute values
 * from the raw repository fields passed to its constructor. A single helper fixes every other
 * field.
 */
using Obnevio.ITrusteeMigration.SharedModels;
using System;
using System.Collections.Generic;
using Xunit;

namespace AccountMigration.Tests
{
    public class UserDataTests
    {
        /// <summary>
        /// With tempPassExp -1 no password change is forced, and userStatus -1 maps to
        /// UserStatus.None.
        /// </summary>
        private static UserData New(int trusteeFlags = 0, int tempPassExp = -1, int privileges = 0, int userStatus = -1,
            Dictionary<string, string> attributes = null)
        {
            return new UserData("0x01", 10, "alice", "desc", "0A1F", "salt", trusteeFlags, tempPassExp, privileges, userStatus,
                attributes ?? new Dictionary<string, string>());
        }

        [Theory]
        [InlineData(-1, UserStatus.None)]
        [InlineData(0, UserStatus.ReadWrite)]
        [InlineData(1, UserStatus.ReadOnly)]
        [InlineData(2, UserStatus.Restricted)]
        public void RepositoryStatusMapsToUserStatus(int userStatus, UserStatus expected)
        {
            Assert.Equal(expected, New(userStatus: userStatus).UserStatus);
        }

        [Fact]
        public void UnknownStatusThrows()
        {
            // 3 is outside the mapped range of -1 to 2, so the constructor throws.
            Assert.Throws<Exception>(() => New(userStatus: 3));
        }

        [Theory]
        [InlineData(0x1001, true)]
        [InlineData(0x1, false)]
        [InlineData(0x1000, false)]
        public void AdministratorNeedsBothPrivilegeBits(int privileges, bool isAdmin)
        {
            // Only 0x1001, which holds both 0x1 and 0x1000, makes an administrator.
            Assert.Equal(isAdmin, New(privileges: privileges).IsAdmin);
        }

        [Fact]
        public void TrusteeFlagsAndTempPassExpSetThePasswordAndDisabledFlags()
        {
            // 0x15 sets bits 0x1, 0x4 and 0x10, which together give disabled, ignore expiration
            // and lock password. Without 0x2, no change at next login is forced.
            var flagged = New(trusteeFlags: 0x15);
            Assert.True(flagged.IsDisabled);
            Assert.True(flagged.IgnorePasswordExpiration);
            Assert.True(flagged.LockPassword);
            Assert.False(flagged.ChangePasswordNextLogin);

            Assert.True(New(trusteeFlags: 0x2).ChangePasswordNextLogin);
            // A tempPassExp of 0 also forces the change, without disabling the account.
            var temporaryPassword = New(tempPassExp: 0);
            Assert.True(temporaryPassword.ChangePasswordNextLogin);
            Assert.False(temporaryPassword.IsDisabled);
        }

        [Fact]
        public void BlankAttributesAreDropped()
        {
            // Whitespace-only and null values are dropped, so only Dept survives.
            var user = New(attributes: new Dictionary<string, string> { { "Dept", "Ops" }, { "Phone", "  " }, { "Fax", null } });

            Assert.Equal(new Dictionary<string, string> { { "Dept", "Ops" } }, user.AttributeDictionary);
        }
    }
}
