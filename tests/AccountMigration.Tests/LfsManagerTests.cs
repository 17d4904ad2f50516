/*
 * Checks the LFS manager against a repository that does not answer. An Oracle connection to a
 * local port with no database behind it fails, and the cause is wrapped in a generic exception
 * with a fixed message. Reading trustees afterwards fails too.
 */
using LfsManagement;
using Obnevio.ITrusteeMigration.LfsManagement;
using Obnevio.ITrusteeMigration.Properties;
using System;
using Xunit;
using static AccountMigration.Tests.TestSupport;

namespace AccountMigration.Tests
{
    /// <summary>
    /// The repository server step; no repository database runs here.
    /// </summary>
    public class LfsManagerTests
    {
        [Fact]
        public void ConnectingToARepositoryThatDoesNotAnswerFails()
        {
            var lfsManager = new LfsManager(Trace);

            var ex = Assert.Throws<Exception>(() => lfsManager.Connect(new LfsConfig
            {
                LfsDbType = LfsDbType.Oracle, ServerName = "localhost", DatabaseName = "repo", PortNumber = 1521, Username = "lf", Password = "pw",
            }));

            Assert.Equal("Error connecting to LFS database.", ex.Message);
            Assert.IsType<InvalidOperationException>(ex.InnerException);
            // ReadTrustees runs after the failed Connect, and only its message prefix is checked.
            Assert.StartsWith(Resources.LfsManager_ReadingTrusteeData_Exception, Assert.Throws<Exception>(() => lfsManager.ReadTrustees()).Message);
        }
    }
}
