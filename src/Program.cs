using LogServiceLibrary;
using SharedUtils;
using SharedWindowsServicesUtilities;
using System;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using Topshelf;
using WCF_IPC_Library.Extensions;
using WindowsServiceClient.Util;

namespace WindowsServiceClient
{
    class Program
    {
        public static string ServiceName = "SelnerelSyncClientService";
        public static string LogName = "Selnerel";

        /// <summary>
        /// Topshelf entry point: the same executable installs, uninstalls, or runs the service,
        /// depending on the command line.
        /// </summary>
        static void Main(string[] args)
        {
            // Set before HostFactory.Run so that install-time and run-time messages use this
            // service's log and source.
            LogHelper.AppName = Program.ServiceName;
            LogHelper.LogName = Program.LogName;

            HostFactory.Run(x =>
            {
                //Construção do Service
                x.Service<ConnectedService>(s =>
                {
                    s.ConstructUsing(name => new ConnectedService());
                    s.WhenStarted((cs, hostControl) => cs.Start(hostControl));
                    s.WhenStopped((cs, hostControl) => cs.Stop(hostControl));
                });

                //Forma de Inicialização do Serviço
                x.StartAutomatically();

                //Usuário que deve Executar o Serviço
                x.RunAsLocalSystem();

                //Descrição do Serviço
                x.SetDescription("Serviço de Conexão com ambiente retaguarda do Selnerel.");

                //Nome Amigável do Serviço
                x.SetDisplayName("Selnerel Synchronization Client Service");

                //Nome Interno do Serviço.
                x.SetServiceName(Program.ServiceName);

                //Configura a Dependencia com o Serviço.
                x.DependsOnEventLog();

                #region Configura a Instalação do Serviço
                x.BeforeInstall(settings =>
                {
                    // The event source must exist before anything logs to the Event Log under this
                    // name.
                    EventLogHelper.CreateEventLogSource(Program.ServiceName, Program.LogName);
                });
                #endregion

                #region DepoisInstalar
                // After install, the steps run in this order: registry identity, default config,
                // then start the service if it is registered.
                x.AfterInstall(settings =>
                {
                    //Cria as chaves para a identificação do endpoint
                    Program.GerarGuidToken();

                    //Garante que o arquivo de Configuração do Serviço tem valores default para o servidor.
                    XmlConfigHelperClientEndpoint.SetConfigFileDefaultValues();

                    //Inicia o Serviço após a instalação.
                    using (ServiceController _ThisService = new ServiceController(Program.ServiceName))
                    {
                        if (_ThisService.Instalado(Program.ServiceName))
                            _ThisService.Start();
                    }
                });
                #endregion

                //Cria os hooks para a execução do serviço.
                x.EnableServiceRecovery(r =>
                {
                    // Recovery actions apply only when the process crashes.
                    r.OnCrashOnly();

                    //Primeiro Erro Restart o Serviço após 1 minuto
                    r.RestartService(delayInMinutes: 1);

                    //Em Caso de Erros Subsequentes, reinicia o serviço após 1 minutos.
                    r.RestartService(delayInMinutes: 1);
                    // The failure count goes back to zero after one day without a crash.
                    r.SetResetPeriod(days: 1);
                });

                //Captura de Exceção Desconhecida. Nesses caso, a aplicabilidade do serviço pode estar comprometida.
                x.OnException(c =>
                {
                    LogHelper.Log(LogHelper.LogTarget.EventLog, "Erro fatal e Inesperado" + Environment.NewLine + c.Message, LogHelper.LogType.Error);
                });
            });
        }

        /// <summary>
        /// Creates the identity values under HKLM only when they are missing, so running it again
        /// or reinstalling keeps the existing tokens. Writing to HKLM needs administrative rights.
        /// </summary>
        public static void GerarGuidToken()
        {
            #region Criar ou Apenas Referenciar a Chave de Registro onde Será Armazenado os Tokens.
            string _RegistryKey = @"Software\Selnerel\Synchronization Client\Identity";
            Microsoft.Win32.RegistryKey _Key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_RegistryKey, true);
            if (_Key == null)
                _Key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(_RegistryKey);
            #endregion

            #region LocalToken
            // LocalToken is regenerated when it is absent or empty.
            if (_Key.GetValueNames().Where(s => s == "LocalToken").Count() == 0)
                _Key.SetValue("LocalToken", Guid.NewGuid().ToString());
            else if (_Key.GetValue("LocalToken").ToString() == "")
                _Key.SetValue("LocalToken", Guid.NewGuid().ToString());
            #endregion

            #region ServerToken
            // ServerToken and Endpoint get initial values only when absent and are never
            // overwritten here.
            if (_Key.GetValueNames().Where(s => s == "ServerToken").Count() == 0)
                _Key.SetValue("ServerToken", (new Guid()).ToString());
            #endregion

            #region Endpoint
            // An int value is stored as a REG_DWORD.
            if (_Key.GetValueNames().Where(s => s == "Endpoint").Count() == 0)
                _Key.SetValue("Endpoint", 0);
            #endregion

            _Key.Close();
            _Key.Dispose();
        }
    }
}
