using AppStateManager;
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.SharedModels;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TraceManagement;
using Xunit;

// The tests share the machine's state and log folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccountMigration.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// One trace log for the whole test run, as the program has one per run.
        /// </summary>
        internal static readonly ITraceManager Trace = new TraceManager();

        internal static readonly string CacheDir = new CacheIO().CheckCacheDir();

        internal static UserData User(string sid, int trusteeId, string name, int trusteeFlags = 0)
        {
            return new UserData(sid, trusteeId, name, null, null, null, trusteeFlags, -1, 0, -1, new Dictionary<string, string>());
        }

        /// <summary>
        /// Reads a file that another writer may hold open.
        /// </summary>
        internal static string ReadShared(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        internal static string[] StateFiles()
        {
            return Directory.GetFiles(CacheDir, "*.json");
        }

        /// <summary>
        /// The name, without folder or extension, of the one state file written since <paramref name="before"/>.
        /// </summary>
        internal static string NewStateFile(string[] before)
        {
            return Path.GetFileNameWithoutExtension(StateFiles().Except(before).Single());
        }
    }
}
