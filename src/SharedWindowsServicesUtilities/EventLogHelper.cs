using System.Diagnostics;

namespace SharedWindowsServicesUtilities
{
    public static class EventLogHelper
    {
        /// <summary>
        /// Cria a origem de eventos no log informado, quando ainda não existe.
        /// </summary>
        public static void CreateEventLogSource(string Source, string LogName)
        {
            if (!EventLog.SourceExists(Source))
                EventLog.CreateEventSource(Source, LogName);
        }
    }
}
