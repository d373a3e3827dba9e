/*
 * Ensures the service's XML configuration file holds the LojaSQLServer and ServidorRetaguarda
 * sections with their expected keys. It sets a default only where a key is missing, so existing
 * values are kept, and then writes the file back.
 */
using Nini.Config;
using System.IO;

namespace WindowsServiceClient.Util
{
    static class XmlConfigHelperClientLoja
    {
        public static void SetConfigFileDefaultValues()
        {
            // The path is resolved against the parent of the service directory. For a service
            // directory C:\X\Client it becomes C:\X\Service\ClientSynchService.config.
            string configPath = Path.GetFullPath(Path.Combine(SharedWindowsServicesUtilities.Utilitarios.ServiceDirectory(), @"..\Service\ClientSynchService.config"));
            FileInfo confInfo = new FileInfo(configPath);

            // A missing file yields an empty in-memory source, so every section and key below
            // receives its default and Save then creates the file.
            XmlConfigSource configSource = confInfo.Exists ? new XmlConfigSource(configPath) : new XmlConfigSource();
            IConfig config;                                    

            #region [LojaSQLServer]

            config = configSource.Configs["LojaSQLServer"];
            if (config == null) { config = configSource.AddConfig("LojaSQLServer"); }

            // Get returns null only when the key is absent, so a value already present in the file
            // is kept even if it is empty.
            if (config.Get("Server") == null) { config.Set("Server", ".");  }
            if (config.Get("Database") == null) { config.Set("Database", "LOJA"); }
            if (config.Get("WindowsAuthentication") == null) { config.Set("WindowsAuthentication", "True"); }
            if (config.Get("User") == null) { config.Set("User", "sa"); }
            if (config.Get("Password") == null) { config.Set("Password", "<SQL_PASSWORD>"); }

            #endregion [LojaSQLServer]

            #region [ServidorRetaguarda]

            config = configSource.Configs["ServidorRetaguarda"];
            if (config == null) { config = configSource.AddConfig("ServidorRetaguarda"); }

            // Same add-if-absent pattern for the single key of this section.
            if (config.Get("UrlServidor") == null) { config.Set("UrlServidor", "http://localhost:8088"); }

            #endregion [ServidorRetaguarda]

            // Salva o conteúdo do config alterado. Isso é necessário pois a leitura é em cache (configSource)
            configSource.Save(configPath);
        }
    }
}
