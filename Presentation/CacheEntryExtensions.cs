namespace Presentation
{
    using System;
    using Obnevio.ITrusteeMigration.AppStateManagement;
    /// <summary>
    /// A static class that extends <see cref="CacheEntryModel"/>.
    /// </summary>
    public static class CacheEntryExtensions
    {
        /// <summary>
        /// Gets the amount of a work done needed for a progress bar.
        /// </summary>
        /// <param name="cacheEntry">The object of this extends method.</param>
        /// <returns>The amount of work completed.</returns>
        public static int DoneWork(this CacheEntryModel cacheEntry)
        {
            int index = Array.IndexOf(CacheEntryExtensions.progressSequence, cacheEntry.TrusteeStatus);
            // A state outside the sequence reports 0 done, matching the 0 total.
            return index != -1 ? index : 0;
        }

        /// <summary>
        /// Gets the amount of total work needed for a progress bar.
        /// </summary>
        /// <param name="cacheEntry">The object of this extends method.</param>
        /// <returns>The total amount of work to be done.</returns>
        public static int TotalWork(this CacheEntryModel cacheEntry)
        {
            if (Array.IndexOf(CacheEntryExtensions.progressSequence, cacheEntry.TrusteeStatus) == -1)
            {
                return 0;
            }

            // The first state counts as no work done, so the total is the last index rather than
            // the length: 5 states give 4, and LfsComplete (index 4) fills the bar.
            return CacheEntryExtensions.progressSequence.Length - 1;
        }

        /// <summary>
        /// The order of this array is the migration order. Moving or inserting a state changes the
        /// done and total values of every account.
        /// </summary>
        private static readonly TrusteeStatus[] progressSequence = {
            TrusteeStatus.Uncreated,
            TrusteeStatus.Created,
            TrusteeStatus.LfdsComplete,
            TrusteeStatus.OverridenSidInLfsSql,
            TrusteeStatus.LfsComplete
        };

        /// <summary>
        /// Holds the total amount of work to be done and the amount of work completed in the form of an object.
        /// </summary>
        private class StatusProgress
        {
            /// <summary>
            /// Gets or sets the amount of work completed.
            /// </summary>
            public int Done
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the total amount of work to be done.
            /// </summary>
            public int Total
            {
                get;
                set;
            }
        }
    }
}
