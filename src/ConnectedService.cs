/*
 * Topshelf service control that starts and stops the sync client. Start loads the XML config file,
 * merges registry identity values into it, logs, and launches InitWork without waiting, so the
 * host sees the service as started before any connection exists. InitWork initializes the
 * auto-updater, starts IPC and the hub connection concurrently, waits for both, then starts the
 * upload and download services and tells the updater that loading has finished. Stop runs EndWork,
 * which terminates the updater, the hub connection and IPC in that order.
 */
using AutomaticUpdater;
using LogServiceLibrary;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;
using Nini.Config;
using SharedUtils;
using SharedWindowsServicesUtilities;
using System;
using System.Data.Entity;
using System.ServiceProcess;
using System.Threading.Tasks;
using Topshelf;
using WindowsServiceClient.IPC_WCF_Service;
using WindowsServiceClient.Util;

namespace WindowsServiceClient
{
    public class ConnectedService : ServiceControl
    {
        private SharedUtils.AssemblyInfoHelper assemblyHelper = new AssemblyInfoHelper(System.Reflection.Assembly.GetEntryAssembly());
        string ql = Environment.NewLine;
        private string serviceName = Program.ServiceName;

        internal static XmlConfigSource serviceConfig;
        RegistryConfigSource IdentityConfigs;

        public static HostControl _startHostControl;

        public bool Start(HostControl hostControl)
        {
            // Kept static so the update callback can stop the host later, outside Start.
            _startHostControl = hostControl;

            LogHelper.AppName = serviceName;
            LogHelper.LogName = Program.LogName;

            EventLogHelper.CreateEventLogSource(serviceName, Program.LogName);


            // The default values are written before the config file is read below.
            XmlConfigHelperClientEndpoint.SetConfigFileDefaultValues();
            Program.GerarGuidToken();

            try
            {
                // The relative path resolves against the process's current directory.
                serviceConfig = new XmlConfigSource(@"..\Service\ClientSynchService.config");
                IdentityConfigs = new RegistryConfigSource();
                IdentityConfigs.AddMapping(Registry.LocalMachine, "Software\\Selnerel\\Synchronization Client\\Identity");

                // Merge adds the registry-mapped configs to serviceConfig, which is where the rest
                // of the code reads its "Identity" values.
                serviceConfig.Merge(IdentityConfigs);
            }

            catch (Exception e)
            {
                LogHelper.Log(LogHelper.LogTarget.File, "Erro ao ler arquivo de Configuração do Serviço(Execução Interrompida)." + Environment.NewLine +
                                                              e.Message, LogHelper.LogType.Aviso);
                // Returning false tells Topshelf that the start failed; none of the workers have
                // been started at this point.
                return false;
            }

            LogHelper.Log(LogHelper.LogTarget.File, "Arquivo de Configuração do Serviço carregado com Sucesso.", LogHelper.LogType.Aviso);



            LogHelper.Log(LogHelper.LogTarget.File, "Versão:" + assemblyHelper.Version + ql +
                                                          "Elevated:" + ElevatedPermissionsHelper.IsAdmin.ToString(), LogHelper.LogType.Aviso);

            // InitWork is async void and is not awaited, so true is returned before the updater,
            // IPC or hub are ready.
            InitWork();

            return true;
        }

        public bool Stop(HostControl hostControl)
        {

            LogHelper.Log(LogHelper.LogTarget.File, "Iniciando processo de encerramento do Serviço.", LogHelper.LogType.Aviso);

            EndWork();

            LogHelper.Log(LogHelper.LogTarget.File, "Serviço " + serviceName + " encerrado com Sucesso.", LogHelper.LogType.Aviso);

            return true;
        }

        private async void InitWork()
        {

            await AutoUpdateWindowsService.Instance.InitializeAsync(serviceName,
                                                                                          60,
                                                                                          "YOUR_APP_INFO_ID",
                                                                                          this.ParadaParaAtualizacaoSolicitada);

            // IPC and the hub connection initialize concurrently; both are awaited before the XML
            // services start.
            Task _taskInicializaIPC = WindowsServiceClientHostIPC.Instance.IniciarComunicacaoAsync("SelnerelSyncWCFServiceEndpointIPC");

            // The factory wraps the hub proxy in the server-methods object that becomes
            // Instance.Server.
            Task TskInitializeConexaoRealTimeRetaguarda = ConexaoRealTimeRetaguarda.Instance.InitializeAsync(serviceConfig.Configs["ServidorRetaguarda"].GetString("UrlServidor"),
                                                                                                                                                                     "SynchServerHub",
                                                                                                                                                                     (IHubProxy hub) => { return new SignalRConexaoRetaguardaServerMethods(hub); });

            await _taskInicializaIPC;

            await TskInitializeConexaoRealTimeRetaguarda;

            UploadXmlService.Instance.Start();
            DownloadXmlService.Instance.Start();

            // Reported only after every earlier step in this method has completed.
            AutoUpdateWindowsService.Instance.ServicoTotalmenteCarregado();


        }

        private void EndWork()
        {
            // The updater is terminated first, then the hub connection, which also stops its
            // reconnect timer, and then IPC.
            AutoUpdateWindowsService.Instance.Terminate();

            ConexaoRealTimeRetaguarda.Instance.Terminate();
            WindowsServiceClientHostIPC.Instance.Terminate();
        }

        private void ParadaParaAtualizacaoSolicitada()
        {
            // Passed to the updater as its stop request; stopping through the host control leads
            // Topshelf to call Stop and so EndWork.
            _startHostControl.Stop();
        }
    }
}
