/*
 * Ensures the service configuration file exists and holds default entries. It loads the file if it
 * exists, or starts an empty Nini XML source if it does not. It then adds the SQL Server section
 * and the back-office server section, setting a default only for each missing key, so existing
 * values are kept. Finally it saves to the same path, creating the file on first use.
 */
using Nini.Config;
using SharedWindowsServicesUtilities;
using System.IO;

namespace WindowsServiceClient.Util
{
    static class XmlConfigHelperClientEndpoint
    {
        public static void SetConfigFileDefaultValues()
        {
            // The relative part is resolved against the service directory. For example, a service
            // directory of C:\App\Bin yields C:\App\Service\ClientSynchService.config.
            string _FileConfigPath = Path.GetFullPath(Path.Combine(SharedWindowsServicesUtilities.Utilitarios.ServiceDirectory(), @"..\Service\ClientSynchService.config"));

            FileInfo _CheckFile = new FileInfo(_FileConfigPath);
            IConfig _Source;
            XmlConfigSource _xml;
            if (!_CheckFile.Exists)
                _xml = new XmlConfigSource();
            else
                _xml = new XmlConfigSource(_FileConfigPath);

            #region EndpointSQLServerClient
            _Source = _xml.Configs["EndpointSQLServer"];
            if (_Source == null)
                _Source = _xml.AddConfig("EndpointSQLServer");

            // Get returns null only when the key is absent, so a key that is present with an empty
            // value keeps it.
            if (_Source.Get("Server") == null)
                _Source.Set("Server", @".");

            if (_Source.Get("Database") == null)
                _Source.Set("Database", @"Endpoint");

            if (_Source.Get("WindowsAuthentication") == null)
                _Source.Set("WindowsAuthentication", "True");

            if (_Source.Get("User") == null)
                _Source.Set("User", @"sa");

            if (_Source.Get("Password") == null)
                _Source.Set("Password", @"CHANGE_ME");
            #endregion

            #region ServidorRetaguarda
            _Source = _xml.Configs["ServidorRetaguarda"];
            if (_Source == null)
                _Source = _xml.AddConfig("ServidorRetaguarda");

            if (_Source.Get("UrlServidor") == null)
                _Source.Set("UrlServidor", @"http://localhost:8088");
            #endregion

            // The file is written even when nothing changed.
            _xml.Save(_FileConfigPath);
        }

    }
}
