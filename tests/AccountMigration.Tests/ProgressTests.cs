/*
 * Checks how the cache entry collection totals progress from each entry's trustee status,
 * following status changes as well as additions and removals. Also checks that an entry's status
 * text switches to the failed text once an error is set.
 */
using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration.Properties;
using Presentation;
using System;
using System.Collections.Generic;
using Xunit;

namespace AccountMigration.Tests
{
    /// <summary>
    /// The account migration step's progress bar and status column.
    /// </summary>
    public class ProgressTests
    {
        [Fact]
        public void ProgressFollowsTheEntriesStatusesAsTheyChangeAndAsEntriesComeAndGo()
        {
            var entries = new CacheEntryModels();
            var alice = new CacheEntryModel { TrusteeStatus = TrusteeStatus.None };
            var bob = new CacheEntryModel { TrusteeStatus = TrusteeStatus.LfdsAccountMigrated };
            entries.Add(alice);
            entries.Add(bob);
            // Each counted entry is worth 4 units of total work. None has done 0 and
            // LfdsAccountMigrated has done 2, so done is 0 + 2 out of 4 + 4.
            Assert.Equal(2, entries.DoneWork);
            Assert.Equal(8, entries.TotalWork);

            alice.TrusteeStatus = TrusteeStatus.Completed;
            // Completed counts all 4, giving 4 + 2 = 6.
            Assert.Equal(6, entries.DoneWork);

            // An excluded account is no work.
            entries.Add(new CacheEntryModel { TrusteeStatus = TrusteeStatus.Exclude });
            Assert.Equal(8, entries.TotalWork);

            entries.Remove(bob);
            // A removed entry's later status change no longer reaches the totals, so alice alone
            // leaves 4 of 4.
            bob.TrusteeStatus = TrusteeStatus.None;
            Assert.Equal(4, entries.DoneWork);
            Assert.Equal(4, entries.TotalWork);
        }

        [Fact]
        public void StatusDescriptionIsTheFailedTextOnceTheEntryHasAnError()
        {
            var entry = new CacheEntryModel { TrusteeStatus = TrusteeStatus.LfdsAccountMigrated };
            var changed = new List<string>();
            entry.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            Assert.Equal(Resources.TrusteeStatus_LfdsAccountMigrated, entry.TrusteeStatusDescription);

            // TrusteeStatus is unchanged, yet the description and its change notice follow the
            // error.
            entry.Error = new Exception("SID step failed");

            Assert.Equal(Resources.TrusteeStatus_Failed, entry.TrusteeStatusDescription);
            Assert.Contains(nameof(CacheEntryModel.TrusteeStatusDescription), changed);
        }
    }
}
