using System;

namespace Obnevio.ITrusteeMigration
{
    /// <summary>
    /// Writes the run's trace log.
    /// </summary>
    public interface ITraceManager
    {
        void Error(string message);

        void Error(Exception ex);

        void Warning(string message);

        /// <summary>
        /// Logs each item under the message.
        /// </summary>
        void Data(string message, params object[] datas);

        void Verbose(string message);
    }
}
