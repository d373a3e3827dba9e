/*
 * WCF service behind the named-pipe IPC channel, which lets a local UI control this Windows
 * service and test its settings. Because InstanceContextMode is Single, one object serves every
 * client. Its constructor subscribes to state changes of the shared back-office connection and
 * forwards each change, converted to the IPC enum, to every registered callback client through the
 * base class. Stop and restart go through the host control kept by ConnectedService. TestUrl and
 * UtilizarToken each open their own short-lived SignalR connection instead of using the shared
 * one.
 */
using SharedUtils;
using SharedWindowsServicesUtilities;
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading.Tasks;
using WCF_IPC_Library;
using WindowsServiceClient.Util;
using WindowsUI_WindowsService_SharedClient.IPC;
using WindowsUI_WindowsService_SharedClient.IPC.DTO;

namespace WindowsServiceClient.IPC_WCF_Service
{
    /// <summary>
    /// A single instance matters here: the constructor's event subscription is made once, and the
    /// base class keeps one list of registered callback clients.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ServiceIPC_Implementation : WCFServiceIPCRegistravel<IServiceIPC_CallBack>, IServiceIPC
    {
        public ServiceIPC_Implementation()
        {
            //Assina o Evento de Alteração de Estado
            ConexaoRealTimeRetaguarda.Instance.StateChanged += new Action<Microsoft.AspNet.SignalR.Client.StateChange>(ConexaoRealTimeRetaguarda_StateChangedBroadCast);
        }

        /// <summary>
        /// Both the old and the new state are mapped so that clients see the full transition; this
        /// runs on whatever thread raises StateChanged.
        /// </summary>
        private void ConexaoRealTimeRetaguarda_StateChangedBroadCast(Microsoft.AspNet.SignalR.Client.StateChange obj)
        {
            //Converte os Stados para Objetos do IPC
            Tuple<RetaguardaConnection_State, RetaguardaConnection_State> _ObjConvertidoIPC = Tuple.Create(WindowsServiceClient.Util.Utilitarios.SignalRStateToCloudSelnerelState(obj.OldState), WindowsServiceClient.Util.Utilitarios.SignalRStateToCloudSelnerelState(obj.NewState));

            //Envia Resposta para Clientes.
            base.InvokeInAllClients((callback) => callback.RetaguardaConnection_StateChanged(_ObjConvertidoIPC));
        }

        public void RestartWindowsService()
        {
            //Tenta Reiniciar o Servico
            ConnectedService._startHostControl.Restart();
        }

        public void StopWindowsService()
        {
            //Tenta Parar o Servico
            ConnectedService._startHostControl.Stop();
        }

        public Tuple<bool, string> TestDataBaseConnection(string InstanceName, bool WindowsAuthentication, string User, string Password, string Catalog)
        {
            return SharedWindowsServicesUtilities.Utilitarios.TestaConexaoSQLServer(InstanceName, WindowsAuthentication, User, Password, Catalog);
        }

        /// <summary>
        /// Returns (true, "") only when a connection to the URL reaches Connected. A malformed URL
        /// returns false with the Uri parse error, and a failed start returns false with the start
        /// error's message.
        /// </summary>
        public Tuple<bool, string> TestUrl(string Url)
        {
            string _Mensagem = "";
            bool _retorno = false;
            Uri _uri;
            try
            {
                _uri = new Uri(Url);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, ex.Message);
            }
            using (var hubConnection = new Microsoft.AspNet.SignalR.Client.HubConnection(_uri.ToString()))
            {
                // The hub proxy is created before Start because a SignalR client connection
                // negotiates only the hubs it already has proxies for.
                var HubProxyRegistry = hubConnection.CreateHubProxy("SynchServerHub");

                try
                {
                    // Start is waited synchronously, so a failure surfaces as an
                    // AggregateException whose message is returned.
                    hubConnection.Start().Wait();

                    if (hubConnection.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected)
                        _retorno = true;
                }
                catch (Exception ex)
                {
                    _retorno = false;
                    _Mensagem = ex.Message;
                }

            }

            return new Tuple<bool, string>(_retorno, _Mensagem);

        }

        public Tuple<bool, string> UtilizarToken(int Endpoint, Guid Token, Guid IdentificadorEndpoint)
        {
            // Uses the server URL from the "ServidorRetaguarda" section of the service
            // configuration and the "RegistrationHub" proxy, separate from the shared connection.
            using (var hubConnection = new Microsoft.AspNet.SignalR.Client.HubConnection(ConnectedService.serviceConfig.Configs["ServidorRetaguarda"].GetString("UrlServidor")))
            {
                var HubProxyRegistry = hubConnection.CreateHubProxy("RegistrationHub");

                try
                {
                    hubConnection.Start().Wait();
                }
                catch (Exception ex)
                {
                    return new Tuple<bool, string>(false, "Erro ao Estabelecer Conexão com Servidor." + Environment.NewLine + ex.Message);
                }

                // The hub call runs on a thread-pool task that is waited through Result. An error
                // from the server call is not caught here and reaches the WCF caller.
                Tuple<bool, string> _Resultado = Task<Tuple<bool, string>>.Run(async () => { return await HubProxyRegistry.Invoke<Tuple<bool, string>>("GravarIdentificacaoEndpoint", Endpoint, Token, IdentificadorEndpoint); }).Result;

                return _Resultado;
            }
        }

        public RetaguardaConnection_State GetRetaguardaConnection_CurrentState()
        {
            // Reads the shared connection's current state and converts it to the enum that UI
            // clients receive.
            return WindowsServiceClient.Util.Utilitarios.SignalRStateToCloudSelnerelState(ConexaoRealTimeRetaguarda.Instance.StatusConexao_Current);
        }
    }
}
