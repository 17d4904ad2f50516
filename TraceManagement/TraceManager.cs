/*
 * Writes application diagnostics to a per-run text file under the machine-wide application data
 * folder. The constructor creates the folder if needed, attaches a timestamp-named file to a
 * TraceSource and logs a start event with the time, user and domain. Every later call writes one
 * event with id 0 to that source.
 */
using System;
using System.Diagnostics;
using Obnevio.ITrusteeMigration;
using System.IO;
using Newtonsoft.Json;

namespace TraceManagement
{
    public class TraceManager :ITraceManager
    {
        private readonly TraceSource _traceSource;
        public TraceManager()
        {

            var localMachineFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            string strAccountMigrationPath = @"Obnevio\Account Migration\Log";
            string logPath = Path.Combine(localMachineFolder, strAccountMigrationPath);

            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }
            // The name carries local time to the second and no extension, so runs started in
            // different seconds write separate files.
            logPath = Path.Combine(logPath, "Trace_" + System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            var ts = new TraceSource("Application Log");
            // This flag is process-wide, not limited to this source.
            Trace.AutoFlush = true;
            // All levels pass, so Verbose messages are also written.
            ts.Switch.Level = SourceLevels.All;
            ts.Listeners.Add(new TextWriterTraceListener(logPath));
            ts.TraceEvent(TraceEventType.Start, 0, string.Format(Obnevio.ITrusteeMigration.Properties.Resources.Trace_Start, DateTime.Now, Environment.UserName, Environment.UserDomainName));
            ts.Flush();
            _traceSource = ts;
        }

        public virtual void Error(string message)
        {
            _traceSource.TraceEvent(TraceEventType.Error, 0, message);
        }

        public void Error(Exception ex)
        {
            _traceSource.TraceEvent(TraceEventType.Error, 0, ex.ToString());
        }
        public void Warning(string message)
        {
            _traceSource.TraceEvent(TraceEventType.Warning, 0, message);
        }

        public void Data(string message,params object[] datas)
        {
            foreach (var item in datas)
            {
                // Core runtime library types are traced as they are, and other types as their JSON
                // text; each item is a separate entry with the same message, and GetType requires
                // non-null items.
                if (item.GetType().Module.ScopeName == "CommonLanguageRuntimeLibrary")
                {
                    _traceSource.TraceData(TraceEventType.Information, 0, message,item);
                }
                else
                {
                    _traceSource.TraceData(TraceEventType.Information, 0, message,JsonConvert.SerializeObject(item));
                }
            }
        }

        public void Verbose(string message)
        {
            _traceSource.TraceEvent(TraceEventType.Verbose, 0, message);
        }
    }
}
