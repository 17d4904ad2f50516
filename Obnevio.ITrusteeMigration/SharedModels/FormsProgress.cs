using System;
using System.Collections.Generic;

namespace Obnevio.ITrusteeMigration.SharedModels
{
    /// <summary>
    ///   The progress of the migration
    /// </summary>
    public class FormsProgress
    {
        /// <summary>
        ///   The progress of the migration
        /// </summary>
        public int progress;
        /// <summary>
        ///   The migration statuses
        /// </summary>
        public List<FormsProgressStatus> status;
    }

    /// <summary>
    ///   The status of the migration
    /// </summary>
    public class FormsProgressStatus
    {
        /// <summary>
        ///   The username of the status
        /// </summary>
        public string username;
        /// <summary>
        ///   Whether or not the migration succeeded
        /// </summary>
        public bool success;
        /// <summary>
        ///   The description of the status
        /// </summary>
        public string statusDescription;
        /// <summary>
        ///   The error of the status
        /// </summary>
        public string error;
        /// <summary>
        ///   The error details of the status
        /// </summary>
        public Exception errorDetails;
    }
}
