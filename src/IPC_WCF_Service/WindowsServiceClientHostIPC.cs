/*
 * Hosts the IPC service on a named pipe, through a single lazily created instance.
 * IniciarComunicacaoAsync passes a new ServiceIPC_Implementation and the pipe name to the base
 * host's InitializeAsync. Every call builds a new implementation object, and each of those
 * subscribes to the connection's state changes in its constructor.
 */
using System;
using System.Threading.Tasks;
using System.ServiceModel;
using LogServiceLibrary;
using System.ServiceModel.Channels;
using WCF_IPC_Library;

namespace WindowsServiceClient.IPC_WCF_Service
{
    /// <summary>
    /// Classe de Host
    /// Hospeda um serviço WCF IPC Transmissivo (NetNamedPipes)
    /// </summary>
    internal sealed class WindowsServiceClientHostIPC : HostWCF_ServiceIPCBase<WindowsUI_WindowsService_SharedClient.IPC.IServiceIPC, WindowsUI_WindowsService_SharedClient.IPC.IServiceIPC_CallBack>
    {

        #region Construtor Privado
        private WindowsServiceClientHostIPC()
        {

        }
        #endregion

        #region Construtor/Destrutor Privado
        private class Nested
        {
            internal static readonly WindowsServiceClientHostIPC instance;
            static Nested() { instance = new WindowsServiceClientHostIPC(); }
        }
        #endregion

        #region Métodos Internos

        /// <summary>
        /// The nested class's static constructor creates the host on first access to Instance.
        /// </summary>
        public static WindowsServiceClientHostIPC Instance { get { return Nested.instance; } }

        #endregion

        #region Métodos Públicos

        public async Task IniciarComunicacaoAsync(string NomeNamedPipe)
        {
            await base.InitializeAsync(new WindowsServiceClient.IPC_WCF_Service.ServiceIPC_Implementation(), NomeNamedPipe);
        }
        #endregion
    }
}
