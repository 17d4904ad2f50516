/*
 * Checks that a verbose trace message lands in one of the trace log files under the common
 * application data log folder.
 */
using System;
using System.IO;
using Xunit;
using static AccountMigration.Tests.TestSupport;

namespace AccountMigration.Tests
{
    public class TraceManagerTests
    {
        [Fact]
        public void TraceManagerWritesItsLogFile()
        {
            // A GUID keeps the message from matching lines left by earlier runs.
            var message = "trace test " + Guid.NewGuid();
            Trace.Verbose(message);

            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obnevio\Account Migration\Log");
            Assert.Contains(Directory.GetFiles(logDir, "Trace_*"), file => ReadShared(file).Contains(message));
        }
    }
}
