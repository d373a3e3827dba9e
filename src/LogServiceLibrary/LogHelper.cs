/*
 * Writes a message either as a Windows Event Log entry under the source named by AppName, or as a
 * timestamped line appended to AppName.log in the application's base directory. The target is
 * chosen on each call. In the Event Log the type becomes an entry type through TipoEventLog; in
 * the file the type is written into the line by its enum name.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace LogServiceLibrary
{
    /// <summary>
    /// Registro de mensagens do serviço em arquivo (ao lado do executável) ou no Event Log do Windows.
    /// </summary>
    public static class LogHelper
    {
        public enum LogTarget
        {
            File,
            EventLog
        }

        public enum LogType
        {
            Aviso,
            Erro,
            Informacao,
            Information,
            Error
        }

        /// <summary>
        /// Held around each append so that no two threads of this process write to the log file at
        /// the same time.
        /// </summary>
        static readonly object _travaArquivo = new object();

        public static string AppName { get; set; }
        public static string LogName { get; set; }

        public static void Log(LogTarget Destino, string Mensagem, LogType Tipo)
        {
            if (Destino == LogTarget.EventLog)
            {
                System.Diagnostics.EventLog.WriteEntry(AppName, Mensagem, TipoEventLog(Tipo));
                return;
            }

            string _linha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Tipo + "] " + Mensagem + Environment.NewLine;
            lock (_travaArquivo)
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppName + ".log"), _linha);
        }

        static EventLogEntryType TipoEventLog(LogType Tipo)
        {
            switch (Tipo)
            {
                case LogType.Aviso:
                    return EventLogEntryType.Warning;
                case LogType.Erro:
                case LogType.Error:
                    return EventLogEntryType.Error;
                default:
                    return EventLogEntryType.Information;
            }
        }
    }
}
